/*
 * Code-behind for a WPF control bound to a ResultsViewModel; the second constructor chains to the
 * first, which loads the XAML and sets the condensed font.
 */
using System.Windows.Controls;
using FenraTor.Scoreboard.Services;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.Views.Scoreboard.Compact {
    public partial class ResultsView : UserControl {
        public ResultsView() {
            InitializeComponent();
            FontFamily = ScoreboardAppContext.UbuntuCondensedUri;
        }

        public ResultsView(ResultsViewModel viewModel) : this() {
            DataContext = viewModel;
        }
    }
}
