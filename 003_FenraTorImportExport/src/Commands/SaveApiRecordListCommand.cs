/*
 * Immutable command wrapping an ApiRecord array, stored by reference; each instance gets its own
 * new Id.
 */
using FenraTor.API.Model;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveApiRecordListCommand : IAppCommand
{
	public Guid Id { get; } = Guid.NewGuid();
	public ApiRecord[] Records { get; }

	public SaveApiRecordListCommand(ApiRecord[] records)
	{
		Records = records;
	}
}
