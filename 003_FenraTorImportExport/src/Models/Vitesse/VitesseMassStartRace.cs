/*
 * One mass-start entry: a number, a helmet number and the skater.
 */
namespace FenraTor.ImportExport.Models.Vitesse;

public class VitesseMassStartRace
{
	public int Number { get; set; }
	public int Helmet { get; set; }
	public VitesseSkater Skater { get; set; }
}
