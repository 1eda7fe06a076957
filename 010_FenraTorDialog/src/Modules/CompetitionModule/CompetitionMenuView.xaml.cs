/*
 * Competition menu item and its view model. The view model exposes five commands that are enabled
 * according to the competition and event selected in the shared application context. Their
 * CanExecute state is re-queried whenever one of three context properties changes. Four commands
 * open dialogs by their registered names through the dialog service or the condition editor
 * launcher. The fifth deletes the selected competition's laps once the user confirms.
 */
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using System.Resources;
using System.Windows.Controls;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Dialog.Commands;
using FenraTor.Dialog.Resources.I18N;
using FenraTor.Infrastructure.CompetitionInformation;
using FenraTor.Infrastructure.Controls.MessageBox;
using Unity;

namespace FenraTor.Dialog.Modules.CompetitionModule
{
    public partial class CompetitionMenuView : MenuItem
    {
        #region Constructors

        /// <summary>
        /// The injected view model becomes the DataContext after InitializeComponent, so the XAML
        /// bindings resolve against it.
        /// </summary>
        public CompetitionMenuView(CompetitionMenuViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        #endregion Constructors
    }

    public class CompetitionMenuViewModel : ViewModel
    {
        #region Fields

        private readonly IFenraTorContext _appContext;
        private readonly IConditionEditorLauncher _conditionEditor;
        private readonly IDialogService _dialogService;
        private readonly CommandHandlers.DeleteLapsCommandHandler _lapsHandler;

        /// <summary>
        /// Looks up the localized titles and messages passed to the dialogs, using the current UI
        /// culture.
        /// </summary>
        private readonly ResourceManager _resourceManager = new(typeof(Strings));

        #endregion Fields

        #region Constructors

        /// <summary>
        /// When no launcher is supplied, one is built from the same context and dialog service, so
        /// OpenConditionsWindow always has a launcher to call.
        /// </summary>
        public CompetitionMenuViewModel(IUnityContainer container, IFenraTorContext appContext,
            IDialogService dialogService, CommandHandlers.DeleteLapsCommandHandler lapsHandler,
            IConditionEditorLauncher conditionEditor = null)
        {
            _appContext = appContext;
            _conditionEditor = conditionEditor ?? new ConditionEditorLauncher(appContext, dialogService);
            _dialogService = dialogService;
            _lapsHandler = lapsHandler;
            Container = container;

            // Enabled only when the selected competition belongs to the selected event. For
            // example, a competition with EventId 3 and a selected event with EventId 4 leave the
            // command disabled.
            OpenConditionsWindowCommand = new DelegateCommand(OpenConditionsWindow,
                () => (_appContext.SelectedCompetition != null && _appContext.SelectedEvent != null
                && _appContext.SelectedCompetition.EventId == _appContext.SelectedEvent.EventId));

            OpenDrawWindowCommand = new DelegateCommand(OpenDrawWindow,
                () => (_appContext.SelectedCompetition != null));

            OpenTransponderWindowCommand = new DelegateCommand(OpenTransponderWindow,
                () => (_appContext.SelectedCompetition != null));

            // Without this subscription, the buttons would keep the enabled state they had when
            // the view model was built.
            _appContext.PropertyChanged += AppContextOnPropertyChanged;

            DeleteLapsCommand = new DelegateCommand(DeleteLapsCommands, () => (_appContext.SelectedCompetition is not null));

            OpenResultEditorCommand = new DelegateCommand(OpenResultEditor,
                () => (_appContext.SelectedCompetition != null && _appContext.SelectedEvent != null));
        }

        #endregion Constructors

        #region Properties

        public IUnityContainer Container { get; }

        public DelegateCommand OpenDrawWindowCommand { get; }

        public DelegateCommand OpenTransponderWindowCommand { get; }

        public DelegateCommand OpenConditionsWindowCommand { get; }

        public DelegateCommand DeleteLapsCommand { get; }

        public DelegateCommand OpenResultEditorCommand { get; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Changes to any other context property are ignored. Any of these three refreshes all five
        /// commands at once.
        /// </summary>
        private void AppContextOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IFenraTorContext.SelectedCompetition)
                || e.PropertyName == nameof(IFenraTorContext.TimingDevice)
                || e.PropertyName == nameof(IFenraTorContext.SelectedEvent))
            {
                OpenDrawWindowCommand.RaiseCanExecuteChanged();
                OpenConditionsWindowCommand.RaiseCanExecuteChanged();
                OpenTransponderWindowCommand.RaiseCanExecuteChanged();
                DeleteLapsCommand.RaiseCanExecuteChanged();
                OpenResultEditorCommand.RaiseCanExecuteChanged();
            }
        }

        private void OpenDrawWindow()
        {
            // The third argument is a null callback, so the dialog's result is not used here.
            _dialogService.ShowDialog("SelectCompetitionDrawView", new DialogParameters
            {
                {"title", _resourceManager.GetString("Draw")}
            }, null);
        }

        private void OpenResultEditor()
        {
            // The ids are read when the command runs. The CanExecute predicate ensures that both
            // selections existed when the command was last queried.
            _dialogService.ShowDialog("ResultEditorView", new DialogParameters
            {
                {"title", _resourceManager.GetString("ResultEditorTitle")},
                {"eventId", _appContext.SelectedEvent.EventId},
                {"competitionId", _appContext.SelectedCompetition.CompetitionId}
            }, null);
        }

        private void OpenTransponderWindow()
        {
            _dialogService.ShowDialog("AssignTranspondersView", new DialogParameters()
            {
                {"title", _resourceManager.GetString("TransponderWindowTitle")}
            }, null);
        }

        private void OpenConditionsWindow()
        {
            // The selection is checked again at run time, and nothing opens if either value is
            // missing. Unlike the CanExecute predicate, this step does not compare the event ids.
            var eventId = _appContext.SelectedEvent?.EventId;
            var competitionId = _appContext.SelectedCompetition?.CompetitionId;
            if (eventId.HasValue && competitionId.HasValue)
            {
                _conditionEditor.Open(eventId.Value, competitionId.Value);
            }
        }

        private void DeleteLapsCommands()
        {
            // Laps are deleted only when the user answers Yes. The competition id is read inside
            // the callback, so it is taken at the moment the user answers.
            _dialogService.ShowConfirmation( _resourceManager.GetString("DeleteLapsWarningMessage"),_resourceManager.GetString("DeleteLapsWarningTitle"), MessageBoxImage.Warning,
                dialogResult =>
                {
                    if (dialogResult.Result == ButtonResult.Yes)
                    {
                        _lapsHandler.Handle(new DeleteLapsCommand(_appContext.SelectedCompetition.CompetitionId));
                    }
                });
        }

        #endregion Methods
    }
}
