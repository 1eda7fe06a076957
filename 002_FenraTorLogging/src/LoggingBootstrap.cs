/*
 * Sets up an application's logging: a Microsoft.Extensions.Logging factory that always gets an
 * EventSource provider, optionally console output, and, when a file name is given, a Serilog file
 * sink in a caller-chosen directory or under the user's application data folder. The constructor
 * resolves the version first, then creates the directory and Serilog logger, then builds the
 * factory that takes ownership of that logger. Any failure is wrapped in
 * LoggingInitializationException carrying the intended file path, and disposing the bootstrap
 * disposes the factory.
 */
using Microsoft.Extensions.Logging;
using Serilog;
using System.Reflection;

namespace FenraTor.Logging;

public sealed class LoggingBootstrap : IDisposable
{
    public LoggingBootstrap(
        string application,
        string logFileName,
        bool useConsole = false,
        string? logDirectory = null)
    {
        string? logFilePath = null;
        Serilog.ILogger? serilogLogger = null;

        try
        {
            // Version must be assigned before CreateFileLogger runs, because the file sink stamps
            // it on every event; moved later, entries would carry a null version.
            Version = GetVersion();
            var directory = logDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FenraTor");

            // Rejecting a null character here makes the failure an ArgumentException, which the
            // catch block wraps like any other error.
            if (directory.IndexOf('\0') >= 0)
                throw new ArgumentException("The path contains a null character.", nameof(logDirectory));

            // A null file name means no file sink, and then the directory is not created either.
            logFilePath = logFileName is null ? null : Path.Combine(directory, logFileName);
            if (logFilePath is not null)
            {
                Directory.CreateDirectory(directory);
                serilogLogger = CreateFileLogger(application, logFilePath);
            }

            LoggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder =>
            {
                builder.ClearProviders();
                builder.SetMinimumLevel(DefaultMinimumLevel);
                // dispose: true hands the Serilog logger to the factory, so disposing the factory
                // closes the file; the catch block disposes it directly because, without a
                // factory, nothing else would.
                if (serilogLogger is not null)
                    builder.AddSerilog(serilogLogger, dispose: true);
                builder.AddEventSourceLogger();
                if (useConsole)
                    builder.AddConsole();
            });
        }
        catch (Exception ex)
        {
            (serilogLogger as IDisposable)?.Dispose();
            // logFilePath is still null if the failure came before it was computed, which makes
            // the message fall back to the generic provider wording.
            throw new LoggingInitializationException(logFilePath, ex);
        }
    }

    public ILoggerFactory LoggerFactory { get; }
    public string Version { get; }
    /// <summary>
    /// This level also drives the Serilog sink, where anything other than Debug maps to
    /// Information.
    /// </summary>
    public static LogLevel DefaultMinimumLevel => LogLevel.Information;

    /// <summary>
    /// Builds the file log pipeline: day-scoped files, rolled by size,
    /// pruned by file count and age.
    /// </summary>
    private Serilog.ILogger CreateFileLogger(string application, string logFilePath) => new LoggerConfiguration()
        .MinimumLevel.Is(DefaultMinimumLevel == LogLevel.Debug ?
            Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Information)
        .Enrich.WithProperty("Application", application)
        .Enrich.WithProperty("Version", Version)
        .WriteTo.File(
            path: logFilePath,
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{Application} {Version}] [{SourceContext}] {Message:lj}{NewLine}{Exception}",
            fileSizeLimitBytes: 10 * 1024 * 1024,
            shared: true,
            buffered: false,
            rollingInterval: Serilog.RollingInterval.Day,
            rollOnFileSizeLimit: true,
            retainedFileCountLimit: 31,
            retainedFileTimeLimit: TimeSpan.FromDays(90))
        .CreateLogger();

    public void Dispose() => LoggerFactory.Dispose();

    private static string GetVersion()
    {
        // When there is no entry assembly, the version of this library's own assembly is reported
        // instead.
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var assemblyVersion = assembly.GetName().Version?.ToString() ?? "Unknown";
        var packageVersion = assembly
            .GetCustomAttribute<AssemblyFileVersionAttribute>()
            ?.Version;

        return string.IsNullOrEmpty(packageVersion)
            ? assemblyVersion
            : packageVersion;
    }
}

public sealed class LoggingInitializationException : Exception
{
    public LoggingInitializationException(string? logFilePath, Exception innerException)
        : base(CreateMessage(logFilePath, innerException), innerException)
    {
        LogFilePath = logFilePath;
    }

    public string? LogFilePath { get; }

    private static string CreateMessage(string? logFilePath, Exception innerException)
    {
        // A whitespace-only path is treated the same as no path.
        var target = string.IsNullOrWhiteSpace(logFilePath)
            ? "the configured logging providers"
            : $"the required log file '{logFilePath}'";

        return $"Could not initialize {target}.\n\n" +
               $"Details: {innerException.Message}\n\n" +
               "Check that the directory is available, that your user has write permission, " +
               "that the location is not read-only, that sufficient disk space is available, " +
               "and that another process is not holding an exclusive lock on the file.";
    }
}
