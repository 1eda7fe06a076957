using FenraTor.DAL.Abstract;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities;

/// <summary>
/// This class holds the data that is reported in result lists for an individual competitor.
/// </summary>
public class IndividualResult : Result
{
    /// <summary>
    /// Mandatory parameterless constructor for creating data bindings
    /// </summary>
    public IndividualResult() { }

    // Mapped properties

    /// <summary>
    /// Stores translated armband property
    /// </summary>
    /// <remarks>
    /// Mapped using Fluent API to the Armband column.
    /// </remarks>
    public int ArmbandDbValue { get; private set; }

    /// <summary>
    /// Start lane corresponding to <see cref="Armband"/>
    /// </summary>
    [NotMapped]
    public Lanes StartLane => (Lanes)(this.ArmbandDbValue % 2);

    /// <summary>
    /// Interprets the stored value of <see cref="ArmbandDbValue"/> 
    /// and returns as a value of type <see cref="Armbands"/>
    /// </summary>
    [NotMapped]
    public Armbands Armband
    {
        // The stored integer is cast directly, so the database values must match the numbering of
        // the enum.
        get => (Armbands)this.ArmbandDbValue;
        set => this.ArmbandDbValue = (int)value;
    }

    /// <summary>
    /// Given the start lane and lap number returns the current lane 
    /// </summary>
    /// <param name="startLane">The start lane</param>
    /// <param name="lapNumber">The lap number</param> 
    /// <param name="distance">The race distance</param> 
    /// <returns>Lane for the requested lap</returns>
    /// <remarks>
    /// When the start distance is 400 m, no lap offset is applied; otherwise the lanes shift by one lap.
    /// </remarks>
    public static Lanes GetLane(Lanes startLane, int lapNumber, int distance)
    {
        // With a 400 m start distance the start lane holds for lap 0; otherwise a partial first
        // lap shifts the lane by one.
        var offset = Distance.StartDistance(distance) == Distance.FullLapLength ? 0 : 1;
        // Lanes alternate every lap; for example, with a start lane of 1, lap 3 and offset 1 this
        // gives (3 - 1 + 1) % 2 = 0.
        return (Lanes)((lapNumber - offset + (int)startLane) % 2);
    }

    internal class Configuration : EntityTypeConfiguration<IndividualResult>
    {
        public Configuration()
        {
            // The property name differs from the column, so the column name is set explicitly.
            Property(r => r.ArmbandDbValue).HasColumnName("Armband");
            // Both of these are derived from the armband value and have no columns of their own.
            Ignore(r => r.StartLane);
            Ignore(r => r.Armband);
            Map(m =>
            {
                m.Requires("Discriminator").HasValue("individual");
            }
            );
        }
    }
}
