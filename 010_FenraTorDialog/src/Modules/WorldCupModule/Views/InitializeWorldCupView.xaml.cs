/*
 * Code-behind for the rule-selection dialog view; it only loads its XAML, and the view model
 * supplies all behaviour.
 */
using System.Windows.Controls;

using FenraTor.Dialog.Modules.WorldCupModule.ViewModels;

namespace FenraTor.Dialog.Modules.WorldCupModule.Views;

/// <summary>
/// Interaction logic for InitializeWorldCupView.xaml
/// </summary>
public partial class InitializeWorldCupView : UserControl
{
    public InitializeWorldCupView()
    {
        InitializeComponent();
    }
}
