/*
 * Holds records for timing data: clocks, per-lap timing points, per-clock counts, and summary
 * statistics over time differences. The statistics step sorts the differences, then takes their
 * mean, the modes of values rounded to two decimals, and an interpolated 95th percentile.
 */
using FenraTor.DAL.Entities;

namespace FenraTor.ImportExport.Services;

internal sealed record TimingClock(int Id, ClockTypes Type, int Priority, string Name);

internal sealed record TimingPoint(
	int CompetitionId, int CompetitorId, int ClockId, decimal Lap, bool IsFinish, decimal Seconds,
	OpticalCell Cell = OpticalCell.Unknown);

internal sealed record TimingCoverage(TimingClock Clock, int Finishes, int Passages)
{
	public int Total => Finishes + Passages;
}

internal sealed record TimingStatistics(
	int Count, decimal? Mean, IReadOnlyList<decimal> Modes, decimal? P95)
{
	public static TimingStatistics Calculate(IEnumerable<decimal> differences)
	{
		var raw = differences.OrderBy(x => x).ToArray();

		if (raw.Length == 0) {
			return new TimingStatistics(0, null, [], null);
		}

		var counts = raw
			.GroupBy(x => Math.Round(x, 2, MidpointRounding.AwayFromZero))
			.Select(x => (Value: x.Key, Count: x.Count()))
			.ToArray();
		var highest = counts.Max(x => x.Count);
		// Modes exist only when some rounded value repeats, so all-distinct input gives an empty
		// list.
		var modes = counts.Where(x => x.Count == highest && highest > 1).Select(x => x.Value).ToArray();
		var index = (raw.Length - 1) * 0.95m;
		var lower = (int)index;
		// With 11 values, index is 9.5, so p95 = raw[9] + (raw[10] - raw[9]) * 0.5.
		var p95 = raw[lower] + ((raw[(int)Math.Ceiling(index)] - raw[lower]) * (index - lower));
		return new TimingStatistics(raw.Length, raw.Average(), modes, p95);
	}
}
