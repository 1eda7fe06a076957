/*
 * Timing reference control with two double dependency properties, DetailFontSize and
 * PassingRankSpacerWidth. They can be set or bound by whatever hosts it, and the control's XAML
 * can bind to them.
 */
using System.Windows;
using System.Windows.Controls;
using FenraTor.Infrastructure.Support;

namespace FenraTor.Scoreboard.Views.Scoreboard;

public partial class TimingReferenceView : UserControl
{
    /// <summary>
    /// Defaults to 38 when no value is set or bound.
    /// </summary>
    public static readonly DependencyProperty DetailFontSizeProperty = DependencyProperty.Register(
        nameof(DetailFontSize),
        typeof(double),
        typeof(TimingReferenceView),
        new FrameworkPropertyMetadata(38.0));

    /// <summary>
    /// Defaults to 80 when no value is set or bound.
    /// </summary>
    public static readonly DependencyProperty PassingRankSpacerWidthProperty = DependencyProperty.Register(
        nameof(PassingRankSpacerWidth),
        typeof(double),
        typeof(TimingReferenceView),
        new FrameworkPropertyMetadata(80.0));

    /// <summary>
    /// CLR wrapper; it goes through GetValue/SetValue so bindings and the metadata default apply.
    /// </summary>
    public double DetailFontSize
    {
        get => (double)GetValue(DetailFontSizeProperty);
        set => SetValue(DetailFontSizeProperty, value);
    }

    public double PassingRankSpacerWidth
    {
        get => (double)GetValue(PassingRankSpacerWidthProperty);
        set => SetValue(PassingRankSpacerWidthProperty, value);
    }

    public TimingReferenceView()
    {
        InitializeComponent();
    }
}
