/*
 * Decides whether a result ran the full distance and, from that, which lap number may receive a
 * finish passing.
 */
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure.ResultEditing;

namespace FenraTor.RaceController.Services.ResultEditing
{
    public static class FinishPassingResolver
    {
        public static bool IsFullDistance(EditorCanonicalResult result, ResultStatus? sourceStatus)
        {
            if (result.IsLapped || result.Status == ResultStatus.DidNotFinish) return false;
            return sourceStatus == null || sourceStatus.Value == ResultStatus.Finished;
        }

        public static bool IsValidTarget(EditorCanonicalResult result, ResultStatus? sourceStatus, decimal totalLaps, decimal number, EditorClockLap existing)
        {
            if (IsFullDistance(result, sourceStatus)) return number == totalLaps;
            // Results short of full distance accept a number with no lap entry, or one whose lap
            // entry is a lap with that same number.
            return existing == null || (existing.Number == number && existing.IsLap);
        }
    }
}
