/*
 * Immutable description of one clock result, with its clock priority, status, time and creation
 * time; init-only properties fix every value once created.
 */
using System;
using FenraTor.DAL.Abstract;

namespace FenraTor.RaceController.Models
{
    public sealed class OfficialClockResultCandidate
    {
        public int ClockResultId { get; init; }
        public int ResultId { get; init; }
        public int ClockPriority { get; init; }
        public ResultStatus? Status { get; init; }
        public decimal? Time { get; init; }
        public DateTime Created { get; init; }
    }
}
