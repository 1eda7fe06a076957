/*
 * Code-behind for the world cup view that only loads its XAML layout and sets no data context.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenraTor.RaceController.Views
{
    /// <summary>
    /// Interaction logic for WorldCupView.xaml
    /// </summary>
    public partial class WorldCupView : UserControl
    {
        public WorldCupView()
        {
            this.InitializeComponent();
        }
    }
}
