namespace FenraTor.ImportExport.Models;

/// <summary>
/// Mass start entry, with a cap number in place of an armband.
/// </summary>
public class MsStartListItem
{
	public int Cnr { get; set; }
	public int StartNumber { get; set; }
	public int CapNumber { get; set; }
}
