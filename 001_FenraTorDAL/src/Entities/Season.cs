using FenraTor.DAL.Abstract;

namespace FenraTor.DAL.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity.ModelConfiguration;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Represents a skating season
    /// </summary>
    public class Season : TimeStampedEntity
    {
        /// <summary>
        /// Create a new season instance.
        /// </summary>
        public Season()
        {
            // Start and End both default to the moment of creation, so a new season spans zero
            // days until they are set.
            Start = DateTime.Now;
            End = DateTime.Now;
        }

        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        public int SeasonId { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the start of the season.
        /// </summary>
        public DateTime Start { get; set; }

        /// <summary>
        /// Gets or sets the end of the season.
        /// </summary>
        public DateTime End { get; set; }

        /// <summary>
        /// Gets or sets the list of events.
        /// </summary>
        public virtual ICollection<Event> Events { get; set; }

        /// <summary>
        /// Gets or sets the list of championships.
        /// </summary>
        public virtual ICollection<Championship> Championships { get; set; }

        /// <summary>
        /// Gets or sets the list of  world cup.
        /// </summary>
        public virtual ICollection<WorldCup> WorldCups { get; set; }

        /// <summary>
        /// Returns the season name as the string representation of the season.
        /// </summary>
        /// <returns>Season name.</returns>
        public override string ToString()
        {
            // May return null when Name is unset, unlike ExtendedName.
            return Name;
        }

        /// <summary>
        /// Never returns null; an unset Name gives an empty string.
        /// </summary>
        public string ExtendedName
        {
            get { return Name ?? ""; }
        }

        internal class Configuration : EntityTypeConfiguration<Season>
        {
            public Configuration()
            {
                // Name is required and capped at 32 characters.
                Property(x => x.Name).IsRequired().HasMaxLength(32);
                // Only the date part is stored, so the time of day from DateTime.Now is lost on
                // save.
                Property(x => x.Start).HasColumnType("date");
                Property(x => x.End).HasColumnType("date");
            }
        }
    }
}
