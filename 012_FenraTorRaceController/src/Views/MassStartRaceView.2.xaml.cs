using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenraTor.RaceController.ViewModels;

namespace FenraTor.RaceController.Views;

public partial class MassStartRaceView
{
    public MassStartRaceView(MassStartRaceViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    #region Event Handlers

    /// <summary>
    /// Shows the skater count group only while the panel is as wide as the summed Width and
    /// horizontal margins of its children. A child with an auto Width (NaN) makes the sum NaN,
    /// which always collapses the group.
    /// </summary>
    private void MetricsPanel_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var requiredWidth = MetricsPanel.Children
            .OfType<FrameworkElement>()
            .Sum(group => group.Width + group.Margin.Left + group.Margin.Right);

        var visibility = e.NewSize.Width >= requiredWidth ? Visibility.Visible : Visibility.Collapsed;
        if (SkaterCountGroup.Visibility != visibility)
        {
            SkaterCountGroup.Visibility = visibility;
        }
    }

    #endregion
}
