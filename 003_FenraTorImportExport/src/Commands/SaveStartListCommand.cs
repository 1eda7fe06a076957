/*
 * Immutable command bundling an IsuId, a schedule number and StartListItem rows carrying armbands;
 * the array is stored by reference and each instance gets a fresh Id.
 */
using FenraTor.ImportExport.Models;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveStartListCommand : IAppCommand
{
	public Guid Id { get; } = Guid.NewGuid();
	public string IsuId { get; }
	public int ScheduleNumber { get; }
	public StartListItem[] StartList { get; }

	public SaveStartListCommand(string isuId, int scheduleNumber, StartListItem[] startList)
	{
		IsuId = isuId;
		ScheduleNumber = scheduleNumber;
		StartList = startList;
	}
}
