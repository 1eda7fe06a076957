/*
 * Models one pipe-separated SCG passage line starting with 'P'. ToDataString writes the twelve
 * fields and CreateMessage parses them back by position. Both use invariant culture, so decimals
 * always use a dot.
 */
using System;
using System.Globalization;
using FenraTor.Port.Abstract;

namespace FenraTor.Port.Concrete.Protocols.Scg
{
    public class PassageMessage : IMessage
    {
        public int CompetitionId { get; set; }
        public int CompetitionNumber { get; set; }
        public int ClockId { get; set; }
        public string? Lane { get; set; }
        public int Cnr { get; set; }
        public decimal Lap { get; set; }
        public decimal LapTime { get; set; }
        public decimal Time { get; set; }
        public bool IsFinalLap { get; set; }
        public int Armband { get; set; }
        public int SprintPoints { get; set; }

        /// <summary>
        /// Lap gets one decimal, LapTime and Time get three, and IsFinalLap is written as 1 or 0; a
        /// null Lane leaves its field empty. Example: "P|12|3|1|I|101|2.0|28.345|65.210|0|7|0".
        /// </summary>
        public string ToDataString()
            => string.Format(CultureInfo.InvariantCulture, "P|{0}|{1}|{2}|{3}|{4}|{5:F1}|{6:F3}|{7:F3}|{8}|{9}|{10}",
                CompetitionId, CompetitionNumber, ClockId, Lane, Cnr, Lap, LapTime, Time, IsFinalLap ? '1' : '0', Armband, SprintPoints);

        public static PassageMessage? CreateMessage(string data)
        {
            var parts = data.Split('|');
            // A line without exactly twelve fields (eleven pipes) is rejected with null rather
            // than filled in part.
            if (parts.Length != 12)
            {
                return null;
            }
            
            var pm = new PassageMessage();
            for(var i = 0; i < parts.Length; i++)
            {
                // Index 0 holds the type letter and is not checked here. A numeric field that
                // Convert cannot read throws out of this method.
                switch (i)
                {
                    case 1:
                        pm.CompetitionId = Convert.ToInt32(parts[i], CultureInfo.InvariantCulture);
                        break;
                    case 2:
                        pm.CompetitionNumber = Convert.ToInt32(parts[i], CultureInfo.InvariantCulture);
                        break;
                    case 3:
                        pm.ClockId = Convert.ToInt32(parts[i], CultureInfo.InvariantCulture);
                        break;
                    case 4:
                        // Lane is kept as text, so an empty field gives an empty string, not null.
                        pm.Lane = parts[i];
                        break;
                    case 5:
                        pm.Cnr = Convert.ToInt32(parts[i], CultureInfo.InvariantCulture); ;
                        break;
                    case 6:
                        pm.Lap = Convert.ToDecimal(parts[i], CultureInfo.InvariantCulture); ;
                        break;
                    case 7:
                        pm.LapTime = Convert.ToDecimal(parts[i], CultureInfo.InvariantCulture);;
                        break;
                    case 8:
                        pm.Time = Convert.ToDecimal(parts[i], CultureInfo.InvariantCulture); ;
                        break;
                    case 9:
                        // Any positive number counts as a final lap; 0 or a negative number does
                        // not.
                        pm.IsFinalLap = Convert.ToInt32(parts[i], CultureInfo.InvariantCulture) > 0;;
                        break;
                    case 10:
                        pm.Armband = Convert.ToInt32(parts[i], CultureInfo.InvariantCulture);;
                        break;
                    case 11:
                        pm.SprintPoints = Convert.ToInt32(parts[i], CultureInfo.InvariantCulture); ;
                        break;
                }
            }
            return pm;
        }
    }
}
