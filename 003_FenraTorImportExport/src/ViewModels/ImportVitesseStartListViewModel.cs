/*
 * Dialog view model that imports a Vitesse start-list file into the selected event. After a file
 * is chosen, importing can save the competitors gathered from the start lists and the
 * competitions, as set by DoCreateCompetitors and DoCreateCompetitions. It then always saves each
 * race's start list through VitesseImportHandler. Progress text changes between steps, and the
 * dialog closes with OK after a success or error notice.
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
    public class ImportVitesseStartListViewModel : BindableBase, IDialogAware
    {
        private DelegateCommand _closeDialogCommand;
        private string _importFilePath;
        private readonly IAppContext _appContext;
        private DelegateCommand _importEventFileCommand;
        /// <summary>
        /// Resource lookups by key supply the localized title and progress texts.
        /// </summary>
        private readonly ResourceManager _resourceManager = new ResourceManager(typeof(Strings));
        private readonly IDialogService _dialogService;
        private readonly VitesseImportHandler _handler;
        /// <summary>
        /// Both commands are built on first access and reused, so RaiseCanExecuteChanged reaches
        /// the instance the view bound to.
        /// </summary>
        public DelegateCommand CloseDialogCommand => _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand(CloseDialog));

        public DelegateCommand ImportEventFileCommand =>
            _importEventFileCommand ?? (_importEventFileCommand = new DelegateCommand(ImportEventFile, CanExecuteImport));

        public ImportVitesseStartListViewModel(IAppContext appContext, IDialogService dialogService, VitesseImportHandler handler)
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
                // Returns null when no event is selected. Otherwise it returns the name plus the
                // start and end dates in short date format.
                return selectedEvent is null ? _appContext.SelectedEvent?.ExtendedName : $"{selectedEvent.Name} ({selectedEvent.Start:d} - {selectedEvent.End:d})";
            }
        }

        private bool CanExecuteImport()
        {
            // Rechecks the disk on each query, so a file removed after selection disables the
            // command.
            return !string.IsNullOrEmpty(ImportFilePath) && System.IO.File.Exists(ImportFilePath);
        }

        public string ImportFilePath
        {
            get => _importFilePath;
            set
            {
                // Null or missing paths are ignored, and the previous path and command state
                // remain.
                if (System.IO.File.Exists(value))
                {
                    _importFilePath = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(ImportFileName));
                    ImportEventFileCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string ImportFileName => System.IO.Path.GetFileName(_importFilePath);

        private void CloseDialog()
        {
            // This command closes with Cancel, unlike the import path, which closes with OK.
            RaiseRequestClose(new DialogResult(ButtonResult.Cancel));
        }

        private async void ImportEventFile()
        {
            try
            {
                ImportProgressVisibility = true;
                ImportProgressMessage = _resourceManager.GetString("ReadingStartListFileProgress");
                // Throws when no event is selected, which leads to the error notice below.
                var eventId = _appContext.SelectedEvent.EventId;
                // A start-list file without races imports nothing.
                var startListFile = await VitesseReader.ReadStartListFileAsync(ImportFilePath);
                // Replacing null with an empty list lets the ToArray calls and the loop below run
                // without a null check.
                startListFile.Races ??= new List<VitesseCompetition>();
                var competitorsCount = 0;
                // Competitors are derived from the start lists themselves, one per distinct
                // Number, not read from a separate list in the file.
                if (DoCreateCompetitors)
                {
                    var competitors = VitesseReader.GetStartListCompetitors(startListFile.Races.ToArray());
                    ImportProgressMessage = _resourceManager.GetString("SavingCompetitorsProgress");
                    // Assigned rather than added because this is the first contribution to the
                    // total. When the flag is off, the total starts at zero.
                    competitorsCount = await _handler.HandleAsync(
                        new SaveVitesseCompetitorsCommand(eventId, competitors));
                }
                
                if (DoCreateCompetitions)
                {
                    ImportProgressMessage = _resourceManager.GetString("SavingCompetitionsProgress");
                    // With DoCreateCompetitions off, this step is skipped, but start lists are
                    // still saved for every race.
                    var competitionsCount = await _handler.HandleAsync(
                        new SaveVitesseCompetitionsCommand(eventId, startListFile.Races.ToArray()));
                    // The shown total mixes every handler result. For example, 30 competitors, 4
                    // competitions and 50 start-list results show 84. With both flags off, only
                    // start-list results count.
                    competitorsCount += competitionsCount;
                }
                foreach (var race in startListFile.Races)
                {
                    // The progress text includes the race Id, so the user sees which start list is
                    // being saved.
                    ImportProgressMessage = string.Format(_resourceManager.GetString("SavingStartListProgress"), race.Id);
                    // Each race kind saves its own start list.
                    switch (race)
                    {
                        case IndividualVitesseCompetition individualCompetition:
                            var individualRaces = await _handler.HandleAsync(
                                new SaveVitesseIndividualRacesCommand(eventId, individualCompetition.Id, individualCompetition.StartList.ToArray())); 
                                competitorsCount += individualRaces;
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
                // Any failure stops the remaining steps and surfaces only the exception message.
                _dialogService.ShowNotification(ex.Message, "Error", MessageBoxImage.Error, null);
            }
            finally
            {
                ImportProgressVisibility = false;
                ImportProgressMessage = string.Empty;
                // Runs after success or failure: it clears progress and closes the dialog with OK.
                RaiseRequestClose(new DialogResult(ButtonResult.OK));
            }
        }

        public virtual void RaiseRequestClose(IDialogResult dialogResult)
        {
            // The request is dropped when nothing is subscribed.
            RequestClose?.Invoke(dialogResult);
        }

        public string Title => _resourceManager.GetString("ImportVitesseStartListViewModel_Title");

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

        /// <summary>
        /// Plain auto-properties without change notification. The import reads them at the moment
        /// it runs.
        /// </summary>
        public bool DoCreateCompetitors { get; set; }

        public bool DoCreateCompetitions { get; set; }
        
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Closing is always allowed, even during an import.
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
