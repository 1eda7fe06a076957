using System.Windows.Controls;
using FenraTor.Scoreboard.Services;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.Views.Scoreboard.Normal {
    public partial class LapBoardView : UserControl {
        public LapBoardView() {
            InitializeComponent();
            FontFamily = ScoreboardAppContext.UbuntuCondensedUri;
        }

        /// <summary>
        /// Goes through the ViewModel property, so DataContext and ViewModel always refer to the
        /// same object.
        /// </summary>
        public LapBoardView(LapBoardViewModel viewModel) : this() {
            ViewModel = viewModel;
        }

        public LapBoardViewModel ViewModel {
            // The cast throws if DataContext holds anything other than a LapBoardViewModel.
            get => (LapBoardViewModel)DataContext;
            set => DataContext = value;
        }
    }
}
