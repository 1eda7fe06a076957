using System;
using FenraTor.DAL.Entities;

namespace FenraTor.RaceController.PulseRouters
{
    /// <summary>
    /// A timing pulse as routed to the race controllers: the in-memory twin of the DAL's Pulse.
    /// PulseId stays 0 until the pulse is stored; MarkPersisted then sets it and raises Persisted.
    /// Compared by reference.
    /// </summary>
    public class RawPulse
    {
        public int PulseId { get; private set; }
        public int ClockId { get; set; }
        public int CompetitionId { get; set; }
        public int? CompetitorId { get; set; }
        public int? RaceNumber { get; set; }
        public PulseTypes Type { get; set; }
        public decimal RawTime { get; set; }
        public string RawData { get; set; }
        public string Loop { get; set; }
        public object Container { get; set; }
        public long? AdmissionGeneration { get; set; }
        public DateTime Created { get; set; } = DateTime.Now;

        public event EventHandler Persisted;

        public void MarkPersisted(int pulseId)
        {
            PulseId = pulseId;
            Persisted?.Invoke(this, EventArgs.Empty);
        }
    }
}
