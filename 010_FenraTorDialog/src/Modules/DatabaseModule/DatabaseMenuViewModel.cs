/*
 * Gives a menu one command per database list dialog. Each command asks the Prism dialog service to
 * show the dialog registered under its list view's class name, and passes a localized window title
 * under the key "title". All nine commands are built once in the constructor and share the
 * injected dialog service and one resource manager over the Strings resources. Nothing happens
 * until a command executes, and no command has a can-execute condition.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Dialog.Modules.DatabaseModule.Views;
using FenraTor.Dialog.Resources.I18N;
using System.Resources;
using System.Windows.Input;

namespace FenraTor.Dialog.Modules.DatabaseModule;

public class DatabaseMenuViewModel
{
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Titles are looked up each time a command runs, so they follow the UI culture current at that
    /// moment. GetString returns null for a key missing from the resources.
    /// </summary>
    private readonly ResourceManager _resourceManager = new(typeof(Strings));

    public DatabaseMenuViewModel(IDialogService dialogService)
    {
        _dialogService = dialogService;

        // nameof ties each dialog name to its view class, so the dialog must be registered under
        // that same class name for ShowDialog to find it.
        OpenSeasonsDialog = new DelegateCommand(() => 
            _dialogService.ShowDialog(nameof(SeasonListView), new DialogParameters { { "title", _resourceManager.GetString("Seasons") } }));
        OpenEventsDialog = new DelegateCommand(() => 
            _dialogService.ShowDialog(nameof(EventListView), new DialogParameters { { "title", _resourceManager.GetString("Events") } }));
        OpenTracksDialog = new DelegateCommand(() => 
            _dialogService.ShowDialog(nameof(TrackListView), new DialogParameters { { "title", _resourceManager.GetString("Tracks") } }));
        OpenOfficialsDialog = new DelegateCommand(() => 
            _dialogService.ShowDialog(nameof(OfficialListView), new DialogParameters { { "title", _resourceManager.GetString("Officials") } }));
        OpenSkatersDialog = new DelegateCommand(() =>
            _dialogService.ShowDialog(nameof(SkaterListView), new DialogParameters { { "title", _resourceManager.GetString("Skaters") } }));
        // The last three commands look up window-title keys rather than plain entity names.
        OpenPersonalBestDialog = new DelegateCommand(() =>
            _dialogService.ShowDialog(nameof(PersonalBestListView), new DialogParameters { { "title", _resourceManager.GetString("PersonalBestWindowTitle") } }));
        OpenTranspondersDialog = new DelegateCommand(() =>
            _dialogService.ShowDialog(nameof(TransponderListView), new DialogParameters { { "title", _resourceManager.GetString("TransponderWindowTitle") } }));
        OpenRecordDialog = new DelegateCommand(() =>
            _dialogService.ShowDialog(nameof(RecordListView), new DialogParameters { { "title", _resourceManager.GetString("RecordListWindowTitle") } }));
        OpenAgeCategoryDialog = new DelegateCommand(() =>
            _dialogService.ShowDialog(nameof(AgeCategoryListView), new DialogParameters { { "title", _resourceManager.GetString("AgeCategories") } }));
    }


    #region Commands

        public ICommand OpenSeasonsDialog { get; }
        public ICommand OpenEventsDialog { get; }
        public ICommand OpenTracksDialog { get; }
        public ICommand OpenOfficialsDialog { get; }
        public ICommand OpenSkatersDialog { get; }
        public ICommand OpenPersonalBestDialog { get; }
        public ICommand OpenTranspondersDialog { get; }
        public ICommand OpenAgeCategoryDialog { get; }
        public ICommand OpenRecordDialog { get; }

    #endregion
}
