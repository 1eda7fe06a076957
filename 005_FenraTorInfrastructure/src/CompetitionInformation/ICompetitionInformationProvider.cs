/*
 * Contract the provider implements: current snapshot, change event, refresh, invalidation and
 * disposal.
 */
namespace FenraTor.Infrastructure.CompetitionInformation;

public interface ICompetitionInformationProvider : IDisposable
{
    CompetitionInformationSnapshot? Current { get; }
    event EventHandler? Changed;
    Task RefreshAsync();
    Task InvalidateAsync(int eventId, int? competitionId = null);
}
