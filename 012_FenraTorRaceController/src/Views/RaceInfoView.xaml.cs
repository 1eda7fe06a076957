/*
 * A view with no logic of its own that binds the injected RaceInfoViewModel as its DataContext.
 */
using FenraTor.RaceController.ViewModels;

namespace FenraTor.RaceController.Views;

public partial class RaceInfoView
{
    #region Constructors

    public RaceInfoView(RaceInfoViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    #endregion
}
