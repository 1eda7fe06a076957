/*
 * Holds one photo-finish row as read from the database. DecimalTime divides the integer time by
 * 1000, so 37450 gives 37.450, and a null time gives 0.
 */
using System;

namespace FenraTor.Port.Concrete.Protocols.PhotoFinish.Scg
{
    public class ScgPhotoResult
    {
        public int Id { get; set; }
        public int? ScheduleNumber { get; set; }
        public int Cnr { get; set; }
        public int? PhotoTime { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public decimal DecimalTime
        {
            get
            {
                if (PhotoTime == null)
                {
                    return 0;
                }

                return (decimal)PhotoTime / 1000;    
            }
        }
    }
}
