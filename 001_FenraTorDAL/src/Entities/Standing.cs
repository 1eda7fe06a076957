namespace FenraTor.DAL.Entities
{
    using Abstract;
    using System.Data.Entity.ModelConfiguration;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System;

    /// <summary>
    /// Represents a ranking within a multiday events like World Cups or Cups
    /// </summary>
    public class Standing : TimeStampedEntity, IComparable<Standing>
    {
        /// <summary>
        /// Points starts empty so callers can add to it without a null check.
        /// </summary>
        public Standing()
        {
            Points = new List<Point>();
        }

        public int StandingId { get; set; }

        /// <summary>
        /// The last known position of this competitor in a championship
        /// </summary>
        public int? Rank { get; set; }

        public decimal? TotalPoints { get; set; }

        public decimal PointsBehind { get; set; }

        /// <summary>
        /// Last stage for which fetching was done successfully (only used for non-championships, where we do "online" updates)
        /// </summary>
        public int LastStage { get; set; }

        public ResultStatus? Status { get; set; }

        public int ChampionshipId { get; set; }

        /// <summary>
        /// Pointer to the competitor to which this stats are associated
        /// </summary>
        public int CompetitorId { get; set; }

        public virtual IndividualCompetitor Competitor { get; set; }

        public virtual Championship Championship { get; set; }

        public virtual ICollection<Point> Points { get; set; }

        /// <summary>
        /// Returns a 3-letter short code representing the status of this result.
        /// </summary>
        public string StatusShortCode
        {
            get
            {
                // A standing without a status gives an empty code, not null.
                if (!Status.HasValue)
                    return string.Empty;

                // The dictionary lookup throws if a status has no short code entry.
                return BaseResultEntity.StatusShortCodes[Status.Value];
            }
        }

        /// <summary>
        /// Sorting algo
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int CompareTo(Standing other)
        {
            // A null other sorts after this instance.
            if (other == null)
            {
                return -1;
            }

            // Latest stage for which times are known has highest priority
            if (LastStage > other.LastStage)
                return -1;

            if (LastStage < other.LastStage)
                return 1;

            // Wrong status is always inserted at the end
            if (Status != null && other.Status == null)
                return -1;

            if (Status == null && other.Status != null)
                return 1;

            // Among set statuses, the lower enum value sorts first.
            if (Status != null && other.Status != null)
            {
                if (Status > other.Status)
                    return 1;

                if (Status < other.Status)
                    return -1;
            }

            // Points gained at closed events are compared after status...
            if (TotalPoints > other.TotalPoints)
                return 1;

            if (TotalPoints < other.TotalPoints)
                return -1;

            // Tied
            return 0;
        }

        /// <summary>
        /// These operators rely on CompareTo returning exactly 1 or -1, which holds for every
        /// branch above. A null left operand throws.
        /// </summary>
        public static bool operator >(Standing operand1, Standing operand2)
        {
            return operand1.CompareTo(operand2) == 1;
        }

        public static bool operator <(Standing operand1, Standing operand2)
        {
            return operand1.CompareTo(operand2) == -1;
        }

        public static bool operator >=(Standing operand1, Standing operand2)
        {
            return operand1.CompareTo(operand2) >= 0;
        }

        public static bool operator <=(Standing operand1, Standing operand2)
        {
            return operand1.CompareTo(operand2) <= 0;
        }

        internal class Configuration : EntityTypeConfiguration<Standing>
        {
            public Configuration()
            {
                Property(r => r.TotalPoints).HasPrecision(8, 3);
                Property(r => r.PointsBehind).HasPrecision(8, 3);

                // Deleting a competitor is blocked while standings reference it; deleting a
                // championship removes its standings.
                HasRequired(r => r.Competitor).WithMany().HasForeignKey(r => r.CompetitorId).WillCascadeOnDelete(false);
                HasRequired(r => r.Championship).WithMany(l => l.Standings).HasForeignKey(r => r.ChampionshipId)
                    .WillCascadeOnDelete(true);
            }
        }
    }
}
