/*
 * Watches a folder and raises DataReceived with the text of each created or changed file, either
 * whole or split into pieces on LineEnding. Initialize must attach the watcher handlers before
 * Open starts raising events. Close stops the events and Dispose detaches the handlers. Each
 * notification reads the file asynchronously and retries once after an IOException.
 * RereadDirectory pushes the matching files already in the folder through the same reader, with at
 * most five reads at a time. Writing and ReadLine are not supported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Concrete.IO.EventArgs;

namespace FenraTor.Port.Concrete.IO;

public sealed class FileReader : BasePort
{
    /// <summary>
    /// The watcher's Path backs DataFolder, its NotifyFilter backs NotifyFilters, and its
    /// EnableRaisingEvents flag is the open state.
    /// </summary>
    private readonly FileSystemWatcher _watcher;
    
    private string? _fileExtentionFilter;
    private string _lineEnding;
    private bool _lineSplitEnabled;

    #region Config
    public FileReader(ILoggerFactory loggerFactory, Encoding? encoding = null) : base(loggerFactory.CreateLogger<FileReader>(), encoding)
    {
        _watcher = new FileSystemWatcher();
    }

    public FileReader(ILoggerFactory loggerFactory, string dataFolder, Encoding? encoding = null) : this(loggerFactory, encoding)
    {
        DataFolder = dataFolder;
    }
    
    public string DataFolder
    {
        get => _watcher.Path;
        set
        {
            // While watching, a null or empty path is ignored so the running watcher keeps its
            // folder. Any other value goes to the watcher, and the notification is raised even
            // when the value is unchanged.
            if(_watcher.EnableRaisingEvents && string.IsNullOrEmpty(value))
                return;
            
            _watcher.Path = value;
            OnPropertyChanged();
        }
    }

    public NotifyFilters NotifyFilters
    {
        get => _watcher.NotifyFilter;
        set
        {
            // Filters only change while not watching. Otherwise the value is silently dropped, and
            // this setter never raises a notification.
            if(_watcher.EnableRaisingEvents)
                return;
            
            _watcher.NotifyFilter = value;
        }
    }

    /// <summary>
    /// Character used to split lines in the file.
    /// </summary>
    public string LineEnding
    {
        get => _lineEnding;
        set
        {
            if (_lineEnding == value)
                return;
            
            _lineEnding = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Should a file be split by <see cref="LineEnding"/> or not.
    /// </summary>
    public bool LineSplitEnabled
    {
        get => _lineSplitEnabled;
        set
        {
            if (_lineSplitEnabled == value)
                return;

            _lineSplitEnabled = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Only read and watch files with this extention.
    /// </summary>
    public string? FileExtentionFilter
    {
        get => _fileExtentionFilter;
        set
        {
            // The filter is compared and stored in lower case, so ".TXT" and ".txt" are the same.
            // ReadFileData compares it with FileInfo.Extension, which includes the dot, so the
            // filter needs the dot. For example, "csv" builds the pattern "*csv" in
            // RereadDirectory, but every file is then rejected because ".csv" != "csv".
            if(_fileExtentionFilter == value?.ToLower())
                return;

            _fileExtentionFilter = value?.ToLower();
            OnPropertyChanged();
        }
    }

    public override bool IsOpen => _watcher.EnableRaisingEvents;

    #endregion

    #region Event Handlers
    /// <summary>
    /// This handler is async void, so nothing awaits it and every exception has to be caught and
    /// logged here. Deleted events are subscribed but skipped because there is no file left to
    /// read.
    /// </summary>
    private async void OnFileChanges(object sender, FileSystemEventArgs args)
    {
        if(args.ChangeType == WatcherChangeTypes.Deleted || args.ChangeType == WatcherChangeTypes.Renamed)
            return;
        
        try
        {
            await ReadFileData(args.FullPath);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Unable to handle file change {FilePath}", args.FullPath);
        }
    }
    #endregion
    
    #region Disposal

    private async Task ReadFileData(string? path, bool isRetry = false)
    {
        var fileInfo = new FileInfo(path);
        // An empty filter accepts every file. Otherwise the lower-cased extension must match
        // exactly.
        if (!string.IsNullOrEmpty(_fileExtentionFilter))
        {
            if(fileInfo.Extension.ToLower() != _fileExtentionFilter)
                return;
        }
        
        var data = string.Empty;
        try
        {
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing. The last argument requests asynchronous file I/O.
            using var stream = new FileStream(path, FileMode.Open, 
                FileAccess.Read, FileShare.ReadWrite, 4096, true);
            using var reader = new StreamReader(stream, Encoder);
            data = await reader.ReadToEndAsync();
        }
        catch (IOException e)
        {
            // The first IOException, such as a file still locked by its writer, blocks the thread
            // for one second and tries once more. A second failure is logged, and processing
            // continues with the empty data.
            if (!isRetry)
            {
                Thread.Sleep(1000);
                await ReadFileData(path, true);
                return;
            }
            
            Logger.LogError(e, "Unable to read file {FilePath}", path);
        }
        
        // Split the file contents by line ending
        if (_lineSplitEnabled && !string.IsNullOrEmpty(_lineEnding))
        {
            // An empty or unreadable file raises nothing when splitting is on.
            if(data.Length <= 0)
                return;
            
            // Empty pieces are dropped. For example, "a\r\n\r\nb\r\n" with LineEnding "\r\n"
            // raises two events, "a" and "b".
            var entities = data.Split([_lineEnding], StringSplitOptions.RemoveEmptyEntries);

            foreach (var entity in entities)
            {
                DataReceived?.Invoke(this, new IODataReceivedEventArgs(entity));
            }

            return;
        }
        
        // Without splitting, or with an empty LineEnding, the whole text is raised as one event,
        // even when it is empty.
        DataReceived?.Invoke(this, new IODataReceivedEventArgs(data));
    }
    
    public override void Dispose()
    {
        Logger.LogInformation($"{this}: Disposing");
        // Close only logs a warning when the watcher is already stopped, so disposing a closed
        // reader is fine.
        Close();

        _watcher.Created -= OnFileChanges;
        _watcher.Changed -= OnFileChanges;
        _watcher.Deleted -= OnFileChanges;
    }

    public override bool Initialize()
    {
        // Removing the handlers before adding them keeps a repeated Initialize from attaching them
        // twice, which would raise every file twice.
        _watcher.Created -= OnFileChanges;
        _watcher.Changed -= OnFileChanges;
        _watcher.Deleted -= OnFileChanges;
        
        _watcher.Created += OnFileChanges;
        _watcher.Changed += OnFileChanges;
        _watcher.Deleted += OnFileChanges;
        
        return true;
    }
    #endregion
    
    
    public override void Open()
    {
        if (_watcher.EnableRaisingEvents)
        {
            Logger.LogWarning($"{this} already open!");
            return;
        }
        
        try
        {
            // Enabling the watcher is the point where an invalid or missing folder surfaces. Each
            // failure is logged, the watcher is left disabled and the exception is rethrown to the
            // caller.
            _watcher.EnableRaisingEvents = true;
            Logger.LogInformation($"Watching Folder: {DataFolder}");
        }
        catch (ArgumentException e)
        {
            Logger.LogError(e ,$"Invalid path: {DataFolder}\n{e.Message}");
            _watcher.EnableRaisingEvents = false;
            throw;
        }
        catch (PlatformNotSupportedException e)
        {
            Logger.LogError(e, $"Data folder <{DataFolder}\n{e.Message}> is not on a Windows NT Platform");
            _watcher.EnableRaisingEvents = false;
            throw;
        }
        catch (FileNotFoundException e)
        {
            Logger.LogError(e, $"Could not find path: {DataFolder}\n{e.Message}");
            _watcher.EnableRaisingEvents = false;
            throw;
        }
    }

    public override void Close()
    {
        if (!_watcher.EnableRaisingEvents)
        {
            Logger.LogWarning($"{this} already closed");
            return;
        }
        
        _watcher.EnableRaisingEvents = false;
    }

    public override string ReadLine()
    {
        throw new NotSupportedException();
    }
    
    /// <summary>
    /// Reads all files in the current <see cref="DataFolder"/> and send contents to <see cref="DataReceived"/>.
    /// Applies <see cref="FileExtentionFilter"/> if supplied for extentions.
    /// </summary>
    public async Task RereadDirectory()
    {
        // The reread does nothing while closed or when the folder does not exist.
        if (!IsOpen)
            return;
        
        if(!Directory.Exists(DataFolder))
            return;
        
        // For example, filter ".log" gives the pattern "*.log"; no filter gives "*.*".
        var searchPattern = string.IsNullOrEmpty(_fileExtentionFilter) ? "*.*" : $"*{_fileExtentionFilter}";
        var files = Directory.EnumerateFiles(DataFolder, searchPattern).ToList();
        // Each file takes a slot before its read starts, and ProcessFileAsync releases it
        // afterwards. The loop therefore waits whenever five reads are in flight.
        using var semaphore = new SemaphoreSlim(5); // Limit to 5 concurrent reads

        var tasks = new List<Task>();

        foreach (var file in files)
        {
            await semaphore.WaitAsync();
            var task = ProcessFileAsync(file, semaphore);
            tasks.Add(task);
            
            // Drop completed tasks to keep the list small
            if (tasks.Count >= 5)
            {
                // Only finished tasks are pruned. The unfinished ones stay in the list so WhenAll
                // still waits for them before the semaphore is disposed.
                tasks.RemoveAll(t => t.IsCompleted);
            }
        }

        await Task.WhenAll(tasks);
    }
    
    private async Task ProcessFileAsync(string file, SemaphoreSlim semaphore)
    {
        try
        {
            await ReadFileData(file);
        }
        finally
        {
            // The slot is released even when the read throws. Without this, the loop in
            // RereadDirectory would wait forever once five slots leaked.
            semaphore.Release();
        }
    }

    public override void WriteLine(string data)
    {
        throw new NotSupportedException();
    }

    public override Task WriteLineAsync(string data)
    {
        throw new NotSupportedException();
    }

    public override event EventHandler<IODataReceivedEventArgs>? DataReceived;
    
    public override JObject Serialize()
    {
        // Only the type and folder are saved. The extension filter and the line-splitting settings
        // are not.
        return new JObject {
            new JProperty("PortType", GetType().FullName),
            new JProperty("DataFolder", DataFolder),
        };
    }

    public override string ToString()
    {
        return $"FileReader({DataFolder})";
    }
}
