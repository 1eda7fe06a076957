/*
 * Command bundling an EventId, a schedule number and VitesseTeamRace entries, the same element
 * type a team competition's StartList holds; values are stored as given unchecked.
 */
using FenraTor.ImportExport.Models.Vitesse;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands.Vitesse;

public class SaveVitesseTeamRacesCommand : IAppCommand
{
	public Guid Id { get; }
	public int EventId { get; }
	public int ScheduleNr { get; }
	public VitesseTeamRace[] Races { get; }

	public SaveVitesseTeamRacesCommand(int eventId, int scheduleNr, VitesseTeamRace[] races)
	{
		EventId = eventId;
		ScheduleNr = scheduleNr;
		Races = races;
	}
}
