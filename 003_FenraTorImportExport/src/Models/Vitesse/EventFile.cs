/*
 * Holds event info with skater and race lists; both lists start empty, so an absent section leaves
 * an empty list.
 */
namespace FenraTor.ImportExport.Models.Vitesse;

public class EventFile
{
	public EventInfo Info { get; set; }
	public List<VitesseSkater> Skaters { get; set; } = new List<VitesseSkater>();
	public List<VitesseCompetition> Races { get; set; } = new List<VitesseCompetition>();
}
