/*
 * Immutable command wrapping an ApiTeamRecord array, stored by reference; each instance gets a
 * fresh Id from Guid.NewGuid.
 */
using FenraTor.API.Model;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveApiTeamRecordListCommand : IAppCommand
{
	public Guid Id { get; } = Guid.NewGuid();
	public ApiTeamRecord[] Records { get; }

	public SaveApiTeamRecordListCommand(ApiTeamRecord[] records)
	{
		Records = records;
	}
}
