/*
 * Command bundling an EventId, a schedule number and VitesseIndividualRace entries, the same
 * element type an individual competition's StartList holds; values are stored as given without
 * checks.
 */
using FenraTor.ImportExport.Models.Vitesse;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands.Vitesse;

public class SaveVitesseIndividualRacesCommand : IAppCommand
{
	public Guid Id { get; }
	public int EventId { get; }
	public int ScheduleNr { get; }
	public VitesseIndividualRace[] Races { get; }

	public SaveVitesseIndividualRacesCommand(int eventId, int scheduleNr, VitesseIndividualRace[] races)
	{
		EventId = eventId;
		ScheduleNr = scheduleNr;
		Races = races;
	}
}
