/*
 * Code-behind for a results grid. It shows the sprint points column only when the bound view model
 * asks for it, toggles row details from expanders inside rows, passes wheel scrolling to an
 * enclosing scroll viewer, and pauses through the view model on double click. Each handler reads
 * the visual tree or the DataContext at the moment of the event, and none of them keeps state
 * between calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FenraTor.RaceController.ViewModels;

namespace FenraTor.RaceController.Views;

/// <summary>
/// Интерфейсная логика для MassStartResultListView.xaml
/// </summary>
public partial class MassStartResultListView
{
    #region Constructors

    public MassStartResultListView()
    {
        InitializeComponent();
    }

    #endregion

    #region Event Handlers

    private void MassStartResultListView_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs eventArgs)
    {
        var viewModel = eventArgs.NewValue as MassStartResultListViewModel;
        // A null DataContext, or one of another type, also collapses the column.
        SprintPointsColumn.Visibility = viewModel is { ShowSprintPoints: true } ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Expander_OnExpanded(object sender, RoutedEventArgs e)
    {
        if (sender is not Visual currentUiElement)
        {
            return;
        }

        // Walks up from the expander. Every StackPanel it passes is switched to vertical, and the
        // first DataGridRow it reaches has its details toggled, so a second Expanded event hides
        // them again.
        while (currentUiElement != null)
        {
            if (currentUiElement is StackPanel stackPanel)
            {
                stackPanel.Orientation = Orientation.Vertical;
            }

            if (currentUiElement is DataGridRow dataGridRow)
            {
                dataGridRow.DetailsVisibility = dataGridRow.DetailsVisibility != Visibility.Visible
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                break;
            }

            currentUiElement = VisualTreeHelper.GetParent(currentUiElement) as Visual;
        }
    }

    private void ResultDataGrid_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The search starts at the grid's parent. If there is no ScrollViewer ancestor, the event
        // stays unhandled and the grid scrolls itself.
        DependencyObject parent = VisualTreeHelper.GetParent(sender as DependencyObject);
        while (parent != null && parent is not ScrollViewer)
        {
            parent = VisualTreeHelper.GetParent(parent);
        }

        if (parent is ScrollViewer scroll)
        {
            scroll.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = sender
            });
            // Marking the original event handled keeps the grid from using the wheel, so the outer
            // viewer scrolls instead.
            e.Handled = true;
        }
    }

    private void ResultDataGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double click does nothing unless the DataContext is a MassStartResultListViewModel.
        if (DataContext is MassStartResultListViewModel viewModel)
        {
            viewModel.PauseCommand.Execute();
        }
    }

    #endregion
}
