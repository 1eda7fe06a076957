/*
 * Decides whether a scroll should load more pulse history: only a downward scroll with no extent
 * or viewport change, ending within 10 units of the end.
 */
using System.Windows.Controls;
using FenraTor.RaceController.PulseRouters;

namespace FenraTor.RaceController.Support
{
    internal static class PulseHistoryScrollDemand
    {
        public static bool ShouldLoad(double verticalChange, double extentChange, double viewportChange, double offset, double viewport, double extent)
        {
            return verticalChange > 0 && extentChange == 0 && viewportChange == 0 && viewport > 0 && (offset + viewport) >= (extent - 10);
        }
    }
}
