/*
 * Describes a timing clock with a priority, a name and an optional timing device. Its kind is kept
 * as a one-letter code in the "Type" column, and ClockType translates between that code and the
 * ClockTypes enum.
 */
using FenraTor.DAL.Abstract;
using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities;

public class Clock : TimeStampedEntity
{
    /// <summary>
    /// New clocks start with "O", which ClockType reads as Optical.
    /// </summary>
    public Clock()
    {
        ClockTypeDbValue = "O";
    }

    public int ClockId { get; set; }

    /// <summary>
    ///     This is the actual value stored in the database.
    /// </summary>
    public string ClockTypeDbValue { get; private set; }

    public int Priority { get; set; }
    public string Name { get; set; }
    public string TimingDevice { get; set; }

    public ClockTypes ClockType
    {
        get
        {
            // ToUpper makes the match case-insensitive, so a stored "t" still reads as
            // Transponder. Any letter outside the five cases throws InvalidCastException when the
            // property is read.
            switch (ClockTypeDbValue.ToUpper())
            {
                case "O":
                    return ClockTypes.Optical;
                case "T":
                    return ClockTypes.Transponder;
                case "P":
                    return ClockTypes.Photofinish;
                case "C":
                    return ClockTypes.Competition;
                case "M":
                    return ClockTypes.Manual;
                default:
                    throw new InvalidCastException("Invalid [Clock].[ClockType] value in database");
            }
        }
        set
        {
            // For a value to read back, DbEnum.GetDbValue must return one of the five letters the
            // getter accepts.
            ClockTypeDbValue = DbEnum.GetDbValue(value);
        }
    }

    public override string ToString()
    {
        return Name;
    }

    internal class Configuration : EntityTypeConfiguration<Clock>
    {
        public Configuration()
        {
            HasKey(x => x.ClockId);
            Property(x => x.Priority).IsRequired();

            // A one-character column matches the single-letter codes.
            Property(p => p.ClockTypeDbValue)
                .HasColumnName("Type")
                .IsRequired()
                .HasMaxLength(1);

            Property(x => x.Name)
                .IsRequired()
                .HasMaxLength(64);

            Property(x => x.TimingDevice);
        }
    }
}
