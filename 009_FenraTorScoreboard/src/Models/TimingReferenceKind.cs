/*
 * Kinds of timing reference; TimingReferenceSnapshot uses each member's name to build a resource
 * key.
 */
namespace FenraTor.Scoreboard.Models;

public enum TimingReferenceKind
{
    Leader,
    WorldRecord,
    NationalRecord,
    TrackRecord
}
