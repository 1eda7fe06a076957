/*
 * Command bundling an IsuId, a schedule number and results typed only as IApiResult, so one array
 * can hold results of any implementing type; values are stored unchecked.
 */
using FenraTor.API.Model.Abstract;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveFinishPhotoListCommand : IAppCommand
{
	public Guid Id { get; }
	public string IsuId { get; }
	public int ScheduleNumber { get; }
	public IApiResult[] Results { get; }

	public SaveFinishPhotoListCommand(string isuId, int scheduleNumber, IApiResult[] results)
	{
		IsuId = isuId;
		ScheduleNumber = scheduleNumber;
		Results = results;
	}
}
