/*
 * Holds one lap or passage of a race: number, passage time, optional lap time and loop, speed,
 * points, and flags for lap and final lap, with IsLap defaulting to true.
 */
namespace FenraTor.RaceController.Models
{
    public class RaceLap
    {
        public decimal Number { get; set; }
        public int ClockResultId { get; set; }
        public int? ClockRaceSegmentId { get; set; }
        public decimal PassageTime {get;set;}
        public decimal? LapTime {get;set;}
        public string? Loop {get;set;}
        public decimal Speed {get;set;}
        public bool IsLap { get; set; } = true;
        public bool IsFinalLap { get; set; }
        public int Points { get; set; }
    }
}
