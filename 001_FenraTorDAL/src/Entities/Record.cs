/*
 * Abstract Entity Framework entity for a timed record. Its type is stored as a two-letter code in
 * RecordTypeDbValue and read back through RecordType, which the mapping ignores. RecordLap rows
 * attach to a record through RecordId, and the nested Configuration classes set column names,
 * lengths and decimal precision.
 */
namespace FenraTor.DAL.Entities
{
    using Abstract;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Data.Entity.ModelConfiguration;

    /// <summary>
    /// Represents a world record, national record, track record, season's best, or personal best.
    /// </summary>
    public abstract class Record
    {
        #region Properties

        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        public int RecordId { get; set; }

        /// <summary>
        /// Private setter: only the RecordType setter or EF materialization writes it. It is mapped
        /// as the required, fixed-length, two-character Type column.
        /// </summary>
        public string RecordTypeDbValue { get; private set; }

        /// <summary>
        /// Stored as decimal(12,3), so a value like 37.125 keeps millisecond precision.
        /// </summary>
        public decimal Time { get; set; } // in Seconds

        public string EventName { get; set; }

        public DateTime Date { get; set; }

        public int? TrackId { get; set; }

        /// <summary>
        /// Gets or sets the distance information.
        /// </summary>
        public virtual Distance Distance { get; set; }

        public virtual Track Track { get; set; }

        public RecordTypes RecordType
        {
            get
            {
                // Any code outside these seven throws the InvalidCastException below, and so does
                // null on an instance whose RecordType was never set.
                switch (RecordTypeDbValue)
                {
                    // Personal Best
                    case "PB":
                        return RecordTypes.Personal;
                    case "TR":
                        return RecordTypes.Track;
                    case "NR":
                        return RecordTypes.National;
                    case "ER":
                        return RecordTypes.European;
                    case "WR":
                        return RecordTypes.World;
                    case "OR":
                        return RecordTypes.Olympic;
                    case "SB":
                        return RecordTypes.Season;
                }

                throw new InvalidCastException("Invalid [Record].[Type] value in Database");
            }
            // Reading the value back only works if DbEnum.GetDbValue yields one of the codes
            // matched in the getter.
            set => RecordTypeDbValue = DbEnum.GetDbValue(value);
        }

        /// <summary>
        /// Initialised empty so laps can be added to a new record before it is saved.
        /// </summary>
        public virtual ICollection<RecordLap> Laps { get; set; } = new List<RecordLap>();

        #endregion Properties

        #region Methods

        protected Record()
        {
        }

        internal class Configuration : EntityTypeConfiguration<Record>
        {
            public Configuration()
            {
                Property(r => r.RecordTypeDbValue).IsRequired().HasColumnName("Type").HasMaxLength(2).IsFixedLength();
                // Ignored so that only the code column is persisted; RecordType is derived from
                // it.
                Ignore(r => r.RecordType);
                Property(r => r.Date).HasColumnType("date");
                Property(r => r.EventName).HasMaxLength(128);
                Property(r => r.Time).HasPrecision(12, 3);

                // A null TrackId means the record is not tied to a track.
                HasOptional(x => x.Track).WithMany(x => x.Records).HasForeignKey(x => x.TrackId);
            }
        }

        #endregion Methods
    }

    public class RecordLap
    {
        public int RecordLapId { get; set; }
        public int Number { get; set; }
        public decimal Time { get; set; }

        public decimal PassageTime { get; set; }

        public int RecordId { get; set; }
        public virtual Record Record { get; set; }

        internal class Configuration : EntityTypeConfiguration<RecordLap>
        {
            public Configuration()
            {
                // Lap times keep hundredths up to 9999.99, while PassageTime keeps thousandths
                // like Record.Time.
                Property(l => l.Time).HasPrecision(6, 2);
                Property(l => l.PassageTime).HasPrecision(12, 3);
            }
        }
    }
}
