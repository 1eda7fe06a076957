/*
 * A view with no logic of its own that binds the injected ResultsRegionViewModel as its
 * DataContext.
 */
using FenraTor.RaceController.ViewModels;

namespace FenraTor.RaceController.Views;

public partial class ResultsRegionView
{
#region Constructors

    public ResultsRegionView(ResultsRegionViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    #endregion
}
