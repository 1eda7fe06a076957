using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FenraTor.RaceController.Views
{
    /// <summary>
    /// Interaction logic for ResultsView.xaml
    /// </summary>
    public partial class ResultsView
    {
        public ResultsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passes wheel scrolling to the nearest outer scroll viewer and marks the original
        /// handled, so the inner control does not swallow it. Without an outer scroll viewer the
        /// event is left alone.
        /// </summary>
        private void UIElement_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            DependencyObject dependencyObject = VisualTreeHelper.GetParent(sender as DependencyObject);
            while (dependencyObject != null && dependencyObject is not ScrollViewer)
            {
                dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
            }

            if (dependencyObject is ScrollViewer scrollViewerControl)
            {
                scrollViewerControl.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent,
                    Source = sender
                });
                e.Handled = true;
            }
        }
    }
}
