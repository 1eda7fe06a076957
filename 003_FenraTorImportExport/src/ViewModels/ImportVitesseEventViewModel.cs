/*
 * Dialog view model that imports a Vitesse event file into the currently selected event. Picking
 * an existing file enables the import command. Importing reads the file, then saves competitors,
 * then competitions, then each race's start list through the shared VitesseImportHandler, in that
 * order, with a progress message updated between steps. Whatever happens, the dialog shows a
 * success notice with a total count or an error notice, and then closes with an OK result.
 */
using System;
using System.Linq;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.ImportExport.Commands.Vitesse;
using FenraTor.ImportExport.CommandHandlers;
using FenraTor.ImportExport.Support;
using FenraTor.ImportExport.Models.Vitesse;
using System.Resources;
using FenraTor.ImportExport.Resources.I18N;

namespace FenraTor.ImportExport.ViewModels
{
    public class ImportVitesseEventViewModel : BindableBase, IDialogAware
    {
        private DelegateCommand _closeDialogCommand;
        private string _importFilePath;
        private readonly IAppContext _appContext;
        private DelegateCommand _importEventFileCommand;
        /// <summary>
        /// Localized titles and progress texts are looked up by key from the Strings resources.
        /// </summary>
        private readonly ResourceManager _resourceManager = new ResourceManager(typeof(Strings));
        private readonly IDialogService _dialogService;
        private readonly VitesseImportHandler _handler;
        /// <summary>
        /// Commands are created lazily on first access and then reused, so RaiseCanExecuteChanged
        /// reaches the same instance the view bound to.
        /// </summary>
        public DelegateCommand CloseDialogCommand => _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand(CloseDialog));

        public DelegateCommand ImportEventFileCommand =>
            _importEventFileCommand ?? (_importEventFileCommand = new DelegateCommand(ImportEventFile, CanExecuteImport));

        public ImportVitesseEventViewModel(IAppContext appContext, IDialogService dialogService, VitesseImportHandler handler)
        {
            _appContext = appContext;
            _dialogService = dialogService;
            _handler = handler;
        }

        public string EventTitle
        {
            get
            {
                var selectedEvent = _appContext.SelectedEvent;
                // With no event selected the result is null. Otherwise the event name is followed
                // by its start and end dates in short date format.
                return selectedEvent is null ? _appContext.SelectedEvent?.ExtendedName : $"{selectedEvent.Name} ({selectedEvent.Start:d} - {selectedEvent.End:d})";
            }
        }

        private bool CanExecuteImport()
        {
            // Checks the disk on every call, so a file deleted after selection disables the
            // command once CanExecute is queried again.
            return !string.IsNullOrEmpty(ImportFilePath) && System.IO.File.Exists(ImportFilePath);
        }

        public string ImportFilePath
        {
            get => _importFilePath;
            set
            {
                // Null or nonexistent paths are ignored, which leaves the previous path and the
                // command state unchanged.
                if (System.IO.File.Exists(value))
                {
                    _importFilePath = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(ImportFileName));
                    // The import command re-evaluates its can-execute state only when told to, so
                    // this keeps the button in step with the new path.
                    ImportEventFileCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string ImportFileName => System.IO.Path.GetFileName(_importFilePath);

        private void CloseDialog()
        {
            // Closing through this command reports Cancel, while the import path reports OK.
            RaiseRequestClose(new DialogResult(ButtonResult.Cancel));
        }

        private async void ImportEventFile()
        {
            try
            {
                ImportProgressVisibility = true;
                ImportProgressMessage = _resourceManager.GetString("ReadingEventFileMessage");
                // A selected event is required. Without one this throws, and the catch below shows
                // the error notice.
                var eventId = _appContext.SelectedEvent.EventId;
                var eventFile = await VitesseReader.ReadEventFileAsync(ImportFilePath);
                ImportProgressMessage = _resourceManager.GetString("SavingCompetitorsProgress");

                // Each handler call returns a count, which is added to the total shown at the end.
                var competitorsCount = await _handler.HandleAsync(
                    new SaveVitesseCompetitorsCommand(eventId, eventFile.Skaters.ToArray()));
                    
                ImportProgressMessage = _resourceManager.GetString("SavingCompetitionsProgress");
                var competitionsCount = await _handler.HandleAsync(
                    new SaveVitesseCompetitionsCommand(eventId, eventFile.Races.ToArray()));
                // The reported number sums competitors, competitions and start-list results, not
                // competitors alone. For example, handler results of 40, 6 and 60 show 106.
                competitorsCount += competitionsCount;
                foreach (var race in eventFile.Races)
                {
                    ImportProgressMessage = string.Format(_resourceManager.GetString("SavingStartListProgress"), race.Id);
                    // Each race kind saves its own start list.
                    switch (race)
                    {
                        case IndividualVitesseCompetition individualCompetition:
                            competitorsCount += await _handler.HandleAsync(
                                new SaveVitesseIndividualRacesCommand(eventId, individualCompetition.Id, individualCompetition.StartList.ToArray()));
                            break;
                        case TeamVitesseCompetition teamCompetition:
                            competitorsCount += await _handler.HandleAsync(
                                new SaveVitesseTeamRacesCommand(eventId, teamCompetition.Id, teamCompetition.StartList.ToArray()));
                            break;
                        case MassStartVitesseCompetition massStartCompetition:
                            competitorsCount += await _handler.HandleAsync(
                                new SaveVitesseMassStartRacesCommand(eventId, massStartCompetition.Id, massStartCompetition.StartList.ToArray()));
                            break;
                    }
                }
            
                _dialogService.ShowNotification(string.Format(_resourceManager.GetString("ImportSuccessMessage"), competitorsCount), _resourceManager.GetString("ImportSuccessTitle"), MessageBoxImage.Information, null);
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining steps and shows only the exception message.
                _dialogService.ShowNotification(ex.Message, "Error", MessageBoxImage.Error, null);
            }
            finally
            {
                ImportProgressVisibility = false;
                ImportProgressMessage = string.Empty;
                // Runs on success and failure alike: it hides progress and closes the dialog with
                // OK.
                RaiseRequestClose(new DialogResult(ButtonResult.OK));
            }
        }

        /// <summary>
        /// With no subscriber attached, the close request is ignored.
        /// </summary>
        public virtual void RaiseRequestClose(IDialogResult dialogResult)
        {
            RequestClose?.Invoke(dialogResult);
        }

        public string Title => _resourceManager.GetString("ImportVitesseEventViewModel_Title");

        private string _importProgressMessage;
        public string ImportProgressMessage
        {
            get => _importProgressMessage;
            set => SetProperty(ref _importProgressMessage, value);
        }

        private bool _importProgressVisibility;
        public bool ImportProgressVisibility
        {
            get => _importProgressVisibility;
            set => SetProperty(ref _importProgressVisibility, value);
        }

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// The dialog may always be closed, even while an import is running.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
        }
    }
}
