/*
 * Event info plus races; the Races list is not pre-created and can be null.
 */
namespace FenraTor.ImportExport.Models.Vitesse;

public class StartListFile
{
	public EventInfo Info { get; set; }
	public List<VitesseCompetition> Races { get; set; }
}
