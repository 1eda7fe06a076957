/*
 * Persists a competition event with its dates, season, track and child collections, and maps its
 * type between an enum and a text column. TypeDbValue holds the stored text in the column Type;
 * the Type property parses it on every read, writes it through DbEnum.GetDbValue, and is itself
 * left out of the mapping. TypeDisplayValue and ToString give display text from resources and from
 * Name.
 */
using FenraTor.DAL.Abstract;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Infrastructure.Annotations;
using System.Data.Entity.ModelConfiguration;
using System.Resources;
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    public class Event : TimeStampedEntity
    {
        /// <summary>
        /// New events default to the single-distance type and to the current local time for both
        /// dates; only the date part is stored.
        /// </summary>
        public Event()
        {
            TypeDbValue = "single-distance";
            Start = DateTime.Now;
            End = DateTime.Now;
        }

        public int EventId { get; set; }

        public string? Name { get; set; }

        public string? ShortName { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public string? TypeDbValue { get; private set; }

        public int SeasonId { get; set; }
        public int TrackId { get; set; }

        public bool IsNational { get; set; }

        public string? IsuId { get; set; }

        public virtual Season? Season { get; set; }

        public virtual Track? Track { get; set; }

        public virtual ICollection<Competition> Competitions { get; set; } = new List<Competition>();

        public virtual ICollection<Competitor> Competitors { get; set; } = new List<Competitor>();

        public virtual ICollection<Championship> Championships { get; set; } = new List<Championship>();

        public EventTypes Type
        {
            get
            {
                // Only these five strings are recognized; any other stored value, null included,
                // throws InvalidCastException on read, so a value written through the setter reads
                // back only if DbEnum.GetDbValue produced one of them.
                return TypeDbValue switch
                {
                    "all-round" => EventTypes.AllRound,
                    "single-distance" => EventTypes.SingleDistance,
                    "sprint" => EventTypes.Sprint,
                    "world-cup" => EventTypes.WorldCup,
                    "junior-world-cup" => EventTypes.JuniorWorldCup,
                    _ => throw new InvalidCastException("Invalid [Event].[Type] value in database"),
                };
            }
            set
            {
                TypeDbValue = DbEnum.GetDbValue(value);
            }
        }

        private static readonly ResourceManager _resourceManager = new ResourceManager(typeof(Strings));

        public string TypeDisplayValue
        {
            get
            {
                // Type.GetType().Name is the enum's type name, so the resource key takes the form
                // EventTypes_WorldCup.
                return _resourceManager.GetString($"{Type.GetType().Name}_{Type}")!;
            }
        }

        public override string ToString()
        {
            // Returns Name as stored, which is null until it is set; ExtendedName returns an empty
            // string in that case instead.
            return Name!; 
        }

        public string ExtendedName
        {
            get
            {
                return Name ?? "";
            }
        }

        /// <summary>
        /// Groups of event types: the three regular formats here and the two world cup formats
        /// below.
        /// </summary>
        public static EventTypes[] NormalTypes = new EventTypes[]
        {
            EventTypes.SingleDistance,
            EventTypes.Sprint,
            EventTypes.AllRound
        };

        public static EventTypes[] WorldCupTypes = new EventTypes[]
        {
            EventTypes.WorldCup,
            EventTypes.JuniorWorldCup
        };

        internal class Configuration : EntityTypeConfiguration<Event>
        {
            public Configuration()
            {
                Property(e => e.Name).IsRequired().HasMaxLength(256);
                Property(e => e.IsuId).HasMaxLength(16);
                // Stored in date columns, so the time of day set by the constructor's DateTime.Now
                // is dropped.
                Property(e => e.Start).HasColumnType("date");
                Property(e => e.End).HasColumnType("date");
                // The type text is required and at most 24 characters, which fits every string the
                // Type getter recognizes.
                Property(e => e.TypeDbValue).HasColumnName("Type").IsRequired().HasMaxLength(24);
                // ShortName is required, at most 16 characters and unique across events through
                // ShortNameIndex.
                Property(e => e.ShortName)
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnAnnotation(
                        IndexAnnotation.AnnotationName,
                        new IndexAnnotation(
                            new IndexAttribute("ShortNameIndex") { IsUnique = true }));
                Property(e => e.ShortName).IsRequired().HasMaxLength(16);
                Ignore(e => e.Type);
            }
        }
    }
}
