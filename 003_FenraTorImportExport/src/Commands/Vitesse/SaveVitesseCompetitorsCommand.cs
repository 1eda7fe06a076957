/*
 * Command bundling an integer EventId with a VitesseSkater array; the array reference is stored
 * exactly as the caller passes it, without checks.
 */
using FenraTor.ImportExport.Models.Vitesse;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands.Vitesse;

public class SaveVitesseCompetitorsCommand : IAppCommand
{
	public Guid Id { get; }
	public VitesseSkater[] Competitors { get; }
	public int EventId { get; }

	public SaveVitesseCompetitorsCommand(int eventId, VitesseSkater[] competitors)
	{
		EventId = eventId;
		Competitors = competitors;
	}
}
