/*
 * Code-behind for the paired race layout: a double dependency property lets callers enlarge the
 * top row, and its change callback raises TopRow's minimum height and sets RinkSizeProxy's bottom
 * margin by that amount.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenraTor.RaceController;
/// <summary>
/// Interaction logic for PairedRaceContentView.xaml
/// </summary>
public partial class PairedRaceContentView : UserControl, Prism.Regions.IRegionMemberLifetime
{
  public PairedRaceContentView() => InitializeComponent();
  // DP to expose more/less RinkSizeProxy
  public double TopRowHeightBonus
  {
    get => (double)GetValue(TopRowHeightBonusProperty);
    set => SetValue(TopRowHeightBonusProperty, value);
  }
  public static readonly DependencyProperty TopRowHeightBonusProperty =
      DependencyProperty.Register("TopRowHeightBonus", typeof(double), typeof(PairedRaceContentView), new PropertyMetadata(default(double), OnTopRowHeightBonusChanged));
  /// <summary>
  /// Runs on each value change, so the default of 0 alone never triggers it; a bonus of 50 gives
  /// TopRow a MinHeight of 300 and RinkSizeProxy a 50-unit bottom margin.
  /// </summary>
  static private void OnTopRowHeightBonusChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
  {
    PairedRaceContentView? view = (PairedRaceContentView)sender;
    view.TopRow.MinHeight = 250 + (double)e.NewValue;
    view.RinkSizeProxy.Margin = new Thickness(0, 0, 0, (double)e.NewValue);
  }
  public bool KeepAlive => false;
}
public static class PairedRaceRegionNames
{
  /// <summary>
  /// The same string as MassStartRaceRegionNames.TitleRegion.
  /// </summary>
  public static string TitleRegion = "TitleRegion";
  public static string RaceRegion = "RaceRegion";
  public static string RaceInfoRegion = "RaceInfoRegion";
  public static string RinkRegion = "RinkRegion";
  public static string ResultsRegion = "ResultRegion";
  public static string PassagesRegion = "PassageRegion";
  public static string PulsesRegion = "PulsesRegion";
}
