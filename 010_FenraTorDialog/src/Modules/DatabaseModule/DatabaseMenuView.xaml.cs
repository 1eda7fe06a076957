/*
 * Code-behind for the database menu item, which takes its view model by injection and uses it as
 * the DataContext.
 */
using System.Windows.Controls;

namespace FenraTor.Dialog.Modules.DatabaseModule;

public partial class DatabaseMenuView : MenuItem
{
    public DatabaseMenuView(DatabaseMenuViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
