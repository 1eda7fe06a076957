/*
 * Lifecycle states of Venus output: off, starting, sending or error.
 */
namespace FenraTor.Scoreboard.Services.Venus;

public enum VenusOutputState
{
    Off,
    Starting,
    Sending,
    Error
}
