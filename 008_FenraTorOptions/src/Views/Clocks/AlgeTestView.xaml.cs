/*
 * Shows the test screen bound to its view model and, through IView, exposes a fixed title plus a
 * data context that forwards to the WPF one.
 */
using System.Windows.Controls;

using FenraTor.Infrastructure.Interfaces;
using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class AlgeTestView : UserControl, IView
{
    public AlgeTestView(AlgeTestViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    public string Title => "ALGE Test";

    object IView.DataContext { get => DataContext; set => DataContext = value; }
}
