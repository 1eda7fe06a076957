/*
 * Command bundling an integer EventId with a VitesseCompetition array, whose elements may be the
 * individual, mass-start or team subclasses that the JSON converter creates.
 */
using FenraTor.ImportExport.Models.Vitesse;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands.Vitesse;

public class SaveVitesseCompetitionsCommand : IAppCommand
{
	public Guid Id { get; }
	public VitesseCompetition[] Competitions { get; }
	public int EventId { get; }

	public SaveVitesseCompetitionsCommand(int eventId, VitesseCompetition[] competitions)
	{
		EventId = eventId;
		Competitions = competitions;
	}
}
