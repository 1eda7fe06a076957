/*
 * A team's result with armband, start number, reskate counter, team laps, active member list and
 * official flag, identified by Team. ArmbandToInt uses the same colour mapping as individual
 * results. ApiTeamResultComparer keys each result on team plus reskate.
 */
using System.Collections.Generic;
using FenraTor.API.Model.Abstract;

namespace FenraTor.API.Model
{
    public class ApiTeamResult : ApiResult
    {
        public string Team { get; set; }
        public string Armband { get; set; }
        public int StartNumber { get; set; }
        public int Reskate { get; set; }
        public List<ApiTeamLap> Laps { get; set; } = new List<ApiTeamLap>();
        public List<string> ActiveMembers { get; set; } = new List<string>();
        public bool IsOfficial { get; set; }

        public override string Identifier => Team;

        public int ArmbandToInt
        {
            get
            {
                // The match ignores case. White and unknown colours give 0, red gives 1, yellow 2
                // and blue 3. Armband must not be null.
                return Armband.ToLower() switch
                {
                    "white" => 0,
                    "red" => 1,
                    "yellow" => 2,
                    "blue" => 3,
                    _ => 0
                };
            }
        }

        public override IApiLap[] GetLaps()
        {
            return Laps.ToArray();
        }
    }

    public class ApiTeamResultComparer : IEqualityComparer<ApiTeamResult>
    {
        public bool Equals(ApiTeamResult? x, ApiTeamResult? y)
        {
            // The same team with a different Reskate is a different result. The hash formats both
            // fields as "team - reskate", so equal results hash alike.
            return x!.Team == y!.Team && x.Reskate == y.Reskate;
        }

        public int GetHashCode(ApiTeamResult obj)
        {
            return $"{obj.Team} - {obj.Reskate}".GetHashCode();
        }
    }
}
