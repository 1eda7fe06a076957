/*
 * Runs update checks for an installed client and walks the user through download and restart.
 * CheckForUpdatesAsync holds a single-slot semaphore for the whole flow. It checks the feed
 * through the client, asks the user interface to confirm the download, runs the download with
 * progress, and asks to restart. It then flushes settings and lets the client apply the release.
 * StartAutomaticCheck starts the same flow once, after the configured delay, in automatic mode,
 * where busy, not-installed and up-to-date outcomes are not shown.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Infrastructure.Services.Updates;

/// <summary>
/// Configuration for an installed client that is updated from a package feed.
/// </summary>
public sealed record ApplicationUpdateOptions(
    string ApplicationName,
    string PackageId,
    Uri FeedUri,
    TimeSpan AutomaticCheckDelay);

/// <summary>Represents one remote update candidate without exposing the updater SDK.</summary>
public sealed class ApplicationUpdateRelease
{
    /// <summary>Target version declared by the remote package feed.</summary>
    public required string Version { get; init; }

    /// <summary>Release notes supplied with the remote package, when present.</summary>
    public string? ReleaseNotes { get; init; }

    /// <summary>Updater SDK object retained privately so future download uses the resolved release.</summary>
    internal object NativeUpdate { get; init; }
}

/// <summary>
/// Orchestrates release checks, explicit download confirmation and restart confirmation.
/// </summary>
public sealed class ApplicationUpdateService : IApplicationUpdateService
{
    private readonly ApplicationUpdateOptions _options;
    private readonly IApplicationUpdateClient _client;
    private readonly IApplicationUpdateUserInterface _userInterface;
    private readonly IAppContext _appContext;
    private readonly ILogger<ApplicationUpdateService> _logger;
    /// <summary>
    /// This single-slot lock is shared by manual and automatic checks. It is only ever tried
    /// without waiting, so a second caller returns at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    /// <summary>
    /// Stays 0 until the first StartAutomaticCheck call sets it to 1. It is never reset, so a
    /// service instance runs at most one automatic check.
    /// </summary>
    private int _automaticCheckStarted;

    /// <summary>Creates the service with explicit client, interaction and logging boundaries.</summary>
    public ApplicationUpdateService(
        ApplicationUpdateOptions options,
        IApplicationUpdateClient client,
        IApplicationUpdateUserInterface userInterface,
        IAppContext appContext,
        ILogger<ApplicationUpdateService> logger)
    {
        _options = options;
        _client = client;
        _userInterface = userInterface;
        _appContext = appContext;
        _logger = logger;
    }

    /// <summary>
    /// Schedules one non-overlapping automatic check without awaiting it on the main thread.
    /// Safe to call multiple times; only the first request starts work.
    /// </summary>
    public void StartAutomaticCheck()
    {
        // Exchange returns the old value, so only the call that flips 0 to 1 goes on, even when
        // calls race on different threads.
        if (Interlocked.Exchange(ref _automaticCheckStarted, 1) != 0)
        {
            return;
        }

        // The task is not awaited. RunAutomaticCheckAsync catches and logs its own exceptions, so
        // failures are not lost with the discarded task.
        _ = RunAutomaticCheckAsync();
    }

    /// <summary>
    /// Checks for updates. A manual request shows busy/current/not-installed outcomes explicitly;
    /// an overlapping request is ignored so only one updater operation is active.
    /// </summary>
    public async Task CheckForUpdatesAsync(
        UpdateCheckMode mode,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // These are set inside the try block and read by the catch and finally blocks. They record
        // whether the lock must be released, whether an error should reach the user, and which
        // token the download UI used.
        var lockAcquired = false;
        var downloadAccepted = false;
        var downloadCancellationToken = System.Threading.CancellationToken.None;
        try
        {
            // A zero timeout makes this a try-acquire. If the token is already cancelled,
            // WaitAsync throws before the slot is taken. The cancellation filter logs that case,
            // and lockAcquired stays false, so the finally block releases nothing.
            if (!await _operationLock.WaitAsync(0, cancellationToken))
            {
                if (mode == UpdateCheckMode.Manual)
                {
                    _userInterface.ShowBusy(_options.ApplicationName);
                }

                return;
            }

            lockAcquired = true;

            if (!_client.IsInstalled)
            {
                if (mode == UpdateCheckMode.Manual)
                {
                    _userInterface.ShowNotInstalled(_options.ApplicationName);
                }

                return;
            }

            _logger.LogInformation(
                "Checking for application updates. Application={Application}, PackageId={PackageId}, Feed={Feed}, Mode={Mode}",
                _options.ApplicationName,
                _options.PackageId,
                _options.FeedUri,
                mode);

            var release = await _client.CheckForUpdatesAsync(cancellationToken);
            if (release is null)
            {
                if (mode == UpdateCheckMode.Manual)
                {
                    _userInterface.ShowUpToDate(_options.ApplicationName, _client.CurrentVersion);
                }

                return;
            }

            downloadAccepted = await _userInterface.ConfirmDownloadAsync(
                _options,
                _client.CurrentVersion,
                release);
            if (!downloadAccepted)
            {
                return;
            }

            // The caller's token is checked again after each awaited user step, so a cancellation
            // raised while a dialog was open stops the flow before the next step.
            cancellationToken.ThrowIfCancellationRequested();
            var downloaded = await _userInterface.RunDownloadAsync(
                _options.ApplicationName,
                release,
                async (progress, token) =>
                {
                    // This token is captured for the exception filter, so a cancel from the
                    // download UI is logged as a cancellation rather than an error.
                    downloadCancellationToken = token;
                    // The linked token stops the download when either the caller's token or the
                    // download UI's token is cancelled.
                    using var linkedCancellation = CancellationTokenSource
                        .CreateLinkedTokenSource(cancellationToken, token);
                    await _client.DownloadAsync(
                        release,
                        progress.Report,
                        linkedCancellation.Token);
                });
            if (!downloaded)
            {
                return;
            }

            cancellationToken.ThrowIfCancellationRequested();
            var updateAccepted = await _userInterface.ConfirmRestartAsync(
                _options.ApplicationName,
                release);
            if (updateAccepted)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Pending settings are written before the client applies the release and restarts.
                _appContext.FlushPendingSettings();
                _client.ApplyAndRestart(release);
            }
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested ||
                  downloadCancellationToken.IsCancellationRequested)
        {
            // This block is reached only when one of the two known tokens was cancelled. An
            // OperationCanceledException from anywhere else falls through to the general handler
            // and is logged as a failure.
            _logger.LogInformation(
                "Application update operation was cancelled. Application={Application}",
                _options.ApplicationName);
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Application update failed. Application={Application}, PackageId={PackageId}, Feed={Feed}, CurrentVersion={CurrentVersion}",
                _options.ApplicationName,
                _options.PackageId,
                _options.FeedUri,
                _client.CurrentVersion);
            // An automatic check stays silent about failures before the user accepts a download.
            // Once the user has accepted, the error is shown in either mode.
            if (mode == UpdateCheckMode.Manual || downloadAccepted)
            {
                _userInterface.ShowError(_options.ApplicationName, exception.Message);
            }
        }
        finally
        {
            if (lockAcquired)
            {
                _operationLock.Release();
            }
        }
    }

    private async Task RunAutomaticCheckAsync()
    {
        try
        {
            // Waits AutomaticCheckDelay, then runs the same flow in automatic mode with no
            // cancellation token.
            await Task.Delay(_options.AutomaticCheckDelay);
            await CheckForUpdatesAsync(UpdateCheckMode.Automatic);
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Automatic update check failed. Application={Application}",
                _options.ApplicationName);
        }
    }
}
