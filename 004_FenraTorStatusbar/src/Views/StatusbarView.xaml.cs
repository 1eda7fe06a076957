/*
 * Hosts the status bar XAML and binds it to the injected view model; the explicit
 * IView.DataContext forwards to the control's own DataContext so both names share one value.
 */
namespace FenraTor.Statusbar.Views
{
    using Infrastructure;
    using Infrastructure.Interfaces;
    using System.Windows.Controls;

    public partial class StatusbarView : UserControl, IView
    {
        public StatusbarView(ViewModels.StatusbarViewModel viewModel) : base()
        {            
            InitializeComponent();
            DataContext = viewModel;
        }
        // ReSharper disable once UnassignedGetOnlyAutoProperty
        public string Title { get; private set; }

        object IView.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }
    }
}
