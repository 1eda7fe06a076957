using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities; 

/// <summary>
/// Base for representing the individuals performing an official role in association with their name
/// </summary>
public abstract class Person : TimeStampedEntity
{

    /// <summary>
    /// Constructor sets <see cref="Gender" /> to a default value
    /// </summary>
    protected Person()
    {
        // Sets the stored letter, so the Gender getter does not throw on a new instance.
        this.Gender = Genders.Male; // reasonable default
    }
    /// <summary>
    /// The unique identifier of the new instance
    /// </summary>
    public int PersonId { get; set; }

    /// <summary>
    /// The identifier in the global context of the ISU
    /// </summary>
    public string? ISUID { get; set; }

    /// <summary>
    /// Obtained from the external api; should correspond to the english alphabet
    /// </summary>
    /// <remarks>
    /// Must not be null or empty due to sorting requirements
    /// </remarks>
    public string? FirstName { get; set; }

    /// <summary>
    /// Obtained from the external api; should correspond to the english alphabet 
    /// </summary>
    /// <remarks>
    /// Must not be null or empty due to sorting requirements
    /// </remarks>
    public string? LastName { get; set; }

    /// <summary>
    /// Reading-writing of this value from/to the database.
    /// </summary>
    /// <remarks>
    /// Mapped to the Gender column.
    /// </remarks>
    public string? GenderDbValue { get; private set; }


    /// <summary>
    /// External identifiers and their providers
    /// </summary>
    public virtual ICollection<ExternalPersonId>? ExternalPersonIds { get; set; } = new List<ExternalPersonId>();

    /// <summary>
    /// Date of birth
    /// </summary>
    public DateTime? BirthDate { get; set; }

    /// <summary>
    /// Date of death
    /// </summary>
    public DateTime? DeathDate { get; set; }

    /// <summary>
    /// The principal country of citizenship
    /// </summary>
    public virtual Country? Country { get; set; }

    /// <summary>
    /// Male or female
    /// </summary>
    [NotMapped]
    public Genders Gender
    {
        get
        {
            switch (GenderDbValue)
            {
                case "M": return Genders.Male;
                case "F": return Genders.Female;
                // Any stored value other than M or F makes reading Gender throw, and so do the
                // display properties that use it.
                default: throw new InvalidCastException("Invalid [Person].[Gender] value in database");
            }
        }
        set
        {
            this.GenderDbValue = DbEnum.GetDbValue(value);
        }
    }

    /// <summary>
    /// The age at the moment, considering date of birth
    /// </summary>
    [NotMapped]
    public int? Age
    {
        get
        {
            if (!this.BirthDate.HasValue) return null;
            DateTime now = DateTime.Today;
            int age = now.Year - this.BirthDate.Value.Year;
            // Subtracts a year when the birthday has not yet come this year. For example, born 10
            // June and today 1 June: 2024 - 2000 = 24, then 23.
            if (this.BirthDate.Value.Date > now.AddYears(-age)) age--; 
            return age;
        }
    }

    /// <summary>
    /// Concatenation of <see cref="FirstName"/> and <see cref="LastName"/>
    /// </summary>
    [NotMapped]
    public string FullName
    {
        get
        {
            // Null parts become empty, so a missing name still leaves the space in the result.
            return FirstName + " " + LastName;
        }
    }
    /// <summary>
    /// <see cref="FirstName"/> is cut off to initials and <see cref="LastName"/>
    /// </summary>
    [NotMapped]
    public string ShortName => (FirstName.Length > 0 ? FirstName.ToUpper()[0].ToString() : "") + ". " + LastName;   


    /// <summary>
    /// Localized DisplayValue for <see cref="Gender"/>
    /// </summary>
    [NotMapped]
    public string GenderDisplayValue => ResourceManager.GetString($"{Gender.GetType().Name}_{Gender.ToString()}");

    /// <summary>
    /// Localized abbreviated DisplayValue for <see cref="Gender"/>
    /// </summary>
    [NotMapped]
    public string GenderDisplayShortValue => ResourceManager.GetString($"{Gender.GetType().Name}_{Gender.ToString()}_Abbr");


    public override string ToString()
    {
        return this.FullName;
    }


    /// <summary>
    /// Shared across all persons; it looks up the localized gender texts.
    /// </summary>
    protected readonly static ResourceManager ResourceManager = new(typeof(Strings));


    internal class Configuration : EntityTypeConfiguration<Person>
    {
        public Configuration()
        {
            this.Property(p => p.ISUID).HasMaxLength(20);
            this.Property(p => p.FirstName).IsRequired().HasMaxLength(64);
            this.Property(p => p.LastName).IsRequired().HasMaxLength(64);
            this.Property(p => p.BirthDate).HasColumnType("date");
            this.Property(p => p.DeathDate).HasColumnType("date");
            // Stored as a single fixed-length character that matches the letters the getter
            // accepts.
            this.Property(p => p.GenderDbValue).HasColumnName("Gender").IsRequired().HasMaxLength(1).IsFixedLength();
            // External identifiers are deleted together with their person.
            this.HasMany(p => p.ExternalPersonIds).WithRequired(xp => xp.Person).HasForeignKey(xp => xp.PersonId).WillCascadeOnDelete();
            // Gender is stored only through the database value, so the enum property gets no
            // column.
            this.Ignore(p => p.Gender);
        }
    }
}
