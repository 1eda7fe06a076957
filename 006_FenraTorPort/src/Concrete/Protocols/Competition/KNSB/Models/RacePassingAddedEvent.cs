using Newtonsoft.Json;

namespace FenraTor.Port.Concrete.Protocols.Competition.KNSB.Models
{
    /// <summary>
    /// A passing added to a race of a heat; StartNumber is the competitor's number.
    /// </summary>
    public class RacePassingAddedEvent : MessageType
    {
        public RaceHeat Heat { get; set; }
        public int StartNumber { get; set; }
        public RacePassing Passing { get; set; }
    }

    public class RaceHeat
    {
        public int Round { get; set; }
        public int Number { get; set; }
    }

    /// <summary>
    /// Time is the race time, written as a tick count; PresentationSource.How tells where it came
    /// from (e.g. "Photofinish").
    /// </summary>
    public class RacePassing
    {
        [JsonConverter(typeof(TimeSpanTicksConverter))]
        public TimeSpan Time { get; set; }
        public DateTime? When { get; set; }
        public TimeInfo Flags { get; set; }
        public string InstanceName { get; set; }
        public PresentationSource PresentationSource { get; set; }
    }

    public class PresentationSource
    {
        public string How { get; set; }
    }
}
