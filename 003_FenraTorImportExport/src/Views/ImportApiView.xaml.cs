/*
 * Pages more events into the event combo box as the user nears the bottom of its dropdown. On open
 * it waits for layout, finds the ScrollViewer inside the popup, subscribes to its ScrollChanged
 * and loads pages while the list sits near the bottom; closing unsubscribes. The
 * _loadingOlderEvents flag keeps one load loop running at a time. A separate handler scrolls a
 * viewer back to the top whenever its content height changes.
 */
namespace FenraTor.ImportExport.Views
{
    using System;
    using ViewModels;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using System.Windows.Threading;

    public partial class ImportApiView : UserControl
    {
        /// <summary>
        /// The viewer currently subscribed to; null while the dropdown is closed or when none was
        /// found.
        /// </summary>
        private ScrollViewer? _eventScrollViewer;
        /// <summary>
        /// Set while a load loop runs so scroll events raised by newly added items do not start a
        /// second loop.
        /// </summary>
        private bool _loadingOlderEvents;

        public ImportApiView()
        {
            this.InitializeComponent();
        }

        public ImportApiView(ImportApiViewModel viewModel)
            : this()
        {
            this.DataContext = viewModel;
        }

        public ImportApiViewModel? ViewModel => this.DataContext as ImportApiViewModel;

        private async void Events_DropDownOpened(object? sender, EventArgs e)
        {
            // Yields until Loaded priority so the popup's content exists; the dropdown may close
            // meanwhile, hence the check below.
            await this.Dispatcher.InvokeAsync(delegate { }, DispatcherPriority.Loaded);

            if (!SelectEventComboBox.IsDropDownOpen)
            {
                return;
            }

            // Unsubscribes any earlier viewer so reopening never leaves two subscriptions.
            DetachEventScrollViewer();

            // PART_Popup is the named popup part of the ComboBox template.
            if (SelectEventComboBox.Template.FindName("PART_Popup", SelectEventComboBox) is Popup popup)
            {
                _eventScrollViewer = FindScrollViewer(popup.Child);
            }

            if (_eventScrollViewer is null)
            {
                return;
            }

            _eventScrollViewer.ScrollChanged += Events_ScrollChanged;
            await LoadEventsNearBottomAsync();
        }

        private void Events_DropDownClosed(object? sender, EventArgs e)
        {
            DetachEventScrollViewer();
        }

        private void DetachEventScrollViewer()
        {
            if (_eventScrollViewer is not null)
            {
                _eventScrollViewer.ScrollChanged -= Events_ScrollChanged;
            }

            _eventScrollViewer = null;
        }

        /// <summary>
        /// Depth-first search that returns the parent itself if it is a ScrollViewer, otherwise the
        /// first one found in child order.
        /// </summary>
        private static ScrollViewer? FindScrollViewer(DependencyObject? parent)
        {
            if (parent is null)
            {
                return null;
            }

            if (parent is ScrollViewer scrollViewer)
            {
                return scrollViewer;
            }

            var childCount = VisualTreeHelper.GetChildrenCount(parent);

            for (var i = 0; i < childCount; i++)
            {
                var result = FindScrollViewer(VisualTreeHelper.GetChild(parent, i));

                if (result is not null)
                {
                    return result;
                }
            }

            return null;
        }

        private async void Events_ScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            // Only downward scrolling or growth of content or viewport can bring the list near the
            // bottom; negative changes are ignored.
            if (e.VerticalChange > 0 ||
                e.ExtentHeightChange > 0 ||
                e.ViewportHeightChange > 0)
            {
                await LoadEventsNearBottomAsync();
            }
        }

        private async Task LoadEventsNearBottomAsync()
        {
            if (_loadingOlderEvents)
            {
                return;
            }

            _loadingOlderEvents = true;

            try
            {
                var scrollViewer = _eventScrollViewer;

                // Re-checked each pass because the awaits let the dropdown close or the viewer
                // change. Loading continues within 2 units of the bottom: ScrollableHeight 300
                // with offset 298 leaves 2 and loads; offset 297 leaves 3 and stops.
                while (SelectEventComboBox.IsDropDownOpen &&
                       scrollViewer is not null &&
                       scrollViewer == _eventScrollViewer &&
                       ViewModel is not null &&
                       scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset <= 2 &&
                       ViewModel.LoadMoreEventsCommand.CanExecute())
                {
                    // False means no further events were added, which ends the loop.
                    var loadedMoreEvents = await ViewModel.LoadMoreEventsAsync();
                    if (!loadedMoreEvents)
                    {
                        break;
                    }

                    // Waits for layout so ScrollableHeight includes the new items before the next
                    // check.
                    await this.Dispatcher.InvokeAsync(delegate { }, DispatcherPriority.Loaded);
                }
            }
            finally
            {
                // Cleared in finally so an exception does not block later loads.
                _loadingOlderEvents = false;
            }
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Math.Abs makes growth and shrinkage alike reset the viewer to the top.
            if (e.OriginalSource is ScrollViewer sv && System.Math.Abs(e.ExtentHeightChange) > 0)
                sv.ScrollToTop();
        }
    }
}
