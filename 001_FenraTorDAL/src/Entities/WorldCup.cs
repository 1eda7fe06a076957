/*
 * Represents a world cup within a season, holding its stages, individual and team standings, a
 * one-letter category code and the name of a rule type. Category converts between the stored
 * letter and the enum. The rule type name is resolved by reflection into an IWorldCupRule, and
 * Calculate runs that rule against a database context. Display text for the rule and the category
 * comes from the shared Strings resources.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.ModelConfiguration;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Resources.I18N;
using FenraTor.DAL.Support.WorldCupRules;
using static FenraTor.DAL.Resources.I18N.Strings;

namespace FenraTor.DAL.Entities
{
    public class WorldCup : TimeStampedEntity
    {
        public WorldCup()
        {
            // New cups default to the men's category and the WC_500 event category, so the
            // required columns hold values before anything is assigned.
            CategoryDbValue = Categories.Men.GetDbValue();
            EventCategory = WorldCupEventCategory.Wc500();
        }

        public int WorldCupId { get; set; }
        public int SeasonId { get; set; }
        public string Name { get; set; }
        public string Sponsor { get; set; }
        public string Rule { get; set; }
        public string CategoryDbValue { get; private set; }
        public virtual WorldCupEventCategory EventCategory { get; set; }

        public Categories Category
        {
            get
            {
                switch (CategoryDbValue)
                {
                case "M":
                    return Categories.Men;
                case "F":
                    return Categories.Women;
                case "X":
                    return Categories.Mixed;
                default:
                    // The getter only knows M, F and X, so any other stored letter makes every
                    // read of Category throw.
                    throw new InvalidCastException("Invalid [WorldCup].[Category] value in database");
                }
            }
            set { CategoryDbValue = value.GetDbValue(); }
        }

        public virtual Season Season { get; set; }

        public virtual ICollection<WorldCupStage> Stages { get; set; } = new List<WorldCupStage>();

        public virtual ICollection<WorldCupIndividualStanding> IndividualStandings { get; set; } = new List<WorldCupIndividualStanding>();

        public virtual ICollection<WorldCupTeamStanding> TeamStandings { get; set; } = new List<WorldCupTeamStanding>();

        public string RuleName
        {
            get
            {
                if (string.IsNullOrEmpty(Rule))
                {
                    return null;
                }
                // Rule holds a type name that Type.GetType must resolve; a name that cannot be
                // resolved falls back to the key "Unknown Rule", and a missing resource key yields
                // null.
                return ResourceManager.GetString(Type.GetType(Rule)?.Name ?? "Unknown Rule");
            }
        }

        public string CategoryDisplayValue
        {
            // The key joins the enum type name and the value, e.g. Categories_Men for a men's cup.
            get { return ResourceManager.GetString($"{Category.GetType().Name}_{Category}"); }
        }

        public IWorldCupRule GetRuleInstance()
        {
            if (string.IsNullOrEmpty(Rule))
            {
                return null;
            }

            IWorldCupRule res = null;
            var type = Type.GetType(Rule);
            if (type != null)
            {
                // The type needs a public parameterless constructor, and a type that does not
                // implement IWorldCupRule makes this cast throw.
                res = (IWorldCupRule)Activator.CreateInstance(type);
            }
            return res;
        }

        internal class Configuration : EntityTypeConfiguration<WorldCup>
        {
            public Configuration()
            {
                Property(x => x.Name).HasMaxLength(50).IsRequired();
                Property(x => x.Sponsor).HasMaxLength(50).IsOptional();
                Property(x => x.Rule).HasMaxLength(100).IsRequired();

                // The property with the private setter is the mapped column, named Category and
                // one fixed character wide, while the computed enum property gets no column.
                Property(x => x.CategoryDbValue).HasColumnName("Category").IsRequired().HasMaxLength(1).IsFixedLength();
                Ignore(x => x.Category);

                HasRequired(x => x.Season).WithMany(s => s.WorldCups).HasForeignKey(x => x.SeasonId).WillCascadeOnDelete(false);
            }
        }

        /// <summary>
        /// Does nothing when Rule is empty or its type cannot be resolved, because GetRuleInstance
        /// then returns null.
        /// </summary>
        public void Calculate(IDbContext dbContext)
        {
            GetRuleInstance()?.Calculate(dbContext, this, false);
        }

        static readonly System.Resources.ResourceManager ResourceManager = new System.Resources.ResourceManager(typeof(Strings));

        public override string ToString()
        {
            return Name;
        }
    }
}
