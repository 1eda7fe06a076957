using FenraTor.DAL.Entities;

namespace FenraTor.ImportExport.Models;

/// <summary>
/// One start list entry: competitor number, start number and armband.
/// </summary>
public class StartListItem
{
	public int Cnr { get; set; }
	public int StartNumber { get; set; }
	public Armbands Armband { get; set; }
}
