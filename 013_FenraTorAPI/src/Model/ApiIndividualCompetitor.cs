/*
 * A competitor entry that refers to a single skater, on top of the shared ApiCompetitor fields.
 */
using FenraTor.API.Model.Abstract;

namespace FenraTor.API.Model
{
    public class ApiIndividualCompetitor : ApiCompetitor
    {
        public ApiSkater Skater { get; set; }
    }
}
