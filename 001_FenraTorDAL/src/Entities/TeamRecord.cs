/*
 * TeamRecord extends Record with a team name, country, category and member list. It stores the
 * category as a one-letter code and shares the Record table under the Discriminator value team.
 */
namespace FenraTor.DAL.Entities
{
    using System.Collections.Generic;
    using System;
    using System.Data.Entity.ModelConfiguration;

    /// <summary>
    /// Represents an team record.
    /// </summary>
    public class TeamRecord : Record
    {
        #region Properties

        public string Name { get; set; }

        public string CategoryDbValue { get; private set; }

        public virtual Country Country { get; set; }

        /// <summary>
        /// Gets or sets the competitor's gender category.
        /// This together with the Name identifies uniquely a TeamCompetitor for any eventual update
        /// </summary>
        public Categories Category
        {
            get
            {
                // Unlike TeamCompetitor, which falls back to Men, this getter throws for any code
                // other than M, F or X, including null before Category is set.
                switch (CategoryDbValue)
                {
                    case "M":
                        return Categories.Men;

                    case "F":
                        return Categories.Women;

                    case "X":
                        return Categories.Mixed;

                    default:
                        throw new InvalidCastException("Invalid [Team].[Category] value in database");
                }
            }
            set => CategoryDbValue = DbEnum.GetDbValue(value);
        }

        /// <summary>
        /// Not initialised here, so it stays null on a new instance until it is assigned.
        /// </summary>
        public ICollection<TeamRecordMember> Members { get; set; }


        #endregion Properties
        public TeamRecord()
        {

        }
        internal class Configuration : EntityTypeConfiguration<TeamRecord>
        {
            public Configuration()
            {
                Map(t => t.Requires("Discriminator").HasValue("team"));
                // Ignored so that only the stored one-letter code reaches the database.
                Ignore(t => t.Category);
            }
        }
    }
}
