using FenraTor.DAL.Extensions;
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Abstract
{
    /// <summary>
    /// Common contract for race results that can be ranked.
    /// Meant to be used in generic contexts where both individual and team
    /// ranking procedures are needed.
    /// </summary>
    public interface IBaseResult
    {
        int? Rank { get; set; }

        decimal? Time { get; set; }

        decimal? TimeBehind { get; set; }

        ResultStatus? Status { get; set; }
    }

    /// <summary>
    /// Defines the final disposition of a participant in a race or classification.
    /// Statuses are used to differentiate whether a participant completed the event
    /// normally, was disqualified, withdrew, or did not finish.
    /// </summary>
    public enum ResultStatus
    {
        /// <summary>
        /// Order matters: ranking and standing comparison sort on this numeric value, so reordering
        /// changes results.
        /// </summary>
        Finished,
        Eliminated,
        DidNotFinish,
        Disqualified,
        DidNotStart,
        Withdrawn
    }
}
