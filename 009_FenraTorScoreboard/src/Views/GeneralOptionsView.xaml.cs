/*
 * Options panel whose bindings read a GeneralOptionsViewModel, passed in through the second
 * constructor and stored as the DataContext.
 */
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using FenraTor.Scoreboard.Resources.I18N;
using FenraTor.Scoreboard.ViewModels;

namespace FenraTor.Scoreboard.Views;

/// <summary>
/// Interaction logic for GeneralOptionsView.xaml
/// </summary>
public partial class GeneralOptionsView : UserControl
{
    public GeneralOptionsView()
    {
        InitializeComponent();
    }
    public GeneralOptionsView(GeneralOptionsViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    /// <summary>
    /// The cast throws if DataContext holds another type.
    /// </summary>
    public GeneralOptionsViewModel ViewModel => (GeneralOptionsViewModel)DataContext;

}
