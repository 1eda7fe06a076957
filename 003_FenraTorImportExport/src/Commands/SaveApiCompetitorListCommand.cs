/*
 * Immutable command carrying an IsuId and an ApiIndividualCompetitor array; the array reference is
 * stored as passed, and every instance gets a new Id.
 */
using FenraTor.API.Model;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveApiCompetitorListCommand : IAppCommand
{
	public Guid Id { get; } = Guid.NewGuid();
	public string IsuId { get; }
	public ApiIndividualCompetitor[] Competitors { get; }

	public SaveApiCompetitorListCommand(string isuId, ApiIndividualCompetitor[] competitors)
	{
		IsuId = isuId;
		Competitors = competitors;
	}
}
