/*
 * Offers the export menu as five commands. Four of them open Prism dialogs by registered name, and
 * the fifth starts the transponder export directly. The FinishLynx and timing-report commands need
 * a selected event. A PropertyChanged subscription on the shared context re-evaluates them
 * whenever the selection changes. Dialog titles come from localized resource strings, and the
 * timing report receives the event's id and name instead.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using System.ComponentModel;
using System.Resources;
using FenraTor.ImportExport.Resources.I18N;

namespace FenraTor.ImportExport.ViewModels
{
    public class ExportMenuViewModel : ViewModel
    {
        private readonly IFenraTorContext _fenraTorContext;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Reads the Strings resources, so GetString returns text for the current UI culture.
        /// </summary>
        private readonly ResourceManager _rm = new ResourceManager(typeof(Strings));

        public ExportMenuViewModel(IFenraTorContext fenraTorContext, IDialogService dialogService, ITransponderTransferService transponderTransfer)
        {
            // The async lambda becomes an async void delegate, so Execute returns as soon as the
            // export first awaits.
            ExportTranspondersCommand = new DelegateCommand( async ()=> await transponderTransfer.ExportAsync() );

            _fenraTorContext = fenraTorContext;
            // Needed because DelegateCommand does not watch SelectedEvent on its own; without
            // this, the buttons keep their first enabled state.
            _fenraTorContext.PropertyChanged += _fenraTorContext_PropertyChanged;

            _dialogService = dialogService;

            ExportPulseLogCommand = new DelegateCommand(() =>
            {
                _dialogService.ShowDialog("ExportPulseLogViewModel", new DialogParameters
                {
                    {"title", _rm.GetString("ExportPulseLogView_Title")},
                });
            });

            ExportSkatersCommand = new DelegateCommand(() =>
            {
                _dialogService.ShowDialog("ExportSkatersViewModel", new DialogParameters
                {
                    {"title", _rm.GetString("ExportSkatersView_Title")},
                });
            });

            ExportFinishLynxCommand = new DelegateCommand(() =>
            {
                _dialogService.ShowDialog("ExportFinishLynxViewModel", new DialogParameters
                {
                    {"title", _rm.GetString("ExportFinishLynxView_Title")},
                });
            }, () => _fenraTorContext.SelectedEvent != null);

            ExportTimingReportCommand = new DelegateCommand(() =>
            {
                // Depends on the CanExecute guard below; a direct Execute call with no event
                // selected would throw on evt.
                var evt = _fenraTorContext.SelectedEvent;
                _dialogService.ShowDialog("ExportTimingReportViewModel", new DialogParameters
                {
                    { "eventId", evt.EventId },
                    { "eventName", evt.Name },
                });
            }, () => _fenraTorContext.SelectedEvent != null);
        }

        private void _fenraTorContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property changes are ignored, since only these two commands read
            // SelectedEvent.
            if (e.PropertyName == nameof(IFenraTorContext.SelectedEvent))
            {
                ExportFinishLynxCommand.RaiseCanExecuteChanged();
                ExportTimingReportCommand.RaiseCanExecuteChanged();
            }
        }

        public DelegateCommand ExportTranspondersCommand { get; }
        public DelegateCommand ExportSkatersCommand { get; }
        public DelegateCommand ExportPulseLogCommand { get; }
        public DelegateCommand ExportFinishLynxCommand { get; }
        public DelegateCommand ExportTimingReportCommand { get; }
    }
}
