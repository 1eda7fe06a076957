/*
 * Gives race results shared status text, short status codes and a ranking routine. RankResults
 * ranks only finished and did-not-finish entries, finishers first, by ascending time. It then
 * fills each ranked entry's TimeBehind against the rank-1 time and clears Rank on every other
 * entry. Both status properties return empty text when Status is null.
 */
using System.Resources;
using System.Text;
using FenraTor.DAL.Extensions;
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Abstract
{
    public abstract class BaseResultEntity : TimeStampedEntity, IBaseResult
    {
        protected static readonly ResourceManager ResourceManager = new ResourceManager(typeof(Strings));

        public string StatusDisplayValue
        {
            get
            {
                if (!Status.HasValue)
                {
                    return string.Empty;
                }
                // Status.GetType() reports the underlying enum type, so the resource key reads
                // like ResultStatus_Withdrawn.
                return ResourceManager.GetString($"{Status.GetType().Name}_{Status}");
            }
        }

        /// <summary>
        /// Every ResultStatus member has an entry, so StatusShortCode finds each defined status;
        /// Finished shows no code.
        /// </summary>
        public static readonly Dictionary<ResultStatus, string> StatusShortCodes = new()
        {
            { ResultStatus.Finished,     string.Empty },
            { ResultStatus.Eliminated,   "ELM" },
            { ResultStatus.DidNotFinish, "DNF" },
            { ResultStatus.DidNotStart,  "DNS" },
            { ResultStatus.Disqualified, "DQ" },
            { ResultStatus.Withdrawn,    "WDR" }
        };

        public string StatusShortCode
        {
            get
            {
                if (!Status.HasValue)
                {
                    return string.Empty;
                }
                return StatusShortCodes[Status.Value];
            }
        }

        public int? Rank { get; set; }

        public decimal? Time { get; set; }

        public decimal? TimeBehind { get; set; }

        public ResultStatus? Status { get; set; }

        public static void RankResults<T>(IList<T> results, int scale = 2) where T : IBaseResult
        {
            int tempRank = -1;
            int finalRank = 0;

            decimal? previousMainScore = tempRank;
            decimal? firstResult = null;
            ResultStatus? previousStatus = null;

            var filteredResults = results
                .Where(x => x.Status == ResultStatus.Finished || x.Status == ResultStatus.DidNotFinish)
                .OrderBy(x => x.Status)
                .ThenBy(x => x.Time)
                .ToList();

            // Tied entries share a rank and the next distinct entry takes its position, so times
            // 60.1, 60.1 and 61.0 get ranks 1, 1 and 3. Ties are judged on untruncated times. A
            // change of status starts a new rank even at an equal time, so did-not-finish entries
            // continue the count after the finishers.
            for (int i = 0; i < filteredResults.Count(); i++)
            {
                T result = filteredResults[i];
                if (i == 0 || result.Time != previousMainScore || result.Status != previousStatus)
                {
                    finalRank = i + 1;
                    previousMainScore = result.Time;
                    previousStatus = result.Status;
                }

                if (finalRank == 1)
                {
                    firstResult = result.Time;
                }

                // Each rank-1 entry sets the reference time; if that time is null, every
                // TimeBehind stays null.
                if (result.Time.HasValue && firstResult.HasValue)
                {
                    result.TimeBehind = result.Time.Value.TruncateDecimal(scale) - firstResult.Value.TruncateDecimal(scale);
                }
                else
                {
                    result.TimeBehind = null;
                }
                result.Rank = finalRank;
            }

            Parallel.ForEach(results
                .Where(x => x.Status != ResultStatus.Finished && x.Status != ResultStatus.DidNotFinish),
                result => result.Rank = null);
        }
    }
}
