/*
 * DLine output states; DLineStateToBrush shows each one as green, orange or red.
 */
namespace FenraTor.Scoreboard.Services.DLine
{
    public enum DLineOutputState
    {
        Disabled,
        Opening,
        Configured,
        CommunicationError
    }
}
