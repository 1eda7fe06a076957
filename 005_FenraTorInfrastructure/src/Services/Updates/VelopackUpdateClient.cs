/*
 * Wraps Velopack's UpdateManager behind IApplicationUpdateClient. It carries the UpdateInfo inside
 * each ApplicationUpdateRelease so that later download and apply calls reuse the exact update that
 * was checked.
 */
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace FenraTor.Infrastructure.Services.Updates;

/// <summary>
/// Adapts VeloPack's UpdateManager to the application's update abstraction.
/// </summary>
public sealed class VelopackUpdateClient : IApplicationUpdateClient
{
    private readonly UpdateManager _manager;

    public VelopackUpdateClient(ApplicationUpdateOptions options)
    {
        // Only the feed URL is given; the null options and locator leave Velopack's defaults in
        // place.
        _manager = new UpdateManager(options.FeedUri.AbsoluteUri, null, locator: null);
    }

    public bool IsInstalled => _manager.IsInstalled;

    /// <summary>
    /// Returns an empty string when Velopack reports no current version.
    /// </summary>
    public string CurrentVersion => _manager.CurrentVersion?.ToString() ?? string.Empty;

    public async Task<ApplicationUpdateRelease> CheckForUpdatesAsync(CancellationToken cancellationToken)
    {
        // The Velopack check takes no token, so cancellation is observed only before and after it.
        cancellationToken.ThrowIfCancellationRequested();
        var update = await _manager.CheckForUpdatesAsync();
        cancellationToken.ThrowIfCancellationRequested();
        // Null means no newer release is available.
        if (update is null)
            return null;

        return new ApplicationUpdateRelease
        {
            Version = update.TargetFullRelease.Version.ToString(),
            ReleaseNotes = update.TargetFullRelease.NotesMarkdown,
            NativeUpdate = update
        };
    }

    public Task DownloadAsync(ApplicationUpdateRelease release, Action<int> progress, CancellationToken cancellationToken)
    {
        var update = GetNativeUpdate(release);
        return _manager.DownloadUpdatesAsync(update, progress, cancellationToken);
    }

    public void ApplyAndRestart(ApplicationUpdateRelease release)
    {
        var update = GetNativeUpdate(release);
        _manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
    }

    /// <summary>
    /// Applies a previously downloaded update without checking for a newer one.
    /// </summary>
    public void ApplyPendingUpdateAndRestart()
    {
        // Does nothing when the application is not installed or when no downloaded update is
        // waiting.
        if (_manager.IsInstalled && _manager.UpdatePendingRestart is not null)
            _manager.ApplyUpdatesAndRestart(_manager.UpdatePendingRestart);
    }

    private static UpdateInfo GetNativeUpdate(ApplicationUpdateRelease release)
    {
        // Throws for a null release or for one whose NativeUpdate is not a Velopack UpdateInfo.
        return release?.NativeUpdate as UpdateInfo
            ?? throw new ArgumentException("The release was not created by this VeloPack update client.", nameof(release));
    }
}
