/*
 * A Grid that measures its children against a bound ViewportHeight rather than the height offered
 * by its parent, and reports at least that height.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FenraTor.Scoreboard.Views.Controls;

public sealed class ViewportGrid : Grid
{
    /// <summary>
    /// AffectsMeasure makes every change re-run the measure pass; the default is 0.
    /// </summary>
    public static readonly DependencyProperty ViewportHeightProperty = DependencyProperty.Register(
        nameof(ViewportHeight), typeof(double), typeof(ViewportGrid),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double ViewportHeight
    {
        get => (double)GetValue(ViewportHeightProperty);
        set => SetValue(ViewportHeightProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Measure the children against the viewport height instead of the available height,
        // and report at least that height.
        var viewportHeight = double.IsFinite(ViewportHeight) ? Math.Max(0, ViewportHeight) : 0;
        var childSize = base.MeasureOverride(new Size(availableSize.Width, viewportHeight));
        // NaN or infinite heights count as 0 and negatives are clamped to 0. With a viewport of
        // 600, children wanting 400 report 600, and children wanting 900 report 900.
        return new Size(childSize.Width, Math.Max(viewportHeight, childSize.Height));
    }
}
