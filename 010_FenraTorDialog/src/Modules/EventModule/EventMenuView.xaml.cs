/*
 * Menu item that loads its XAML layout and binds to the event menu view model it receives.
 */
using System.Windows.Controls;
using FenraTor.Dialog.Modules.EventModule.ViewModels;

namespace FenraTor.Dialog.Modules.EventModule;

public partial class EventMenuView : MenuItem
{
    public EventMenuView(EventMenuViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
