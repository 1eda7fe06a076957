/*
 * A mass-start result with cap number, total sprint points and laps that carry per-lap sprint
 * points, identified by Competitor. The comparer matches on Competitor alone, so a second result
 * for the same competitor counts as a duplicate.
 */
using System.Collections.Generic;
using FenraTor.API.Model.Abstract;

namespace FenraTor.API.Model
{
    public class ApiMassStartResult : ApiResult
    {
        public string Competitor { get; set; }
        public int? CapNumber { get; set; }
        public int? SprintPoints { get; set; }
        public List<ApiMassStartLap> Laps { get; set; } = new List<ApiMassStartLap>();

        public override string Identifier => Competitor;

        public override IApiLap[] GetLaps()
        {
            return Laps.ToArray();
        }
    }

    public class ApiMassStartResultComparer : IEqualityComparer<ApiMassStartResult>
    {
        public bool Equals(ApiMassStartResult? x, ApiMassStartResult? y)
        {
            // There is no reskate part to this key, unlike the individual comparer.
            return x!.Competitor == y!.Competitor;
        }

        public int GetHashCode(ApiMassStartResult obj)
        {
            return obj.Competitor.GetHashCode();
        }
    }
}
