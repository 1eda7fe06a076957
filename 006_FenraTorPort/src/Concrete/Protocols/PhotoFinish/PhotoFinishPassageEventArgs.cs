/*
 * Adds a photo-finish passage's competitor number, and an optional start number, lane and schedule
 * number, to the time and raw text of the pulse arguments.
 */
namespace FenraTor.Port.Concrete.Protocols.PhotoFinish
{
    public class PhotoFinishPassageEventArgs : PulseEventArgs
    {
        public PhotoFinishPassageEventArgs(int cnr, decimal time, string rawData, int? startNumber = null, int? lane = null, int? scheduleNumber = null) : base(time, rawData)
        {
            Lane = lane;
            StartNumber = startNumber;
            Cnr = cnr;
            ScheduleNumber = scheduleNumber;
        }

        public int? Lane { get; set; }
        public int? StartNumber { get; set; }
        public int Cnr { get; set; }
        public int? ScheduleNumber { get; set; }
    }
}
