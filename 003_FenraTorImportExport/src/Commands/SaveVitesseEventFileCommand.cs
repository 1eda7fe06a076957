/*
 * Command naming an event by integer EventId together with a file path string; neither value is
 * checked or resolved when the command is constructed.
 */
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveVitesseEventFileCommand : IAppCommand
{
	public Guid Id { get; }
	public int EventId { get; }
	public string EventFilePath { get; }

	public SaveVitesseEventFileCommand(int eventId, string eventFilePath)
	{
		EventId = eventId;
		EventFilePath = eventFilePath;
	}
}
