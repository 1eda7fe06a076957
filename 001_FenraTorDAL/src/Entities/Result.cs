namespace FenraTor.DAL.Entities
{
    using Abstract;
    using System.Collections.Generic;
    using System.Data.Entity.ModelConfiguration;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Represents the result of a competitor in a competition
    /// </summary>
    public abstract class Result : BaseResultEntity
    {
        #region Properties

        public int ResultId { get; set; }

        /// <summary>
        /// The competitor this result belongs to
        /// </summary>
        public int CompetitorId { get; set; }

        /// <summary>
        /// Deleting a competition cascades to its results, while deleting a competitor does not.
        /// </summary>
        public int CompetitionId { get; set; }

        /// <summary>
        /// The StartNumber (a.k.a. "bib number") for this (CompetitionFk - CompetitorFk) combination
        /// </summary>
        public int StartNumber { get; set; }

        /// <summary>
        /// Nullable foreign key of the clock result used as the finishing time; it stays null while
        /// no clock result has been chosen.
        /// </summary>
        public int? ClockResultId { get; set; }

        public virtual Competition Competition { get; set; }

        public virtual Competitor Competitor { get; set; }

        /// <summary>
        /// If this result was the chosen one to represent the finishing time,
        /// it will appear here. Otherwise this field is null.
        /// </summary>
        public virtual ClockResult UsedClockResult { get; set; }

        public virtual ICollection<Lap> Laps { get; set; } = new List<Lap>();

        public virtual ICollection<Point> Points { get; set; } = new List<Point>();

        public virtual ICollection<ClockResult> ClockResults { get; set; } = new List<ClockResult>();

        public virtual ICollection<Footnote> Footnotes { get; set; } = new List<Footnote>();

        /// <summary>
        /// Indiciates wether the time of this result was entered manually.
        /// </summary>
        public bool IsManualTime { get; set; }

        /// <summary>
        /// Required in the database, so a missing value is stored as false rather than null.
        /// </summary>
        public bool Fall { get; set; }

        #endregion Properties

        #region Methods

        protected Result()
            : base()
        {
        }

        internal class Configuration : EntityTypeConfiguration<Result>
        {
            public Configuration()
            {
                Property(r => r.Time).HasPrecision(12, 3);
                Property(r => r.TimeBehind).HasPrecision(12, 3);
                // These display values are computed and have no columns.
                Ignore(r => r.StatusDisplayValue);
                Ignore(r => r.StatusShortCode);
                Property(r => r.Fall).IsRequired();
                Property(r => r.IsManualTime).IsRequired();

                // Cascade is off here, so a competitor with results cannot be deleted until its
                // results are removed.
                HasRequired(r => r.Competitor).WithMany(c => c.Results).HasForeignKey(r => r.CompetitorId).WillCascadeOnDelete(false);
                // Removing a competition also removes all of its results.
                HasRequired(r => r.Competition).WithMany(c => c.Results).HasForeignKey(r => r.CompetitionId).WillCascadeOnDelete(true);
                // The chosen clock result is one of many per result but has no inverse navigation.
                HasOptional(r => r.UsedClockResult).WithMany().HasForeignKey(r => r.ClockResultId);
            }
        }

        #endregion Methods
    }
}
