/*
 * Rules for a mass-start format: the total laps, flags for elimination, lapped detection,
 * auto-pause and sprint points, and accepting or inferring the loop for each logical lap.
 */
namespace FenraTor.RaceController.Services
{
    public interface IMassStartFormatPolicy
    {
        int TotalLaps { get; }

        bool IsElimination { get; }

        bool DetectLappedParticipants { get; }

        bool AutoPauseLapped { get; }

        bool CalculateSprintPoints { get; }

        bool AcceptLoop(string loop, int logicalLap);

        string InferLoop(int logicalLap);
    }
}
