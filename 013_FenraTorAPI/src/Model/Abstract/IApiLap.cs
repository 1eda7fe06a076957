/*
 * Exposes a lap's Time and PassageTime as settable decimals.
 */
namespace FenraTor.API.Model.Abstract;

	public interface IApiLap
	{
		decimal Time { get; set; }
		decimal PassageTime { get; set; }
	}
