/*
 * Code-behind for a WPF control bound to a CompetitionInfoViewModel; unlike its siblings it leaves
 * FontFamily unset, so the font comes from its XAML or parent.
 */
using System.Windows.Controls;
using FenraTor.Scoreboard.Services;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.Views.Scoreboard.Compact {
    public partial class CompetitionInfoView : UserControl {
        public CompetitionInfoView() {
            InitializeComponent();
        }

        public CompetitionInfoView(CompetitionInfoViewModel viewModel) : this() {
            DataContext = viewModel;
        }
    }
}
