/*
 * Command bundling an IsuId, a schedule number and an ApiIndividualResult array; the constructor
 * stores all three as given, without checks or copying.
 */
using FenraTor.API.Model;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveApiIndividualResultsCommand : IAppCommand
{
	public Guid Id { get; }
	public string IsuId { get; }
	public int ScheduleNumber { get; }
	public ApiIndividualResult[] Results { get; }

	public SaveApiIndividualResultsCommand(string isuId, int scheduleNumber, ApiIndividualResult[] results)
	{
		IsuId = isuId;
		ScheduleNumber = scheduleNumber;
		Results = results;
	}
}
