/*
 * Lap types for each race format: individual laps are numbered with integers and team laps with
 * decimals, while mass-start laps also carry optional sprint points.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenraTor.API.Model.Abstract;
using FenraTor.API.Support.Converters;

namespace FenraTor.API.Model
{
    public class ApiIndividualLap : ApiLap
    {
        public int Number { get; set; }
    }

    public class ApiTeamLap : ApiLap
    {
        public decimal Number { get; set; }
    }

    public class ApiMassStartLap : ApiIndividualLap
    {
        public int? SprintPoints { get; set; }
    }
}
