/*
 * Supplies the toolbar's menu commands. Open event and options show dialogs through Prism's dialog
 * service, using the names ToolbarModule registers them under. Help opens an external
 * documentation page, update runs a manual update check, and exit shuts down the WPF application.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Services;
using FenraTor.Infrastructure.Services.Updates;
using System;
using System.Windows.Input;

namespace FenraTor.Toolbar.ViewModels
{
    public class ToolbarViewModel
    {
        private readonly IDialogService _dialogService;
        private readonly IApplicationUpdateService _updateService;

        public ToolbarViewModel(
            IDialogService dialogService,
            IApplicationUpdateService updateService)
        {
            _dialogService = dialogService;
            _updateService = updateService;
            ExitApp = new DelegateCommand(OnExit);
            OpenOptions = new DelegateCommand(OpenOptionsCommand);
            OpenEvent = new DelegateCommand(OpenEventCommand);
            HelpCommand = new DelegateCommand(ExecuteHelpCommand);
            UpdateCommand = new DelegateCommand(ExecuteUpdateCommand);
        }

        public ICommand OpenEvent { get; }
        public ICommand OpenOptions { get; }
        public ICommand ExitApp { get; }
        public ICommand HelpCommand { get; }
        public ICommand UpdateCommand { get; }

        public bool ShowClockTestMenuItem => false;

        private void ExecuteHelpCommand()
        {
            ShellLauncher.Open("http://docs.rinkmanual.example");
        }

        /// <summary>
        /// async void because a command delegate cannot return a task; without this catch, a failed
        /// check would be rethrown on the UI synchronization context instead of being reported.
        /// </summary>
        private async void ExecuteUpdateCommand()
        {
            try
            {
                await _updateService.CheckForUpdatesAsync(UpdateCheckMode.Manual);
            }
            catch (Exception ex)
            {
                // The log gets the full exception text including the stack trace, while the user
                // sees only its message.
                FenraTorEventSource.Log.Error($"Manual application update check failed: {ex}");
                _dialogService.ShowNotification(
                    ex.Message,
                    "Update failed",
                    MessageBoxImage.Error);
            }
        }

        private void OpenOptionsCommand()
        {
            var p = new DialogParameters();
            // The name must match the one passed to RegisterDialog in ToolbarModule; the null
            // callback means the dialog's result is not inspected here.
            _dialogService.ShowDialog("OptionsViewModel", p, null);
        }

        private void OpenEventCommand()
        {
            var p = new DialogParameters();
            // The chosen event reaches the rest of the application through the app context that
            // OpenEventViewModel writes on OK, not through this call.
            _dialogService.ShowDialog("OpenEventViewModel", p, null);
        }

        private void OnExit()
        {
            System.Windows.Application.Current.Shutdown();
        }
    }
}
