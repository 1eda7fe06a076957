/*
 * Holds one competition as read from the results API, with its schedule slot, distance code,
 * officials, flags and weather conditions. Distance drives the derived members: CompetitionType
 * reads its first two letters, GetDistanceTitle turns that type into a display label, and
 * FenraTorDistanceId rewrites a few lap-count codes. ApiCompetitionComparer treats competitions
 * with the same ScheduleNumber as the same item.
 */
using System;
using System.Collections.Generic;

namespace FenraTor.API.Model
{
    public class ApiCompetition
    {
        public int ScheduleNumber { get; set; }
        public string Title { get; set; }
        public string SubTitle { get; set; }
        public DateTime Start { get; set; }
        public string Distance { get; set; }
        public int Event { get; set; }
        public string Category { get; set; }
        public string Division { get; set; }
        public int? Number { get; set; }
        public int? Referee { get; set; }
        public int? Starter { get; set; }
        public bool IsLive { get; set; }
        public bool IsOfficial { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        /// <summary>
        /// Starts as an empty list, so a newly built competition never holds a null list.
        /// </summary>
        public List<ApiCondition> Conditions { get; set; } = new List<ApiCondition>();

        /// <summary>
        /// SubTitle and Division default to empty strings; the other strings stay null until set.
        /// </summary>
        public ApiCompetition()
        {
            SubTitle = "";
            Division = "";
        }

        public ApiCompetitionType CompetitionType()
        {
            // The prefix check ignores case, and Distance must hold at least two characters or
            // Substring throws. Any prefix other than the four listed codes counts as Individual;
            // for example, "MS_16_LAPS" gives MassStart.
            return Distance.ToUpper().Substring(0, 2) switch
            {
                "MS" => ApiCompetitionType.MassStart,
                "TP" => ApiCompetitionType.TeamPursuit,
                "TS" => ApiCompetitionType.TeamSprint,
                "TR" => ApiCompetitionType.TeamRelay,
                _ => ApiCompetitionType.Individual
            };
        }

        public string GetDistanceTitle()
        {
            // For Individual, the first three characters are dropped and "m" is appended, so a
            // Distance of "AB_500" becomes "500m". The other types ignore the numbers in Distance.
            return CompetitionType() switch
            {
                ApiCompetitionType.Individual => Distance.Substring(3) + "m",
                ApiCompetitionType.TeamSprint => "Team Sprint",
                ApiCompetitionType.TeamPursuit => "Team Pursuit",
                ApiCompetitionType.TeamRelay => "Relay",
                ApiCompetitionType.MassStart => "Mass Start",
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        public string FenraTorDistanceId
        {
            get
            {
                // Removes the underscore between the lap count and LAPS for the six listed codes,
                // so "TP_8_LAPS" becomes "TP_8LAPS". Any other value, null included, comes back
                // unchanged.
                return Distance switch
                {
                    "TS_3_LAPS" => "TS_3LAPS",
                    "TP_8_LAPS" => "TP_8LAPS",
                    "TP_6_LAPS" => "TP_6LAPS",
                    "MS_16_LAPS" => "MS_16LAPS",
                    "MS_10_LAPS" => "MS_10LAPS",
                    "TR_7_LAPS" => "TR_7LAPS",
                    _ => Distance
                };
            }
        }

        public override string ToString()
        {
            return $"{ScheduleNumber}: {Title}";
        }
    }

    public class ApiCompetitionComparer : IEqualityComparer<ApiCompetition>
    {
        public bool Equals(ApiCompetition? x, ApiCompetition? y)
        {
            // Equality rests on ScheduleNumber alone, matching GetHashCode below, so Distinct or a
            // HashSet keeps one competition per schedule number.
            return x!.ScheduleNumber == y!.ScheduleNumber;
        }

        public int GetHashCode(ApiCompetition obj)
        {
            return obj.ScheduleNumber.GetHashCode();
        }
    }
}
