/*
 * Same shape as the plain start-list command and reuses StartListItem rows, but as a distinct
 * type, so code can tell a team start list apart by type alone; each instance gets a fresh Id.
 */
using FenraTor.ImportExport.Models;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveTeamStartListCommand : IAppCommand
{
	public Guid Id { get; } = Guid.NewGuid();
	public string IsuId { get; }
	public int ScheduleNumber { get; }
	public StartListItem[] StartList { get; }

	public SaveTeamStartListCommand(string isuId, int scheduleNumber, StartListItem[] startList)
	{
		IsuId = isuId;
		ScheduleNumber = scheduleNumber;
		StartList = startList;
	}
}
