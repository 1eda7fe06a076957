/*
 * Shows the pulse list and loads older history when scrolling calls for it, keeping the row on top
 * in place. It also builds a context menu for assigning start pulses. Scroll events record the
 * last ScrollViewer and count user scroll moves in _scrollVersion, while _historyRequest stops
 * scroll and retry loads from overlapping. The view model is initialized on Loaded. Menu items are
 * added when the menu opens and all removed when it closes, so each opening starts empty.
 */
using System.Resources;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FenraTor.DAL.Entities;
using FenraTor.RaceController.Resources.I18N;
using FenraTor.RaceController.ViewModels;

namespace FenraTor.RaceController.Views;

/// <summary>
/// Интерфейсная логика для PulseView.xaml
/// </summary>
public partial class PulseView
{
    #region Private vars

    readonly ResourceManager resourceManager = new(typeof(Strings));
    private readonly PulseViewModel _viewModel;

    #endregion

    #region Constructors

    public PulseView(PulseViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    #endregion

    #region Event Handlers

    private async void PulseView_Loaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.InitializeAsync();
    }

    private async void PulseGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.OriginalSource is not ScrollViewer scroll)
        {
            return;
        }

        _scrollViewer = scroll;
        // Only a pure offset change, with extent and viewport unchanged, counts as a user scroll.
        // Content growth from a load does not raise the version.
        if (e.VerticalChange != 0 && e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0)
        {
            _scrollVersion++;
        }
        // No new load starts while one is running or after a load error. The retry button is the
        // way past an error.
        if (_historyRequest || _viewModel.HasLoadError)
        {
            return;
        }

        if (FenraTor.RaceController.Support.PulseHistoryScrollDemand.ShouldLoad(
            e.VerticalChange,
            e.ExtentHeightChange,
            e.ViewportHeightChange,
            e.VerticalOffset,
            e.ViewportHeight,
            e.ExtentHeight))
        {
            await LoadOlderPreservingPositionAsync(scroll);
        }
    }

    private async Task LoadOlderPreservingPositionAsync(ScrollViewer scroll)
    {
        _historyRequest = true;
        var anchorOffset = scroll.VerticalOffset;
        // The offset is used as an item index, so an offset of 3.4 anchors on item 3.
        var firstVisibleIndex = (int)System.Math.Floor(anchorOffset);
        var anchor = firstVisibleIndex < PulseGrid.Items.Count ? PulseGrid.Items[firstVisibleIndex] : null;
        var startingVersion = _scrollVersion;
        try
        {
            await _viewModel.LoadOlderAsync();
            // пользователь за время подгрузки начал свою прокрутку — её позиция уже актуальна,
            // анкорное восстановление перезапишет его намерение фоновым сдвигом реструкторинга.
            if (startingVersion != _scrollVersion || anchor is not PulseRowViewModel)
            {
                return;
            }
            // If 20 older rows were inserted before the anchor, it moves from index 3 to 23. The
            // offset then becomes 3.4 + 20 = 23.4, keeping the same row on top.
            var newIndex = PulseGrid.Items.IndexOf(anchor);
            if (newIndex >= 0 && newIndex != firstVisibleIndex)
            {
                scroll.ScrollToVerticalOffset(anchorOffset + (newIndex - firstVisibleIndex));
                // Waiting until ContextIdle lets the layout pass and its ScrollChanged run while
                // _historyRequest is still true, so the jump itself cannot start another load.
                await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            }
        }
        finally
        {
            // Cleared in finally so that a failing load does not block later scroll loads and
            // retries.
            _historyRequest = false;
        }
    }

    private async void RetryHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_historyRequest)
        {
            return;
        }
        // With no recorded ScrollViewer there is no position to keep, so older rows are loaded
        // directly.
        if (_scrollViewer != null)
        {
            await LoadOlderPreservingPositionAsync(_scrollViewer);
        }
        else
        {
            await _viewModel.LoadOlderAsync();
        }
    }

    private void PulseGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (PulseGrid.CurrentItem is not PulseRowViewModel pulse)
        {
            return;
        }

        // Only start pulses get a submenu, with one entry per active start number. Other pulses
        // get a single header item.
        if (pulse.Type == PulseTypes.Start)
        {
            var skatersMenuItem = new MenuItem { Header = resourceManager.GetString("PulseGridContextMenu_AssignStartPulse") };
            foreach (var startNumber in _viewModel.GetActiveStartNumbers())
            {
                var itemHeaderPattern = resourceManager.GetString("PulseGridContextMenu_ToPair") ?? "Pair {0}";
                var itemHeader = string.Format(itemHeaderPattern, startNumber);
                if (_viewModel.IsMassStart)
                {
                    // A mass start replaces the localized pair label with a fixed race label.
                    itemHeader = $"Race {startNumber}";
                }

                // The Tag carries the pulse and start number to the click handler, which casts
                // Content back to int.
                var menuItem = new MenuItem { Header = itemHeader, Tag = new PulseActionContainer { Pulse = pulse, Content = startNumber } };
                menuItem.Click += AssignStartPulseItemOnClick;
                skatersMenuItem.Items.Add(menuItem);
            }

            PulseGrid.ContextMenu.Items.Add(skatersMenuItem);
        }
        else
        {
            var separator = PulseGrid.ContextMenu.Items;
            separator.Add(new MenuItem() { Header = resourceManager.GetString("PulseGridContextMenu_AssignPassingPulse") });
        }
    }

    private void AssignStartPulseItemOnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem)
        {
            return;
        }

        var container = (PulseActionContainer)menuItem.Tag;
        _viewModel.AssignCurrentStartPulse(container.Pulse, (int)container.Content);
        e.Handled = true;
    }

    private void PulseGrid_ContextMenuClosing(object sender, ContextMenuEventArgs e)
    {
        // This clearing pairs with the additions in ContextMenuOpening. Without it, items would
        // pile up across openings.
        PulseGrid.ContextMenu.Items.Clear();
    }

    #endregion

    #region Private classes

    /// <summary>
    /// Holds a pulse and the chosen start number for a menu item's Tag.
    /// </summary>
    private class PulseActionContainer
    {
        public PulseRowViewModel Pulse { get; set; }
        public object Content { get; set; }
    }

    private ScrollViewer _scrollViewer;

    private bool _historyRequest;

    /// <summary>
    /// Raised on each user scroll and compared before and after a load to detect scrolling during
    /// it.
    /// </summary>
    private long _scrollVersion;

    #endregion

}
