/*
 * Describes a skating track as a timestamped entity with a name, place, optional altitude and
 * external id, linked to a country and to its records, and shows its country code after the name
 * when one is set.
 */
using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities
{
    using System.Collections.Generic;
    using FenraTor.DAL.Abstract;

    public class Track : TimeStampedEntity
    {
        public int TrackId { get; set; }
        public string Name { get; set; }
        public string Place { get; set; }
        public bool IsOutdoor { get; set; }
        public int? Altitude { get; set; }
        public int? ApiId { get; set; }

        public virtual Country Country { get; set; }

        public virtual ICollection<Record> Records { get; set; }

        internal class Configuration : EntityTypeConfiguration<Track>
        {
            public Configuration()
            {
                // Both text columns are required, so saving a track with a null Name or Place
                // fails validation; 128 and 64 characters are the stored limits.
                Property(t => t.Name).HasMaxLength(128).IsRequired();
                Property(t => t.Place).HasMaxLength(64).IsRequired();
            }
        }

        public override string ToString()
        {
            // A track whose Country is not set yet (e.g. a new one) shows its name alone.
            return Country == null ? Name : Name + " (" + Country.Code + ")";
        }
    }
}
