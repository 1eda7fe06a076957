using Prism.Ioc;
using FenraTor.Dialog.Modules.WorldCupModule.ViewModels;
using FenraTor.Dialog.Modules.WorldCupModule.Views;

namespace FenraTor.Dialog.Modules.WorldCupModule;

public partial class WorldCupMenuModule
{
    /// <summary>
    /// Dialogs under the names the menu and the world cup list open them by.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterDialog<WorldCupListView>();
        containerRegistry.RegisterDialog<WorldCupStandingListView>();
        containerRegistry.RegisterDialog<WorldCupEditView>(nameof(WorldCupEditViewModel));
        containerRegistry.RegisterDialog<WorldCupStagesView>(nameof(WorldCupStagesViewModel));
        containerRegistry.RegisterDialog<InitializeWorldCupView, InitializeWorldCupViewModel>();
    }
}
