/*
 * Models one pipe-separated SCG running-time line starting with 'R', which describes a
 * competitor's current state. ToDataString writes sixteen fields and CreateMessage reads them back
 * by position using invariant culture. Most fields round-trip exactly, but the competitor list and
 * the status are parsed leniently, as noted at those steps.
 */
using System;
using System.Globalization;
using System.Linq;
using FenraTor.Port.Abstract;

namespace FenraTor.Port.Concrete.Protocols.Scg
{
    public class RunningTimeMessage : IMessage
    {
        public int CompetitionId { get; set; }
        public int CompetitionNumber { get; set; }
        public int ClockId { get; set; }
        public int[]? ActiveCompetitors { get; set; }

        public int StartNumber { get; set; }
        public int Cnr { get; set; }
        public decimal Time { get; set; }
        public decimal Speed { get; set; }
        public ScgRunningTimeStatus Status { get; set; }
        public decimal LastPassage { get; set; }
        public decimal NextPassage { get; set; }
        public string? LastLoop { get; set; }
        public decimal Distance { get; set; }
        /// <summary>
        /// The whole part of Distance, so a Distance of 3.75 gives lap 3.
        /// </summary>
        public decimal CurrentLap => Math.Floor(Distance);

        /// <summary>
        /// Number of the intermediate time (speed skating) / number of next intermediate dot (track)
        /// </summary>
        public decimal Intermediate { get; set; }
        public int Armband { get; set; }

        /// <summary>
        /// Time always gets three decimals, while the 0.0## fields get one to three, so 12 prints
        /// as 12.0 and 12.3456 as 12.346. Status is written as its number, and ActiveCompetitors as
        /// a comma list that is empty when null.
        /// </summary>
        public string ToDataString()
            => string.Format(
                CultureInfo.InvariantCulture,
                "R|"
                + "{0}|"                    // CompetitionId
                + "{1}|"                    // CompetitionNumber
                + "{2}|"                    // ClockId        
                + "{3}|"                    // ActiveCompetitors
                + "{4}|"                    // StartNumber
                + "{5}|"                    // Cnr
                + "{6:0.000}|"              // Time
                + "{7:0.0##}|"              // Speed
                + "{8}|"                    // Status
                + "{9:0.0##}|"              // LastPassage
                + "{10:0.0##}|"             // NextPassage
                + "{11}|"                   // LastLoop
                + "{12:0.0##}|"             // Distance
                + "{13:0.0##}|"             // Intermediate
                + "{14}",                   // Armband
                CompetitionId,           
                CompetitionNumber,
                ClockId,
                string.Join(",", ActiveCompetitors ?? Array.Empty<int>()),
                StartNumber,
                Cnr,
                Time,
                Speed,
                (int)Status,
                LastPassage,
                NextPassage,
                LastLoop,
                Distance,
                Intermediate,
                Armband);

        public static RunningTimeMessage? CreateMessage(string data)
        {
            var parts = data.Split('|');
            // Sixteen fields means the leading R plus fifteen values; any other count returns
            // null.
            if (parts.Length != 16)
            {
                return null;
            }
            
            var rm = new RunningTimeMessage();
            // Index 0 holds the type letter and is skipped. Apart from the competitor list, a
            // field that fails to convert throws out of this method.
            for(var i = 0; i < parts.Length; i++)
            {
                switch (i)
                {
                    case 1:
                        rm.CompetitionId = Convert.ToInt32(parts[i], CultureInfo.InvariantCulture);
                        break;
                    case 2:
                        rm.CompetitionNumber = Convert.ToInt32(parts[i], CultureInfo.InvariantCulture);
                        break;
                    case 3:
                        rm.ClockId = Convert.ToInt32(parts[i], CultureInfo.InvariantCulture);
                        break;
                    // An empty competitor field splits into one empty string, which fails to
                    // convert. The exception is swallowed and ActiveCompetitors stays null, so a
                    // written empty list comes back as null.
                    case 4:
                        try
                        {
                            rm.ActiveCompetitors = parts[i].Split(',').Select(x => Convert.ToInt32(x)).ToArray();
                        }
                        catch (Exception)
                        {
                        }
                        break;
                    case 5:
                        rm.StartNumber = Convert.ToInt32(parts[i], CultureInfo.InvariantCulture); ;
                        break;
                    case 6:
                        rm.Cnr = Convert.ToInt32(parts[i], CultureInfo.InvariantCulture);;
                        break;
                    case 7:
                        rm.Time = Convert.ToDecimal(parts[i], CultureInfo.InvariantCulture); ;
                        break;
                    case 8:
                        rm.Speed = Convert.ToDecimal(parts[i], CultureInfo.InvariantCulture); ;
                        break;
                    case 9:
                        // Enum.TryParse accepts the written number or a member name. If the text
                        // is neither, status gets the default value 0.
                        Enum.TryParse(parts[i], out ScgRunningTimeStatus status);
                        rm.Status = status;
                        break;
                    case 10:
                        rm.LastPassage = Convert.ToDecimal(parts[i], CultureInfo.InvariantCulture); ;
                        break;
                    case 11:
                        rm.NextPassage = Convert.ToDecimal(parts[i], CultureInfo.InvariantCulture); ;
                        break;
                    case 12:
                        // LastLoop stays text, so an empty field gives an empty string.
                        rm.LastLoop = parts[i];
                        break;
                    case 13:
                        rm.Distance = Convert.ToDecimal(parts[i], CultureInfo.InvariantCulture); ;
                        break;
                    case 14:
                        rm.Intermediate = Convert.ToDecimal(parts[i], CultureInfo.InvariantCulture); ;
                        break;
                    case 15:
                        rm.Armband = Convert.ToInt32(parts[i], CultureInfo.InvariantCulture); ;
                        break;
                }
            }
            return rm;
        }
    }
}
