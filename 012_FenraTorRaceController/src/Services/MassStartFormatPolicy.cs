namespace FenraTor.RaceController.Services
{
    /// <summary>
    /// A plain mass start (not elimination): every loop counts, lapped skaters are detected and
    /// auto-paused, and sprint points are awarded.
    /// </summary>
    public sealed class MassStartFormatPolicy : IMassStartFormatPolicy
    {
        public MassStartFormatPolicy(int totalLaps)
        {
            TotalLaps = totalLaps;
        }

        public int TotalLaps { get; }
        public bool IsElimination => false;
        public bool DetectLappedParticipants => true;
        public bool AutoPauseLapped => true;
        public bool CalculateSprintPoints => true;
        public bool AcceptLoop(string loop, int logicalLap) => logicalLap <= TotalLaps;
        public string InferLoop(int logicalLap) => "F1";
    }
}
