/*
 * Skater record with number, names, country, Male flag, age class and integer SrId, as listed in
 * event files.
 */
namespace FenraTor.ImportExport.Models.Vitesse;

public class VitesseSkater
{
	public int Number { get; set; }
	public string FamilyName { get; set; }
	public string GivenName { get; set; }
	public string Country { get; set; }
	public bool Male { get; set; }
	public string AgeClass { get; set; }
	public int SrId { get; set; }
}
