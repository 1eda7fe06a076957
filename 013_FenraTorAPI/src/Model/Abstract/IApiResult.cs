/*
 * Shared shape of a result: settable competition, rank, status and time, the last three nullable,
 * plus read-only keys and laps.
 */
namespace FenraTor.API.Model.Abstract;

	public interface IApiResult
	{
		public int Competition { get; set; }
		public int? Rank { get; set; }
		public int? Status { get; set; }
		public decimal? Time { get; set; }
		public string Identifier { get; }
		public string FinishPhoto { get; }
		public int Cnr { get; }
		public IApiLap[] GetLaps();
	}
