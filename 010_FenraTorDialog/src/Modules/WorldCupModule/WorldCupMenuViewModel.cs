/*
 * Supplies the World Cup menu's commands. Each command opens a Prism dialog by view name and
 * passes a localized title under the "title" key.
 */
using System.Resources;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.Dialog.Resources.I18N;
using FenraTor.Dialog.Modules.WorldCupModule.Views;

namespace FenraTor.Dialog.Modules.WorldCupModule;

public class WorldCupMenuViewModel : BindableBase
{
    private readonly IDialogService _dialogService;

    /// <summary>
    /// Looks up titles in the Strings resources. GetString returns null for a key that does not
    /// exist.
    /// </summary>
    private readonly ResourceManager _resourceManager =
        new ResourceManager(typeof(Strings));

    public WorldCupMenuViewModel(IDialogService dialogService)
    {
        _dialogService = dialogService;
        OpenWorldCupListDialogCommand = new DelegateCommand(() =>
        {
            var viewName = nameof(WorldCupListView);
            IDialogParameters parameters = new DialogParameters();
            parameters.Add("title",
                _resourceManager.GetString("WorldCupListView_Title"));
            // Opens the list as a modal dialog. The null callback means its result is ignored.
            _dialogService.ShowDialog(viewName, parameters, null);
        });

        OpenWorldCupStandingsDialogCommand = new DelegateCommand(() =>
        {
            var viewName = nameof(WorldCupStandingListView);
            IDialogParameters parameters = new DialogParameters();
            parameters.Add("title",
                _resourceManager.GetString("WorldCupStandingsView_Title"));
            // Show opens the standings non-modally, so the rest of the window stays usable while
            // it is open.
            _dialogService.Show(viewName, parameters, null);
        });
    }

    public ICommand OpenWorldCupListDialogCommand { get; }
    public ICommand OpenWorldCupStandingsDialogCommand { get; }
}
