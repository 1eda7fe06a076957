using System.Collections.Generic;
using System.Linq;
using FenraTor.DAL.Entities;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.PulseRouters;

namespace FenraTor.RaceController.Models
{
    /// <summary>
    /// A team on a paired distance. Pursuit and relay count half laps. A pulse of the team itself is
    /// a team passing; members' pulses are gathered per lap and the lap counts when enough members
    /// passed (pursuit: the third skater, otherwise the first), at that member's time.
    /// </summary>
    public class TeamRace : BaseRace
    {
        private readonly List<MemberPassing> _memberPassings = new();

        public TeamRace(ClockResultViewModel result, int lapPrecision)
            : base(result, lapPrecision)
        {
            Members = result.Members ?? new List<TeamMember>();
            StartLocation = result.StartLocation;
            var last = Laps.Values.Where(x => x.IsLap).Select(x => x.Number).DefaultIfEmpty().Max();
            _lap = last == 0 ? LapStep : System.Math.Min(last + LapStep, Distance.Laps);
        }

        public IList<TeamMember> Members { get; }

        public StartLocations? StartLocation { get; }

        public override decimal LapStep => Distance.DistanceType is DistanceType.TeamPursuit or DistanceType.TeamRelay ? .5m : 1m;

        private int RequiredMemberPassings =>
            Distance.DistanceType == DistanceType.TeamPursuit ? System.Math.Max(1, System.Math.Min(3, Members.Count)) : 1;

        public override RaceLap ProcessIntermediatePulse(RawPulse pulse) => null;

        /// <summary>
        /// A member's passing: counted once per member and lap.
        /// </summary>
        public override RaceLap ProcessPassing(RawPulse pulse, bool ignoreStartTime)
        {
            var member = Members.FirstOrDefault(x => x.CompetitorId == pulse.CompetitorId);
            if (member == null || State != RaceStates.Racing)
                return null;
            var lapNumber = Lap;
            if (_memberPassings.Any(x => x.LapNumber == lapNumber && x.Member.CompetitorId == member.CompetitorId))
                return null;
            var time = pulse.RawTime - (ignoreStartTime ? 0 : StartTime);
            _memberPassings.Add(new MemberPassing { Member = member, LapNumber = lapNumber, Time = time });
            return _memberPassings.Count(x => x.LapNumber == lapNumber) == RequiredMemberPassings
                ? ProcessPassing(pulse, time)
                : null;
        }

        /// <summary>
        /// A passing of the team as a whole (its own transponder or number).
        /// </summary>
        public RaceLap ProcessTeamPassing(RawPulse pulse, bool ignoreStartTime) =>
            ProcessPassing(pulse, pulse.RawTime - (ignoreStartTime ? 0 : StartTime));

        public override void Reset()
        {
            base.Reset();
            _memberPassings.Clear();
            _lap = LapStep;
            RaisePropertyChanged(nameof(Lap));
        }
    }
}
