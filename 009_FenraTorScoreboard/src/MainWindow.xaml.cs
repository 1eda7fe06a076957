/*
 * Hosts the main window and, when the view model's scoreboard controller is a ScoreboardViewModel,
 * opens a separate ScoreboardView window. Scene changes from that view model are mirrored into the
 * ScoreboardPreview element. The window is kept inside the working area of its monitor on startup
 * and after DPI changes. Closing it shuts down the whole application.
 */
using FenraTor.Scoreboard.Views.Scoreboard;
using FenraTor.Scoreboard.ViewModels;
using FenraTor.Scoreboard.ViewModels.Scoreboard;
using FenraTor.Options;
using System;
using System.Linq;
using System.Windows;

namespace FenraTor.Scoreboard
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ScoreboardView _scoreboardView;
        public MainWindow()
        {
            InitializeComponent();
            // FitWorkingArea needs the window handle, which exists once SourceInitialized fires.
            SourceInitialized += (_, _) => FitWorkingArea();
            // Queued on the dispatcher so it runs after the DpiChanged handler has returned.
            DpiChanged += (_, _) => Dispatcher.BeginInvoke(new Action(FitWorkingArea));
        }
        public MainWindow(MainViewModel viewModel)
            :this()
        {
            DataContext = viewModel;
            if (viewModel.ScoreboardController is ScoreboardViewModel svm)
            {
                _scoreboardView = new ScoreboardView(svm);
                _scoreboardView.Show();
                svm.ChangeScene += VmOnChangeScene;
            }
        }

        private void FitWorkingArea()
        {
            var screen = System.Windows.Forms.Screen.FromHandle(
                new System.Windows.Interop.WindowInteropHelper(this).Handle);
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            var wa = screen.WorkingArea;
            // WorkingArea is in device pixels, and dividing by the DPI scale gives WPF units: 1920
            // px at scale 1.5 becomes 1280.
            double left = wa.Left / dpi.DpiScaleX;
            double top = wa.Top / dpi.DpiScaleY;
            double w = wa.Width / dpi.DpiScaleX;
            double h = wa.Height / dpi.DpiScaleY;
            // Shrinking first keeps the clamp range valid, because left + w - Width can then never
            // fall below left, and Math.Clamp throws when min exceeds max.
            Width = Math.Min(Width, w);
            Height = Math.Min(Height, h);
            // Left and Top are NaN when no position has been set, so clamping is skipped for them.
            if (!double.IsNaN(Left))
                Left = Math.Clamp(Left, left, left + w - Width);
            if (!double.IsNaN(Top))
                Top = Math.Clamp(Top, top, top + h - Height);
        }

        public MainViewModel ViewModel => (MainViewModel)DataContext;
        private void VmOnChangeScene(object sender, ChangeSceneEventArgs e)
        {
            // Falls back to ScoreboardLayout.Normal when the controller is not a
            // ScoreboardViewModel.
            if (ViewModel.ScoreboardController is ScoreboardViewModel sbvm)
                ScoreboardView.SetActiveScene(ScoreboardPreview, sbvm.Layout, e.SceneName, e.ViewModel);
            else
                ScoreboardView.SetActiveScene(ScoreboardPreview, ScoreboardLayout.Normal, e.SceneName, e.ViewModel);
        }
        private void ScoreBoardMain_Closed(object sender, EventArgs e)
        {
            // Ends the application, including the separately shown ScoreboardView window.
            Application.Current.Shutdown();
        }
    }
}
