/*
 * Immutable command wrapping one ApiEvent; each instance gets a fresh Id from Guid.NewGuid.
 */
using FenraTor.API.Model;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveApiEventCommand : IAppCommand
{
	public Guid Id { get; } = Guid.NewGuid();
	public ApiEvent ApiEvent { get; }

	public SaveApiEventCommand(ApiEvent apiEvent)
	{
		ApiEvent = apiEvent;
	}
}
