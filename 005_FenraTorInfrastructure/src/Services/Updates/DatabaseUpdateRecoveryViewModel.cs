/*
 * Drives the database-update-required window. UpdateAsync runs the supplied update delegate while
 * IsBusy locks both commands and closing, and it shows progress in Status. It calls the quit
 * action only when the delegate returns true.
 */
using Prism.Commands;
using Prism.Mvvm;
using FenraTor.Infrastructure.Resources.I18N;

namespace FenraTor.Infrastructure.Services.Updates;

public sealed class DatabaseUpdateRecoveryViewModel : BindableBase
{
    private readonly Func<IProgress<string>, Task<bool>> _update;
    private readonly Action _quit;
    private readonly Action<Exception> _logError;
    private bool _isBusy;
    private string _status;

    public DatabaseUpdateRecoveryViewModel(Func<IProgress<string>, Task<bool>> update, Action quit, Action<Exception> logError = null)
    {
        _update = update;
        _quit = quit;
        _logError = logError;
        UpdateCommand = new DelegateCommand(async () => await UpdateAsync(), () => !IsBusy);
        QuitCommand = new DelegateCommand(quit, () => !IsBusy);
    }

    public string Title => Text("DatabaseUpdateRequiredTitle");
    public string Message => Text("DatabaseUpdateRequiredMessage");
    public string UpdateText => Text("DatabaseUpdateRequiredUpdate");
    public string QuitText => Text("DatabaseUpdateRequiredQuit");
    public DelegateCommand UpdateCommand { get; }
    public DelegateCommand QuitCommand { get; }
    public bool CanClose => !IsBusy;
    /// <summary>
    /// Each change re-evaluates both commands and CanClose, so the buttons and closing follow the
    /// busy state.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { SetProperty(ref _isBusy, value); RaisePropertyChanged(nameof(CanClose)); UpdateCommand.RaiseCanExecuteChanged(); QuitCommand.RaiseCanExecuteChanged(); } }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    public async Task UpdateAsync()
    {
        if (IsBusy)
            return;

        IsBusy = true;
        Status = Text("DatabaseUpdateChecking");
        var shouldQuit = false;

        try
        {
            // Progress<T> posts reports to the context it was created on. Reports that arrive
            // after IsBusy clears are dropped so they cannot overwrite the final status.
            var progress = new Progress<string>(message =>
            {
                if (IsBusy)
                    Status = message;
            });
            shouldQuit = await _update(progress);
            if (!shouldQuit)
                Status = Text("DatabaseUpdateUnavailable");
        }
        catch (Exception ex)
        {
            _logError?.Invoke(ex);
            // A failure keeps the window open with the error text so the user can retry or quit.
            Status = string.Format(Text("DatabaseUpdateRequiredFailed"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }

        // Quitting waits until IsBusy is cleared, so CanClose is already true when the quit action
        // runs.
        if (shouldQuit)
            _quit();
    }

    private static string Text(string key) => Strings.ResourceManager.GetString(key);
}
