/*
 * Immutable command bundling an IsuId, a schedule number and an ApiCondition array; the
 * constructor assigns them without checks, and each instance gets a fresh Id.
 */
using FenraTor.API.Model;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveApiConditionsCommand : IAppCommand
{
	public Guid Id { get; } = Guid.NewGuid();
	public string IsuId { get; }
	public int ScheduleNumber { get; }
	public ApiCondition[] Conditions { get; }

	public SaveApiConditionsCommand(string isuId, int scheduleNumber, ApiCondition[] conditions)
	{
		IsuId = isuId;
		ScheduleNumber = scheduleNumber;
		Conditions = conditions;
	}
}
