using System.Windows.Controls;
using FenraTor.Scoreboard.Services;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.Views.Scoreboard.Normal {
    // Merged with LapBoardView.xaml.cs (which holds the constructors and sets the condensed font):
    // this part adds the typed ViewModel.
    public partial class LapBoardView : UserControl {
        public LapBoardViewModel ViewModel {
            // The cast throws if DataContext holds anything other than a LapBoardViewModel.
            get => (LapBoardViewModel)DataContext;
            set => DataContext = value;
        }
    }
}
