/*
 * Shows the update flow's confirmations, download progress and notices, moving every call onto the
 * WPF dispatcher thread. Confirmations go through OnUiThreadAsync, which runs its delegate
 * directly when already on that thread and otherwise queues it and unwraps the nested task.
 * Notifications go through ShowNotification, which blocks the caller until the dialog call
 * returns. All text comes from localized resource formats looked up by key.
 */
using System.Threading.Tasks;
using FenraTor.Infrastructure.Controls.ApplicationUpdate;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Resources.I18N;
using Prism.Services.Dialogs;

namespace FenraTor.Infrastructure.Services.Updates;

/// <summary>
/// Presents update feedback on the WPF thread through the application's existing Prism dialogs.
/// </summary>
public sealed class ApplicationUpdateUserInterface(IDialogService dialogService) : IApplicationUpdateUserInterface
{
    public Task<bool> ConfirmDownloadAsync(ApplicationUpdateOptions options, string currentVersion, ApplicationUpdateRelease release)
    {
        return OnUiThreadAsync(async () =>
        {
            // The paragraphs are joined with a blank line between them. Release notes are added
            // only when they contain non-whitespace text.
            var message = new List<string>
            {
                Format("ApplicationUpdateAvailableMessage", options.ApplicationName),
                Format("ApplicationUpdateCurrentVersion", currentVersion),
                Format("ApplicationUpdateLatestVersion", release.Version)
            };
            if (!string.IsNullOrWhiteSpace(release.ReleaseNotes))
                message.Add(Format("ApplicationUpdateReleaseNotes", release.ReleaseNotes));

            // Any button result other than Yes returns false.
            return await dialogService.ShowConfirmationAsync(
                string.Join($"{Environment.NewLine}{Environment.NewLine}", message),
                Format("ApplicationUpdateAvailableTitle", options.ApplicationName),
                MessageBoxImage.Question) == ButtonResult.Yes;
        });
    }

    public Task<bool> RunDownloadAsync(string applicationName, ApplicationUpdateRelease release, Func<IProgress<int>, CancellationToken, Task> download)
    {
        return OnUiThreadAsync(() =>
        {
            // The window is owned by the main window so it displays above it. RunAsync receives
            // the download delegate and supplies the returned result.
            var window = new UpdateProgressWindow(applicationName, release.Version) { Owner = System.Windows.Application.Current.MainWindow };
            return window.RunAsync(download);
        });
    }

    public Task<bool> ConfirmRestartAsync(string applicationName, ApplicationUpdateRelease release)
    {
        // The custom button labels map restart-now to Yes, so true means restart immediately and
        // false means install later.
        return OnUiThreadAsync(async () => await dialogService.ShowConfirmationAsync(
                Format("ApplicationUpdateRestartMessage", applicationName, release.Version),
                Format("ApplicationUpdateAvailableTitle", applicationName),
                MessageBoxImage.Question,
                Text("ApplicationUpdateRestartNow"),
                Text("ApplicationUpdateInstallLater")) == ButtonResult.Yes);
    }

    public void ShowUpToDate(string applicationName, string currentVersion)
    {
        ShowNotification(Format("ApplicationUpdateUpToDate", applicationName, currentVersion));
    }

    public void ShowNotInstalled(string applicationName)
    {
        ShowNotification(Format("ApplicationUpdateNotInstalled", applicationName),
            MessageBoxImage.Warning);
    }

    public void ShowBusy(string applicationName)
    {
        ShowNotification(Format("ApplicationUpdateBusy", applicationName),
            MessageBoxImage.Warning);
    }

    public void ShowError(string applicationName, string message)
    {
        ShowNotification(Format("ApplicationUpdateFailed", applicationName, message),
            MessageBoxImage.Error);
    }

    private static string Text(string key)
    {
        // ResourceManager returns null for an unknown key, which makes string.Format in Format
        // throw.
        return Strings.ResourceManager.GetString(key);
    }

    private static string Format(string key, params object[] arguments)
    {
        return string.Format(Text(key), arguments);
    }

    private static Task<T> OnUiThreadAsync<T>(Func<Task<T>> action)
    {
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        // InvokeAsync yields a task wrapping a task. Unwrap makes the returned task finish only
        // when the inner confirmation completes.
        return dispatcher.CheckAccess() ? action() : dispatcher.InvokeAsync(action).Task.Unwrap();
    }

    private void ShowNotification(string message, MessageBoxImage image = MessageBoxImage.Information)
    {
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        // Invoke is synchronous, so a background caller waits for the notification call to return
        // before its void method ends.
        if (dispatcher.CheckAccess())
            dialogService.ShowNotification(message, "Notification", image);
        else
            dispatcher.Invoke(new Action(() => dialogService.ShowNotification(message, "Notification", image)));
    }
}
