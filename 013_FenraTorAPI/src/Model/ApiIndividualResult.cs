/*
 * An individual skater's result with armband, start number, reskate counter, laps and official
 * flag, identified by Competitor. ArmbandToInt maps the armband colour to a number.
 * ApiIndividualResultComparer treats two results as equal only when both competitor and reskate
 * match.
 */
using System.Collections.Generic;
using FenraTor.API.Model.Abstract;

namespace FenraTor.API.Model
{
    public class ApiIndividualResult : ApiResult
    {
        public string Competitor { get; set; }
        public string Armband { get; set; }
        public int StartNumber { get; set; }
        public int Reskate { get; set; }
        public List<ApiIndividualLap> Laps { get; set; } = new List<ApiIndividualLap>();
        public bool IsOfficial { get; set; }

        public override string Identifier => Competitor;

        public override IApiLap[] GetLaps()
        {
            return Laps.ToArray();
        }

        public int ArmbandToInt
        {
            get
            {
                // The match ignores case. White and any unknown colour both give 0, red gives 1,
                // yellow 2 and blue 3. Armband must not be null.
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
    }

    public class ApiIndividualResultComparer : IEqualityComparer<ApiIndividualResult>
    {
        public bool Equals(ApiIndividualResult? x, ApiIndividualResult? y)
        {
            // A reskate counts as a separate result, so the same competitor with Reskate 0 and
            // with Reskate 1 are unequal. The hash formats the same two fields as "name - 1", so
            // it agrees with Equals.
            return x!.Competitor == y!.Competitor && x.Reskate == y.Reskate; 
        }

        public int GetHashCode(ApiIndividualResult obj)
        {
            return $"{obj.Competitor} - {obj.Reskate}".GetHashCode();
        }
    }
}
