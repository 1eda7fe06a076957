using FenraTor.DAL.Entities;

namespace FenraTor.RaceController.Services
{
    /// <summary>
    /// Which race screen a distance gets: mass starts (elimination included) the mass-start layout,
    /// every paired distance (individual and team) the pair-race layout.
    /// </summary>
    public static class RaceLayoutSelector
    {
        public static bool UsesMassStartLayout(Distance distance) => distance?.DistanceType == DistanceType.MassStart;

        public static bool IsElimination(Distance distance) => distance?.DistanceId == Distance.MS_ELIM;
    }
}
