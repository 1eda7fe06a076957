// Penalty given to a result on a lap.
namespace FenraTor.API.Model;

public class ApiPenalty
{
	public int Lap { get; set; }
	public string Type { get; set; }
	public string Reason { get; set; }
	public string Comment { get; set; }

	public int GetLap() => Lap;
}
