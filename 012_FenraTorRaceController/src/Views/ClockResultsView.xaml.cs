/*
 * Code-behind for a results grid with expandable rows and nested scrolling controls. When an
 * expander opens, the handler climbs the visual tree to find its row and toggle that row's
 * details. Mouse-wheel events from nested controls are re-raised on the nearest enclosing
 * ScrollViewer, so the outer view scrolls instead of the inner one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FenraTor.RaceController.Views;

/// <summary>
/// Interaction logic for ClockResultsView.xaml
/// </summary>
public partial class ClockResultsView
{
    public ClockResultsView()
    {
        InitializeComponent();
    }

    private void Expander_OnExpanded(object sender, RoutedEventArgs e)
    {
        // Each StackPanel passed on the way up is made vertical, and the walk stops at the first
        // DataGridRow. Details visibility is flipped rather than forced on, so a row whose details
        // are already showing collapses.
        for (var currentControl = sender as Visual; currentControl != null; currentControl = VisualTreeHelper.GetParent(currentControl) as Visual)
        {
            if (currentControl is StackPanel stackPanel) { stackPanel.Orientation = Orientation.Vertical; }
            if (currentControl is DataGridRow row)
            {
                row.DetailsVisibility = row.DetailsVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                break;
            }
        }
    }

    private void NestedControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var parent = VisualTreeHelper.GetParent(sender as DependencyObject);
        // If no ScrollViewer is found up to the root, the event is left unhandled and the nested
        // control handles the wheel itself.
        while (parent != null && parent is not ScrollViewer)
            parent = VisualTreeHelper.GetParent(parent);

        var scrollViewer = parent as ScrollViewer;

        if (scrollViewer != null)
        {
            // The copy carries the original device, timestamp and delta. Marking the original
            // handled keeps the inner control from consuming the scroll.
            scrollViewer.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = sender
            });

            e.Handled = true;
        }
    }
}
