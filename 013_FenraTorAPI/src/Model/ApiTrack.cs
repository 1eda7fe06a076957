// Ice rink as the tracks route gives it.
namespace FenraTor.API.Model;

public class ApiTrack
{
	public int Id { get; set; }
	public string Name { get; set; }
	public string City { get; set; }
	public string Country { get; set; }
	public int? Altitude { get; set; }
	public bool IsOutdoor { get; set; }
}
