/*
 * Code-behind for a WPF control that shows a TimingViewModel: construction loads the XAML and sets
 * FontFamily from ScoreboardAppContext.UbuntuCondensedUri, and ViewModel reads and writes
 * DataContext.
 */
using System.Windows.Controls;
using FenraTor.Scoreboard.Services;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.Views.Scoreboard.Normal {
    public partial class TimingView : UserControl {
        public TimingView() {
            InitializeComponent();
            FontFamily = ScoreboardAppContext.UbuntuCondensedUri;
        }

        public TimingView(TimingViewModel viewModel) : this() {
            ViewModel = viewModel;
        }

        public TimingViewModel ViewModel {
            // The cast throws if DataContext holds another type.
            get => (TimingViewModel)DataContext;
            set => DataContext = value;
        }
    }
}
