/*
 * The view-model constructor chains to the parameterless one to load the XAML, then sets the model
 * as the data context.
 */
namespace FenraTor.Options.Views.Clocks;
using FenraTor.Options.ViewModels.Clocks;
using System.Windows.Controls;

public partial class StOlympicPhotoFinishView : UserControl
{
    public StOlympicPhotoFinishView()
    {
        InitializeComponent();
    }
    public StOlympicPhotoFinishView(StOlympicPhotoFinishViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
