/*
 * Abstract base for an event's competitors, holding CNR, the event link and results.
 * CountryDisplay picks a country from the runtime subtype and is left out of the mapping.
 */
using System.Data.Entity.ModelConfiguration;
using FenraTor.DAL.Abstract;

namespace FenraTor.DAL.Entities;

public abstract class Competitor : TimeStampedEntity
{
    public int CompetitorId { get; set; }
    public int CNR { get; set; }
    public int EventId { get; set; }
    public virtual Event Event { get; set; }

    public virtual ICollection<Result> Results { get; set; }

    public Country CountryDisplay
    {
        get
        {
            // An individual takes its skater's country and a team takes its own. Any other
            // subclass throws NotSupportedException.
            switch (this)
            {
                case IndividualCompetitor individualCompetitor:
                    return individualCompetitor.Skater.Country;
                case TeamCompetitor teamCompetitor:
                    return teamCompetitor.Country;
            }

            throw new NotSupportedException($"Could not find country for type: {GetType()}");
        }
    }


    internal class Configuration : EntityTypeConfiguration<Competitor>
    {
        public Configuration()
        {
            // CountryDisplay is computed, so it gets no column.
            Ignore(c => c.CountryDisplay);
        }
    }
}
