namespace FenraTor.ImportExport.Models;

/// <summary>
/// Basic event details: full and short name, start and end date.
/// </summary>
internal class EventDto
{
	public string Name { get; set; }
	public string ShortName { get; set; }
	public DateTime Start { get; set; }
	public DateTime End { get; set; }
}
