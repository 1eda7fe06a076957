namespace FenraTor.Port.Concrete.Protocols.Transponder
{
    /// <summary>
    /// One timing loop of a transponder system, saved with its device through JToken.FromObject.
    /// Position and the lane corrections are fractions of a lap; the offsets are seconds added to
    /// start pulses and passings. StartChannel is the input whose pulses count as starts.
    /// </summary>
    public class TransponderLoop
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public LoopLocation Location { get; set; }

        public decimal Position { get; set; }

        public decimal InnerLaneCorrection { get; set; }

        public decimal OuterLaneCorrection { get; set; }

        public string StartChannel { get; set; }

        public decimal StartOffset { get; set; }

        public decimal PassingOffset { get; set; }
    }
}
