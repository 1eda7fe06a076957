/*
 * Declares the user-facing steps of an update: confirming the download, running a download
 * delegate with progress and cancellation, and confirming the restart. It also shows messages for
 * up-to-date, not-installed, busy and error states.
 */
using Velopack;

namespace FenraTor.Infrastructure.Services.Updates;

public interface IApplicationUpdateUserInterface
{
    Task<bool> ConfirmDownloadAsync(ApplicationUpdateOptions options,
        string currentVersion, ApplicationUpdateRelease release);
    Task<bool> RunDownloadAsync(string applicationName, ApplicationUpdateRelease release,
        Func<IProgress<int>, CancellationToken, Task> download);
    Task<bool> ConfirmRestartAsync(string applicationName, ApplicationUpdateRelease release);
    void ShowUpToDate(string applicationName, string currentVersion);
    void ShowNotInstalled(string applicationName);
    void ShowBusy(string applicationName);
    void ShowError(string applicationName, string message);
}
