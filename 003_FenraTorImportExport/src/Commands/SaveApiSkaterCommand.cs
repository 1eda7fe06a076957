/*
 * Immutable command wrapping a single ApiSkater; each instance gets a fresh Id from Guid.NewGuid.
 */
using FenraTor.API.Model;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveApiSkaterCommand : IAppCommand
{
	public Guid Id { get; } = Guid.NewGuid();
	public ApiSkater Skater { get; }

	public SaveApiSkaterCommand(ApiSkater skater)
	{
		Skater = skater;
	}
}
