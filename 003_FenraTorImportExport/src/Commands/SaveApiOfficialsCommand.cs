/*
 * Immutable command wrapping an ApiOfficial array, stored by reference; each instance gets a fresh
 * Id.
 */
using FenraTor.API.Model;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands;

public class SaveApiOfficialsCommand : IAppCommand
{
	public Guid Id { get; } = Guid.NewGuid();
	public ApiOfficial[] Officials { get; }

	public SaveApiOfficialsCommand(ApiOfficial[] officials)
	{
		Officials = officials;
	}
}
