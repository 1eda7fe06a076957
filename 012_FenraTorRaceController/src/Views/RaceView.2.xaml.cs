using System.Windows;
using System.Windows.Controls;
using FenraTor.RaceController.ViewModels;

namespace FenraTor.RaceController.Views;

public partial class RaceView
{
#region Constructors

    public RaceView(RaceViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += OnLoaded;
    }

    #endregion

    /// <summary>
    /// Saves settings when the hosting window closes. The window can be found only once the view is
    /// loaded.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Window.GetWindow(this).Closing += (o, args) =>
        {
            Properties.Settings.Default.Save();
        };
    }
}
