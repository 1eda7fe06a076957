/*
 * Command bundling an EventId, a schedule number and VitesseMassStartRace entries, the same
 * element type a mass-start competition's StartList holds; values are stored as given without
 * checks.
 */
using FenraTor.ImportExport.Models.Vitesse;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Commands.Vitesse;

public class SaveVitesseMassStartRacesCommand : IAppCommand
{
	public Guid Id { get; }
	public int EventId { get; }
	public int ScheduleNr { get; }
	public VitesseMassStartRace[] Races { get; }

	public SaveVitesseMassStartRacesCommand(int eventId, int scheduleNr, VitesseMassStartRace[] races)
	{
		EventId = eventId;
		ScheduleNr = scheduleNr;
		Races = races;
	}
}
