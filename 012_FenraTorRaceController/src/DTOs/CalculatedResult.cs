/*
 * Carries one calculated result for a competition: rank, time, time behind, sprint points and
 * status, each of which may be null, plus created and modified timestamps.
 */
using System;
using FenraTor.DAL.Abstract;

namespace FenraTor.RaceController.DTOs
{
    public class CalculatedResult
    {
        public int ResultId { get; set; }
        public int CompetitionId { get; set; }
        public int? Rank { get; set; }

        public decimal? Time { get; set; }

        public decimal? TimeBehind { get; set; }

        public int? SprintPoints { get; set; }

        public ResultStatus? Status { get; set; }

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }
    }
}
