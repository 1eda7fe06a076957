/*
 * Immutable command wrapping a single ApiTrack; each instance gets a fresh Id from Guid.NewGuid.
 */
using FenraTor.API.Model;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveApiTrackCommand : IAppCommand
{
	public Guid Id { get; } = Guid.NewGuid();
	public ApiTrack ApiTrack { get; }

	public SaveApiTrackCommand(ApiTrack apiTrack)
	{
		ApiTrack = apiTrack;
	}
}
