/*
 * Plain value pairing a team member with a lap number and time.
 */
using FenraTor.DAL.Entities;

namespace FenraTor.RaceController.Models
{
    internal struct MemberPassing
    {
        public TeamMember Member;
        public decimal LapNumber;
        public decimal Time;
    }
}
