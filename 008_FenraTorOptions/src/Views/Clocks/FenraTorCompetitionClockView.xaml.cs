/*
 * Provides a parameterless constructor that only loads the XAML, and one that also binds the
 * competition clock view model.
 */
using System.Windows.Controls;

using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class FenraTorCompetitionClockView
{
    public FenraTorCompetitionClockView() => InitializeComponent();

    public FenraTorCompetitionClockView(FenraTorCompetitionClockViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
