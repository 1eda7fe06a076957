/*
 * Code-behind for the mass-start race layout, plus a static class holding the region name strings
 * used with it.
 */
using System.Windows.Controls;

namespace FenraTor.RaceController;
/// <summary>
/// Interaction logic for MassStartContentView.xaml
/// </summary>
public partial class MassStartContentView : UserControl, Prism.Regions.IRegionMemberLifetime
{
  public MassStartContentView() => InitializeComponent();
  /// <summary>
  /// False tells Prism to remove this view from its region when it is deactivated instead of
  /// keeping it for reuse.
  /// </summary>
  public bool KeepAlive => false;
}
public static class MassStartRaceRegionNames
{
  public static string TitleRegion = "TitleRegion";
  public static string RaceRegion = "MassStartRaceRegion";
  public static string ResultRegion = "MassStartResultRegion";
  public static string RinkRegion = "MassStartRinkRegion";
  public static string PulsesRegion = "MassStartPulsesRegion";
}
