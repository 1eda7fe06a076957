/*
 * Describes the elimination mass-start format: every lap before the last must be read on loop F2
 * and the final lap on loop F1, while lapped detection, auto-pause and sprint points are turned
 * off.
 */
using System;
using FenraTor.RaceController.Interfaces;

namespace FenraTor.RaceController.Services
{
    public sealed class EliminationMassStartFormatPolicy : IMassStartFormatPolicy
    {
        public EliminationMassStartFormatPolicy(int totalLaps)
        {
            if (totalLaps <= 0) throw new ArgumentOutOfRangeException(nameof(totalLaps));
            TotalLaps = totalLaps;
        }
        public int TotalLaps { get; }
        public bool IsElimination => true;
        public bool DetectLappedParticipants => false;
        public bool AutoPauseLapped => false;
        public bool CalculateSprintPoints => false;
        /// <summary>
        /// Laps beyond TotalLaps are rejected on any loop; for example, with 10 laps, lap 9 needs
        /// F2 and lap 10 needs F1.
        /// </summary>
        public bool AcceptLoop(string loop, int logicalLap) => logicalLap < TotalLaps ? string.Equals(loop, "F2", StringComparison.Ordinal) : logicalLap == TotalLaps && string.Equals(loop, "F1", StringComparison.Ordinal);
        public string InferLoop(int logicalLap) => logicalLap >= TotalLaps ? "F1" : "F2";
    }
}
