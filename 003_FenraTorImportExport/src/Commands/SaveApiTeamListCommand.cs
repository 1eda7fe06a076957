/*
 * Immutable command pairing an IsuId with an ApiTeamCompetitor array, stored by reference; each
 * instance gets a fresh Id on construction.
 */
using FenraTor.API.Model;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveApiTeamListCommand : IAppCommand
{
	public Guid Id { get; } = Guid.NewGuid();
	public string IsuId { get; }
	public ApiTeamCompetitor[] Teams { get; }

	public SaveApiTeamListCommand(string isuId, ApiTeamCompetitor[] teams)
	{
		IsuId = isuId;
		Teams = teams;
	}
}
