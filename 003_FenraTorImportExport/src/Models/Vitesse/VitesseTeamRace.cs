/*
 * A numbered team race with a Finishing and a Crossing team; each team holds its own skater list,
 * which may be null.
 */
namespace FenraTor.ImportExport.Models.Vitesse;

public class VitesseTeamRace
{
	public int Number { get; set; }
	public VitesseTeam Finishing { get; set; }
	public VitesseTeam Crossing { get; set; }
}

public class VitesseTeam
{
	public int Number { get; set; }
	public string Name { get; set; }
	public List<VitesseSkater> Skaters { get; set; }
}
