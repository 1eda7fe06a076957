/*
 * Command bundling an IsuId, a schedule number and MsStartListItem rows with Cnr, start number and
 * cap number; the constructor stores the array reference without validation or copying.
 */
using FenraTor.ImportExport.Models;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveMsStartListCommand : IAppCommand
{
	public string IsuId { get; }
	public int ScheduleNumber { get; }
	public MsStartListItem[] StartList { get; }
	public Guid Id { get; }

	public SaveMsStartListCommand(string isuId, int scheduleNumber, MsStartListItem[] startList)
	{
		IsuId = isuId;
		ScheduleNumber = scheduleNumber;
		StartList = startList;
	}
}
