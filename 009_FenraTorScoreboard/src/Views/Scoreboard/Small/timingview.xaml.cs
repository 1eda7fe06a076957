/*
 * WPF control for a TimingViewModel that, whenever one of its StackPanels changes visibility,
 * shows that panel's "Time" TextBlock and later swaps it for its "LapTime" TextBlock.
 * Viewbox_IsVisibleChanged starts one DispatcherTimer per event, keeps the panel in the timer's
 * Tag and the timer in _timers; LapTimerTick stops that timer, drops it and flips the
 * visibilities. The delay is half the view model's PassingDisplayTime, in whole seconds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FenraTor.Scoreboard.Services;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.Views.Scoreboard.Small {
    public partial class TimingView : UserControl {
        public TimingView() {
            InitializeComponent();
            FontFamily = ScoreboardAppContext.UbuntuCondensedUri;
        }

        /// <summary>
        /// Each entry stays here from its start until its first tick removes it.
        /// </summary>
        private readonly List<DispatcherTimer> _timers = new List<DispatcherTimer>();

        public TimingView(TimingViewModel viewModel) : this() {
            ViewModel = viewModel;
        }

        /// <summary>
        /// Integer division: a PassingDisplayTime of 7 gives 3 seconds; with no view model the
        /// result is 0.
        /// </summary>
        private int LapDisplayTime => ViewModel?.PassingDisplayTime / 2 ?? 0;

        public TimingViewModel ViewModel {
            get => (TimingViewModel)DataContext;
            set => DataContext = value;
        }

        private void ViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs props) {
        }

        private void Viewbox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // The event fires on hiding as well as showing, and both restart the Time-then-LapTime
            // sequence.
            if (sender is StackPanel panel) {
                // The interval is read once, so a later PassingDisplayTime change affects only
                // timers started afterwards.
                var timer = new DispatcherTimer { Interval = new TimeSpan(0, 0, LapDisplayTime) };
                _timers.Add(timer);
                timer.Tick += LapTimerTick;
                timer.Start();
                timer.Tag = panel;
                // Cast<TextBlock> throws if the panel has any child that is not a TextBlock.
                foreach (TextBlock name in panel.Children.Cast<TextBlock>()) {
                    if (name.Name == "Time") {
                        name.Visibility = Visibility.Visible;
                    }
                    else {
                        name.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        private void LapTimerTick(object sender, EventArgs eventArgs) {
            if (sender is DispatcherTimer timer) {
                // Stopping here makes each timer fire once per visibility change.
                timer.Stop();
                _timers.Remove(timer);
                if (timer.Tag is StackPanel panel) {
                    foreach (TextBlock name in panel.Children.Cast<TextBlock>()) {
                        if (name.Name == "LapTime") {
                            name.Visibility = Visibility.Visible;
                        }
                        else {
                            name.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
        }
    }
}
