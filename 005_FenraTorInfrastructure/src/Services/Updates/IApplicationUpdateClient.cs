/*
 * Declares the update client: installation state, current version, and a check returning a
 * nullable release. It also covers downloading with integer progress and applying a release or
 * pending update followed by a restart.
 */
using Velopack;

namespace FenraTor.Infrastructure.Services.Updates;

public interface IApplicationUpdateClient
{
    bool IsInstalled { get; }
    string CurrentVersion { get; }
    Task<ApplicationUpdateRelease?> CheckForUpdatesAsync(CancellationToken cancellationToken);
    Task DownloadAsync(ApplicationUpdateRelease release,
        Action<int> progress, CancellationToken cancellationToken);
    void ApplyAndRestart(ApplicationUpdateRelease release);
    void ApplyPendingUpdateAndRestart();
}
