/*
 * Command bundling an IsuId, a schedule number and an ApiMassStartResult array; the constructor
 * stores all three as given, so the array is shared with the caller.
 */
using FenraTor.API.Model;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveApiMassStartResultsCommand : IAppCommand
{
	public Guid Id { get; }
	public string IsuId { get; }
	public int ScheduleNumber { get; }
	public ApiMassStartResult[] Results { get; }

	public SaveApiMassStartResultsCommand(string isuId, int scheduleNumber, ApiMassStartResult[] results)
	{
		IsuId = isuId;
		ScheduleNumber = scheduleNumber;
		Results = results;
	}
}
