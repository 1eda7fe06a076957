/*
 * Settings view that loads its XAML layout and, when constructed with a view model, binds it as
 * the data context.
 */
namespace FenraTor.Options.Views.Clocks;
using FenraTor.Options.ViewModels.Clocks;
using System.Windows.Controls;

public partial class X2ServerView : UserControl
{
    public X2ServerView()
    {
        InitializeComponent();
    }
    public X2ServerView(X2ServerViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
