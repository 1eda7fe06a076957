/*
 * Code-behind for a WPF control bound to a DrawViewModel; the second constructor chains to the
 * first, which loads the XAML and sets the condensed font.
 */
using System.Windows.Controls;
using FenraTor.Scoreboard.Services;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.Views.Scoreboard.Normal {
    public partial class DrawView : UserControl {
        public DrawView() {
            InitializeComponent();
            FontFamily = ScoreboardAppContext.UbuntuCondensedUri;
        }

        public DrawView(DrawViewModel viewModel) : this() {
            DataContext = viewModel;
        }
    }
}
