/*
 * Tests for the application update service against a fake update client and a fake user interface
 * that records which dialogs would appear. They cover the normal flow of confirming, downloading
 * and restarting, and an install that is not set up for updates. They also cover a check that
 * overlaps another, a download cancelled in its dialog, and when a failure is shown. Each test
 * gets its own temporary folder with a settings file, and both are removed in Dispose.
 */
using FenraTor.Infrastructure.Services.Updates;
using Microsoft.Extensions.Logging.Abstractions;

namespace FenraTor.Tests.Infrastructure;

public sealed class ApplicationUpdateServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets a fresh folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("fenrator-update").FullName;
    private readonly FakeClient _client = new();
    private readonly FakeUserInterface _ui = new();
    private readonly SettingsContext _context;
    private readonly ApplicationUpdateService _service;

    public ApplicationUpdateServiceTests()
    {
        _context = new SettingsContext(Path.Combine(_folder, "settings.json"));
        _service = new ApplicationUpdateService(
            new ApplicationUpdateOptions("FenraTor", "Pkg", new Uri("http://127.0.0.1/feed"), TimeSpan.Zero),
            _client, _ui, _context, NullLogger<ApplicationUpdateService>.Instance);
    }

    public void Dispose()
    {
        // The settings context is disposed before its folder is deleted.
        _context.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task AcceptedUpdate_FlushesSettingsBeforeRestart()
    {
        // Changes a setting so there is something to write.
        _context.Extra = "kept";
        // Checks at the moment of applying that the settings file already exists, which shows it
        // was written before the restart.
        _client.OnApply = () => Assert.True(File.Exists(_context.SettingsFilePath));

        await _service.CheckForUpdatesAsync(UpdateCheckMode.Manual);

        Assert.Equal(new[] { "ConfirmDownload", "RunDownload", "ConfirmRestart" }, _ui.Calls);
        Assert.True(_client.Applied);
    }

    [Theory]
    [InlineData(UpdateCheckMode.Manual, "NotInstalled")]
    [InlineData(UpdateCheckMode.Automatic, null)]
    public async Task NotInstalled_IsShownOnlyToAManualCheck(UpdateCheckMode mode, string expected)
    {
        // When the install is not set up for updates, the feed is never asked, as Checks stays 0
        // below.
        _client.IsInstalled = false;

        await _service.CheckForUpdatesAsync(mode);

        Assert.Equal(expected == null ? Array.Empty<string>() : new[] { expected }, _ui.Calls);
        Assert.Equal(0, _client.Checks);
    }

    [Fact]
    public async Task OverlappingManualCheck_ReportsBusyAndDoesNotQueue()
    {
        var gate = new TaskCompletionSource<ApplicationUpdateRelease>();
        _client.Check = () => gate.Task;
        // Starts an automatic check and leaves it waiting on the gate, without awaiting it.
        var first = _service.CheckForUpdatesAsync(UpdateCheckMode.Automatic);

        // A manual check during that one only reports Busy and is not run later.
        await _service.CheckForUpdatesAsync(UpdateCheckMode.Manual);
        Assert.Equal(new[] { "Busy" }, _ui.Calls);

        // Letting the first check end with no release shows that only one feed query happened.
        gate.SetResult(null);
        await first;
        Assert.Equal(1, _client.Checks);
    }

    [Fact]
    public async Task DownloadCancelledInTheDialog_EndsQuietlyWithoutRestart()
    {
        // The fake dialog cancels the token before the download starts, so DownloadAsync throws on
        // cancellation.
        _ui.CancelDownload = true;

        await _service.CheckForUpdatesAsync(UpdateCheckMode.Manual);

        // No ConfirmRestart and no Error appear, so the cancellation ends quietly.
        Assert.Equal(new[] { "ConfirmDownload", "RunDownload" }, _ui.Calls);
        Assert.False(_client.Applied);
    }

    /// <summary>
    /// A failed check stays silent when automatic but is shown when manual. A failed download is
    /// shown even in an automatic check, because the user accepted it.
    /// </summary>
    [Theory]
    [InlineData(false, UpdateCheckMode.Automatic, false)]
    [InlineData(false, UpdateCheckMode.Manual, true)]
    [InlineData(true, UpdateCheckMode.Automatic, true)]
    public async Task Failure_IsShownWhenManualOrAfterTheDownloadWasAccepted(bool failDownload, UpdateCheckMode mode, bool shown)
    {
        if (failDownload) _client.FailDownload = true;
        else _client.Check = () => throw new InvalidOperationException("feed down");

        await _service.CheckForUpdatesAsync(mode);

        Assert.Equal(shown, _ui.Calls.Contains("Error"));
    }

    /// <summary>
    /// An update client that counts checks, records whether it applied, and can be set to fail a
    /// check or a download.
    /// </summary>
    private sealed class FakeClient : IApplicationUpdateClient
    {
        public bool IsInstalled { get; set; } = true;
        public string CurrentVersion => "1.0.0";
        public int Checks { get; private set; }
        public bool Applied { get; private set; }
        public bool FailDownload { get; set; }
        public Action OnApply { get; set; }
        /// <summary>
        /// By default it offers version 2.0.0, which is newer than the current 1.0.0.
        /// </summary>
        public Func<Task<ApplicationUpdateRelease>> Check { get; set; } =
            () => Task.FromResult(new ApplicationUpdateRelease { Version = "2.0.0" });

        public Task<ApplicationUpdateRelease> CheckForUpdatesAsync(CancellationToken cancellationToken)
        {
            Checks++;
            return Check();
        }

        public Task DownloadAsync(ApplicationUpdateRelease release, Action<int> progress, CancellationToken cancellationToken)
        {
            // A token already cancelled stops the download before any progress is reported.
            cancellationToken.ThrowIfCancellationRequested();
            if (FailDownload) throw new IOException("disk full");
            progress(100);
            return Task.CompletedTask;
        }

        public void ApplyAndRestart(ApplicationUpdateRelease release)
        {
            OnApply?.Invoke();
            Applied = true;
        }

        public void ApplyPendingUpdateAndRestart() => throw new NotSupportedException();
    }

    /// <summary>
    /// Records each dialog by name and always confirms, so a test reads the flow from Calls.
    /// </summary>
    private sealed class FakeUserInterface : IApplicationUpdateUserInterface
    {
        public List<string> Calls { get; } = new();
        public bool CancelDownload { get; set; }

        public Task<bool> ConfirmDownloadAsync(ApplicationUpdateOptions options, string currentVersion, ApplicationUpdateRelease release)
        {
            Calls.Add("ConfirmDownload");
            return Task.FromResult(true);
        }

        public async Task<bool> RunDownloadAsync(string applicationName, ApplicationUpdateRelease release,
            Func<IProgress<int>, CancellationToken, Task> download)
        {
            Calls.Add("RunDownload");
            using var cancellation = new CancellationTokenSource();
            // The token is cancelled before the download runs, which stands for the user pressing
            // cancel.
            if (CancelDownload) cancellation.Cancel();
            // An exception from the download leaves this method, so true is returned only after a
            // download that completes.
            await download(new Progress<int>(), cancellation.Token);
            return true;
        }

        public Task<bool> ConfirmRestartAsync(string applicationName, ApplicationUpdateRelease release)
        {
            Calls.Add("ConfirmRestart");
            return Task.FromResult(true);
        }

        public void ShowUpToDate(string applicationName, string currentVersion) => Calls.Add("UpToDate");
        public void ShowNotInstalled(string applicationName) => Calls.Add("NotInstalled");
        public void ShowBusy(string applicationName) => Calls.Add("Busy");
        public void ShowError(string applicationName, string message) => Calls.Add("Error");
    }
}
