/*
 * Event header: name, start and end dates, and the track.
 */
namespace FenraTor.ImportExport.Models.Vitesse
{
	public class EventInfo
	{
		public string Name { get; set; }
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
		public Track Track { get; set; }
	}
}
