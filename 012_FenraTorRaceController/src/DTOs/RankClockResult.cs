/*
 * Carries a ranked clock result together with a status and an operator status, plus a flag saying
 * whether the operator status should be persisted.
 */
using FenraTor.DAL.Abstract;

namespace FenraTor.RaceController.DTOs
{
    public class RankClockResult
    {
        public int ClockResultId { get; set; }
        public int? Rank { get; set; }
        public decimal? Time { get; set; }
        public decimal? TimeBehind { get; set; }
        public ResultStatus? Status { get; set; }
        public ResultStatus? OperatorStatus { get; set; }
        public bool PersistOperatorStatus { get; set; }
    }
}
