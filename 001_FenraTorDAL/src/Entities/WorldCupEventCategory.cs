/*
 * Wraps a world cup event category id as a complex type stored in its owner's EventCategory
 * column. Eight string constants name the categories, and each has a static factory that returns a
 * new instance. WorldCupEventCategories returns one of each in a fixed order. DistanceType maps
 * the id to a kind of distance, and Name looks up display text in the Strings resources. Equality
 * and hashing use only the id, so separate instances with the same id compare equal.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    [ComplexType]
    public class WorldCupEventCategory
    {
        public WorldCupEventCategory()
        {
            // Entity Framework creates complex types through a parameterless constructor, and the
            // WC_500 default also gives new owners a valid id.
            EventCategoryId = WC_500;
        }

        public WorldCupEventCategory(string eventCategoryId)
        {
            EventCategoryId = eventCategoryId;
        }

        public string EventCategoryId { get; private set; }

        public DistanceType DistanceType
        {
            get
            {
                // The four individual distances and any unrecognized id, null included, map to
                // IndividualDistance; only the mass start and the three team ids map elsewhere.
                switch (EventCategoryId)
                {
                case WC_500:
                case WC_1000:
                case WC_1500:
                case WC_LONG:
                    return DistanceType.IndividualDistance;
                case WC_MASS_START:
                    return DistanceType.MassStart;
                case WC_TEAM_PURSUIT:
                    return DistanceType.TeamPursuit;
                case WC_TEAM_SPRINT:
                    return DistanceType.TeamSprint;
                case WC_TEAM_RELAY:
                    return DistanceType.TeamRelay;
                default:
                    return DistanceType.IndividualDistance;
                }
            }
        }

        public string Name
        {
            // The key wraps the id, e.g. WorldCupEventCategory_WC_MS_Name for mass start;
            // ResourceManager returns null when no such key exists.
            get { return ResourceManager.GetString("WorldCupEventCategory_" + EventCategoryId + "_Name"); }
        }

        public override bool Equals(object obj)
        {
            var other = obj as WorldCupEventCategory;
            if (other == null)
            {
                return false;
            }
            return EventCategoryId == other.EventCategoryId;
        }

        protected bool Equals(WorldCupEventCategory other)
        {
            return string.Equals(EventCategoryId, other.EventCategoryId);
        }

        public override int GetHashCode()
        {
            // Hashes the id alone, so equal ids hash alike, and a null id hashes to 0.
            return EventCategoryId?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return Name;
        }

        public const string WC_500 = "WC_500";

        public const string WC_1000 = "WC_1000";

        public const string WC_1500 = "WC_1500";

        public const string WC_LONG = "WC_LONG";

        public const string WC_MASS_START = "WC_MS";

        public const string WC_TEAM_PURSUIT = "WC_TP";

        public const string WC_TEAM_SPRINT = "WC_TS";

        public const string WC_TEAM_RELAY = "WC_TR";

        /// <summary>
        /// Each factory call builds a fresh instance; because equality goes by id, it matches any
        /// other instance that carries the same constant.
        /// </summary>
        public static WorldCupEventCategory Wc500()
        {
            return new WorldCupEventCategory(WC_500);
        }

        public static WorldCupEventCategory Wc1000()
        {
            return new WorldCupEventCategory(WC_1000);
        }

        public static WorldCupEventCategory Wc1500()
        {
            return new WorldCupEventCategory(WC_1500);
        }

        public static WorldCupEventCategory WcLong()
        {
            return new WorldCupEventCategory(WC_LONG);
        }

        public static WorldCupEventCategory WcMassStart()
        {
            return new WorldCupEventCategory(WC_MASS_START);
        }

        public static WorldCupEventCategory WcTeamPursuit()
        {
            return new WorldCupEventCategory(WC_TEAM_PURSUIT);
        }

        public static WorldCupEventCategory WcTeamSprint()
        {
            return new WorldCupEventCategory(WC_TEAM_SPRINT);
        }

        public static WorldCupEventCategory WcTeamRelay()
        {
            return new WorldCupEventCategory(WC_TEAM_RELAY);
        }

        static readonly System.Resources.ResourceManager ResourceManager = new System.Resources.ResourceManager(typeof(Strings));

        public static WorldCupEventCategory[] WorldCupEventCategories()
        {
            return new[]
            {
                Wc500(),
                Wc1000(),
                Wc1500(),
                WcLong(),
                WcMassStart(),
                WcTeamPursuit(),
                WcTeamSprint(),
                WcTeamRelay()
            };
        }

        internal class Configuration : ComplexTypeConfiguration<WorldCupEventCategory>
        {
            public Configuration()
            {
                // The longest constants, such as WC_1500 or WC_LONG at seven characters, fit the
                // eight-character limit; Name and DistanceType are computed and get no columns.
                Property(x => x.EventCategoryId).IsRequired().HasMaxLength(8);
                Property(x => x.EventCategoryId).HasColumnName("EventCategory");
                Ignore(x => x.Name);
                Ignore(x => x.DistanceType);
            }
        }
    }
}
