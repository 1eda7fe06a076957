/*
 * Immutable pair of creation time and pulse id marking where a page of pulse history stops.
 */
using System;

namespace FenraTor.RaceController.Models
{
    public sealed class PulseHistoryCursor
    {
        public PulseHistoryCursor(DateTime created, int pulseId) { Created = created; PulseId = pulseId; }
        public DateTime Created { get; }
        public int PulseId { get; }
    }
}
