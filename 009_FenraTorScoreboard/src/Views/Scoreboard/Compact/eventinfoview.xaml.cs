/*
 * Code-behind for a WPF control bound to an EventInfoViewModel; the second constructor chains to
 * the first, which loads the XAML and sets the condensed font.
 */
using System.Windows.Controls;
using FenraTor.Scoreboard.Services;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.Views.Scoreboard.Compact {
    public partial class EventInfoView : UserControl {
        public EventInfoView() {
            InitializeComponent();
            FontFamily = ScoreboardAppContext.UbuntuCondensedUri;
        }

        public EventInfoView(EventInfoViewModel viewModel) : this() {
            DataContext = viewModel;
        }
    }
}
