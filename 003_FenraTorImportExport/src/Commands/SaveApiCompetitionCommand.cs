/*
 * Immutable command that pairs an IsuId string with one ApiCompetition; each instance draws a new
 * random Id from Guid.NewGuid when constructed.
 */
using FenraTor.API.Model;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveApiCompetitionCommand : IAppCommand
{
	public Guid Id { get; } = Guid.NewGuid();
	public string IsuId { get; }
	public ApiCompetition Competition { get; }

	public SaveApiCompetitionCommand(string isuId, ApiCompetition competition)
	{
		IsuId = isuId;
		Competition = competition;
	}
}
