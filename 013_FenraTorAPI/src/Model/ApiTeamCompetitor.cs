/*
 * A team entry with name, country, gender and numbered members. ApiTeamComparer matches teams by
 * Identifier, and also by Event when both sides carry a non-zero Event.
 */
using System.Collections.Generic;
using FenraTor.API.Model.Abstract;

namespace FenraTor.API.Model
{
    public class ApiTeamCompetitor : ApiCompetitor
    {
        public string Name { get; set; }
        public string Country { get; set; }
        public string Gender { get; set; }
        public List<ApiTeamMember> Members { get; set; } = new List<ApiTeamMember>();
    }

    public class ApiTeamMember
    {
        public int Number { get; set; }
        public string Member { get; set; }
    }

    public class ApiTeamComparer : IEqualityComparer<ApiTeamCompetitor>
    {
        public bool Equals(ApiTeamCompetitor? x, ApiTeamCompetitor? y)
        {
            // An Event of 0 on either side acts as a wildcard, so only Identifier is compared.
            // GetHashCode uses Identifier alone, which keeps it consistent with both branches.
            if (x!.Event == 0 || y!.Event == 0)
            {
                return x.Identifier == y!.Identifier;
            }
            return x.Event == y.Event && x.Identifier == y.Identifier;
        }

        public int GetHashCode(ApiTeamCompetitor obj)
        {
            return obj.Identifier.GetHashCode();
        }
    }
}
