/*
 * Lists the distance formats, individual or team, without storage codes.
 */
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    public enum DistanceType
    {
        IndividualDistance,
        MassStart,
        TeamPursuit,
        TeamSprint,
        TeamRelay
    }
}
