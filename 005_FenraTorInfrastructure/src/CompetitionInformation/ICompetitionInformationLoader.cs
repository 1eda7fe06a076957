/*
 * Declares the async load of one snapshot by event and competition id.
 */
namespace FenraTor.Infrastructure.CompetitionInformation;

public interface ICompetitionInformationLoader
{
    Task<CompetitionInformationSnapshot> LoadAsync(int eventId, int competitionId);
}
