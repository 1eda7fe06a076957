/*
 * Settings view built only with a view model, which it binds right after loading its XAML.
 */
namespace FenraTor.Options.Views.Clocks;
using FenraTor.Options.ViewModels.Clocks;
using System.Windows.Controls;

public partial class VantagePhotoView : UserControl
{
    public VantagePhotoView(VantagePhotoViewModel viewModel) : base()
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
