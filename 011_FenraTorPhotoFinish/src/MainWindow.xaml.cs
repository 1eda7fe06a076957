// The photo-finish window.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using FenraTor.DAL.Entities;
using FenraTor.PhotoFinish.Converters;
using FenraTor.PhotoFinish.Interfaces;
using FenraTor.PhotoFinish.ViewModels;

namespace FenraTor.PhotoFinish;

internal partial class MainWindow : Window
{
    /// <summary>
    /// Set once in the constructor so the click handlers and the closing code reach the same view
    /// model that the XAML binds to.
    /// </summary>
    private readonly MainWindowViewModel _viewModel;

    public MainWindow(MainWindowViewModel viewModel, IPhotoFinishAppContext appContext)
    {
        // The diff colours follow the context's precision, so the converter is made here, before the XAML uses it.
        Resources.Add("DiffStyle", new DiffStyleConverter(appContext));
        InitializeComponent();
        DataContext = _viewModel = viewModel;
    }

    private void OnOpenEvent(object sender, RoutedEventArgs e)
    {
        // Only a click on a menu item whose DataContext is an Event opens that event; clicks
        // bubbling up from any other source are ignored.
        if (e.OriginalSource is MenuItem { DataContext: Event selected }) _viewModel.OpenEvent(selected);
    }

    /// <summary>
    /// The options window gets the main view model as its DataContext, so its bindings edit the
    /// same properties; ShowDialog blocks until it closes.
    /// </summary>
    private void OnOptions(object sender, RoutedEventArgs e) => new OptionsWindow { Owner = this, DataContext = _viewModel }.ShowDialog();

    private void OnExit(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The view model is disposed only when no handler cancelled the close, so a cancelled
        // close keeps the router and the context subscription alive.
        if (!e.Cancel) _viewModel.Dispose();
    }
}
