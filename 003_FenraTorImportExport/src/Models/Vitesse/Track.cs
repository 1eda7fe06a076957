/*
 * A track's location and venue, as two strings.
 */
namespace FenraTor.ImportExport.Models.Vitesse;

public class Track
{
	public string Location { get; set; }
	public string Venue { get; set; }
}
