using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.ViewModels;

namespace FenraTor.RaceController.Views;

public partial class FinishOrderView
{
    /// <summary>
    /// Pixels per row used to lift the adorner by the selected row's position, e.g. index 3 lifts
    /// it by 75.
    /// </summary>
    private const int ResultDistanceForwards = 25;
    private DragAdorner _adorner;
    private AdornerLayer _layer;
    private object _startList;
    private object _startObject;
    private Point _startPoint;

    public FinishOrderView()
    {
        InitializeComponent();
    }

    public FinishOrderView(FinishOrderViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Subtracting 10 which is used as margin.
        var view = (GridView)((ListView)sender).View;
        view.Columns[0].Width = e.NewSize.Width - 10d;
    }

    /// <summary>
    ///     Records the starting point of the drag and drop operation.
    /// </summary>
    private void ListView_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Initial screen coordinates        
        _startPoint = e.GetPosition(null);

        // Keep track of list view item 
        _startObject = FindAncestor<Button>(e.OriginalSource as DependencyObject) == null ? e.OriginalSource : null;
        // The source list is kept so a drop is accepted only on the list the drag began in. A
        // press inside a Button leaves _startObject null, so no drag starts from a button.
        _startList = sender;
    }

    /// <summary>
    ///     Check to see whether drag and drop is needed or not.
    ///     We will check the distance moved by the mouse and if it is greater than a threshold then start the drag and drop
    ///     operation
    /// </summary>
    private void ListView_OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // The drag starts only after the pointer moves past the system drag threshold on either
        // axis, so a plain click still reaches the row.
        if (_startObject != null && e.LeftButton == MouseButtonState.Pressed)
        {
            var mousePos = e.GetPosition(null);
            var diff = _startPoint - mousePos;

            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                BeginDrag((ListView)sender);
            }
        }
    }

    /// <summary>
    ///     Starts the drag and drop operation for the item under the mouse.
    /// </summary>
    /// <param name="listView">The list view the drag starts from.</param>
    private void BeginDrag(ListView listView)
    {
        // Find the data behind the ListView Item
        var listViewItem = FindAncestor<ListViewItem>((DependencyObject)_startObject);
        // Nothing to drag when the press was not on a row, e.g. on empty list space.
        if (listViewItem == null) return; //abort
        var result = (IndividualRace)listView.ItemContainerGenerator.ItemFromContainer(listViewItem);

        // Setup the Adorner for the drag drop operation
        SetupAdorner(listView, listViewItem);

        // These handlers exist only for the duration of DoDragDrop, which blocks until the drop
        // completes or is cancelled. They are detached right after so repeated drags do not stack
        // them.
        listView.DragLeave += ListViewDragLeave;
        listView.DragEnter += ListViewDragEnter;
        GridLanes.PreviewDragOver += ListViewDragOver;

        // Initialize the drag & drop operation
        var dragdropData = new DataObject(nameof(IndividualRace), result);
        DragDrop.DoDragDrop(listViewItem, dragdropData, DragDropEffects.Move);

        GridLanes.PreviewDragOver -= ListViewDragOver;
        listView.DragLeave -= ListViewDragLeave;
        listView.DragEnter -= ListViewDragEnter;

        // Clean up the Adorner.
        if (_adorner != null)
        {
            AdornerLayer.GetAdornerLayer(listView).Remove(_adorner);
            _adorner = null;
        }
    }

    private void ListViewDragEnter(object sender, DragEventArgs e)
    {
        // Shows no drop effect for foreign data, or when the enter event comes from the list
        // itself.
        if (!e.Data.GetDataPresent(nameof(IndividualRace)) || sender == e.Source)
        {
            e.Effects = DragDropEffects.None;
        }
    }

    private void ListViewDragLeave(object sender, DragEventArgs e)
    {
        // Reacts only when the list itself raised the leave. The event is handled once the pointer
        // is outside this view's content bounds.
        if (e.OriginalSource != sender) return;
        var p = e.GetPosition(this);
        var r = VisualTreeHelper.GetContentBounds(this);
        if (!r.Contains(p))
        {
            e.Handled = true;
        }
    }

    private void ListViewDragOver(object sender, DragEventArgs e)
    {
        var listView = _startList as ListView;
        _ = listView?.SelectedItem;
        // A null start list gives a lift of 0 through GetValueOrDefault. When dragging from the
        // outer lane, the inner lane's width is taken off X.
        var resultSpacing = ResultDistanceForwards * listView?.SelectedIndex;
        var verticalOffset = resultSpacing.GetValueOrDefault();
        var horizontalOffset = listView.Equals(OuterlaneListView) ? InnerlaneListView.ActualWidth : 0d;

        // The adorner moves only while over GridLanes. Anywhere else the cursor shows no drop
        // effect.
        if (_adorner != null && sender.Equals(GridLanes))
        {
            var p = e.GetPosition(this);
            _adorner.OffsetLeft = p.X - horizontalOffset;
            _adorner.OffsetTop = p.Y - verticalOffset;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
    }

    private void ListView_OnDrop(object sender, DragEventArgs e)
    {
        // Only drops back into the list the drag started in are accepted, so a result never moves
        // to the other lane.
        if (!e.Data.GetDataPresent(nameof(IndividualRace)) || sender != _startList) return;

        var listView = (ListView)sender;
        var result = e.Data.GetData(nameof(IndividualRace)) as IndividualRace;

        var listViewItem = FindAncestor<ListViewItem>((DependencyObject)e.OriginalSource);

        // A drop on a row passes that row as the target, and a drop on empty list space passes
        // null. The list's Tag string goes along in both cases.
        if (listViewItem != null)
        {
            var insert = (IndividualRace)listView.ItemContainerGenerator.ItemFromContainer(listViewItem);
            // Dropping a row onto itself changes nothing.
            if (insert.Equals(result)) return;
            ((FinishOrderViewModel)DataContext).OrderRace(result, insert, (string)listView.Tag);
        }
        else
        {
            ((FinishOrderViewModel)DataContext).OrderRace(result, null, (string)listView.Tag);
        }
    }

    private void SetupAdorner(ListView listView, ListViewItem lvItem)
    {
        // Here we initialize the adorner.
        var brush = new VisualBrush(lvItem);
        // A half-transparent snapshot of the row, placed on GridLanes' layer so it can follow the
        // pointer across both lanes.
        _adorner = new DragAdorner(lvItem, lvItem.RenderSize, brush) { Opacity = 0.5 };

        _layer = AdornerLayer.GetAdornerLayer(GridLanes);
        _layer.Add(_adorner);
    }

    /// <summary>
    ///     Helper method that uses the VisualTreeHelper to find the first parent of the given type.
    /// </summary>
    /// <typeparam name="T">
    ///     The type of parent to look for, for example a <see cref="ListViewItem" />.
    /// </typeparam>
    /// <param name="current">The element this method will step up the visual tree from.</param>
    /// <returns>The first parent object of type <typeparamref name="T" /> found, or null.</returns>
    private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
    {
        // Checks the element itself first, so a T passed in is returned as is. A null start
        // returns null.
        do
        {
            if (current is T type)
            {
                return type;
            }

            if (current != null) current = VisualTreeHelper.GetParent(current);
        } while (current != null);
        return null;
    }
}
