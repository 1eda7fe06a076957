using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Support;
using System;

namespace FenraTor.RaceController.ViewModels
{
    /// <summary>
    /// ViewModel for the skating rink visualization. Determines which start/finish markers should be displayed
    /// based on the distance type and total distance of the current race.
    /// </summary>
    public class RinkViewModel : ViewModel
    {
        private readonly IRaceController _raceController;

        public RinkViewModel(IRaceController raceController)
        {
            _raceController = raceController;
        }

        /// <summary>
        /// True if the normal finish line should be drawn (normal distances other than 1000m).
        /// </summary>
        public bool ShowFinishNormal => ShowFinish(FinishLocation.FinishNormal);

        /// <summary>
        /// True if the 1000m finish line should be drawn (1000m, team sprint, or team pursuit).
        /// </summary>
        public bool ShowFinish1000 => ShowFinish(FinishLocation.Finish1000);

        /// <summary>
        /// True if the team finish line should be drawn (team sprint and team pursuit).
        /// </summary>
        public bool ShowFinishTeam => ShowFinish(FinishLocation.FinishTeam);

        /// <summary>
        /// True for the warm-up competition (Dist_ID "ID_100"), where the rink shows the extra lane markers.
        /// </summary>
        public bool ShowWarmUpLaneMarkers => Distance?.DistanceId == "ID_100";

        /// <summary>
        /// True if the 500m start line should be drawn (500m or 100m distances).
        /// </summary>
        public bool ShowStart500 => ShowStart(StartLocation.Start500);

        /// <summary>
        /// True if the 1000m start line should be drawn.
        /// </summary>
        public bool ShowStart1000 => ShowStart(StartLocation.Start1000);

        /// <summary>
        /// True if the 1500m start line should be drawn (1500m or 300m distances).
        /// </summary>
        public bool ShowStart1500 => ShowStart(StartLocation.Start1500);

        /// <summary>
        /// True if the 5000m start line should be drawn (3000m or 5000m distances).
        /// </summary>
        public bool ShowStart5000 => ShowStart(StartLocation.Start5000);

        /// <summary>
        /// Current distance of the race, used by the view to determine visibility.
        /// </summary>
        public Distance Distance => _raceController.Distance;

        /// <summary>
        /// The observable collection of active races currently running on the rink.
        /// </summary>
        public ObservableRaceCollection Races => _raceController.Races;

        private bool ShowStart(StartLocation location)
        {
            // No distance means no start marker; the same holds for finish markers.
            if (Distance == null) return false;

            switch (location)
            {
                case StartLocation.Start500:
                    // Both ShowStart and ShowFinish read Distance repeatedly, and each read asks
                    // the race controller again.
                    return Distance.TotalDistance.HasValue &&
                           (Distance.TotalDistance.Value == 500 || Distance.TotalDistance.Value == 100);
                case StartLocation.Start1000:
                    // A distance with no TotalDistance shows no start marker at all.
                    return Distance.TotalDistance.HasValue && Distance.TotalDistance.Value == 1000;
                case StartLocation.Start1500:
                    return Distance.TotalDistance.HasValue &&
                           (Distance.TotalDistance.Value == 1500 || Distance.TotalDistance.Value == 300);
                case StartLocation.Start5000:
                    return Distance.TotalDistance.HasValue &&
                           (Distance.TotalDistance.Value == 3000 || Distance.TotalDistance.Value == 5000);
                default:
                    // Unreachable with the current enum; only a new StartLocation member without a
                    // case would get here.
                    throw new ArgumentOutOfRangeException(nameof(location));
            }
        }

        private bool ShowFinish(FinishLocation location)
        {
            if (Distance == null) return false;

            switch (location)
            {
                case FinishLocation.FinishNormal:
                    // A Normal distance with no TotalDistance shows no normal finish.
                    return Distance.DistanceType == DistanceType.IndividualDistance && Distance.TotalDistance.HasValue &&
                           Distance.TotalDistance.Value != 1000;
                case FinishLocation.Finish1000:
                    // Team formats use the 1000 m finish together with the team finish, whatever
                    // their total distance.
                    return (Distance.TotalDistance.HasValue && Distance.TotalDistance.Value == 1000)
                           || Distance.DistanceType == DistanceType.TeamSprint
                           || Distance.DistanceType == DistanceType.TeamPursuit;
                case FinishLocation.FinishTeam:
                    // Decided by distance type only; TotalDistance is ignored.
                    return Distance.DistanceType == DistanceType.TeamSprint ||
                           Distance.DistanceType == DistanceType.TeamPursuit;

                default:
                    throw new ArgumentOutOfRangeException(nameof(location));
            }
        }

        private enum FinishLocation { FinishNormal, Finish1000, FinishTeam }

        private enum StartLocation { Start500, Start1000, Start1500, Start5000 }
    }
}
