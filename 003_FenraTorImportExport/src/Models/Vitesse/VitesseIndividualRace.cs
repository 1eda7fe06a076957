/*
 * One race by number, with inner and outer skaters and an optional Quad value.
 */
namespace FenraTor.ImportExport.Models.Vitesse;

public class VitesseIndividualRace
{
	public int Number { get; set; }
	public int? Quad { get; set; }
	public VitesseSkater Inner { get; set; }
	public VitesseSkater Outer { get; set; }
}
