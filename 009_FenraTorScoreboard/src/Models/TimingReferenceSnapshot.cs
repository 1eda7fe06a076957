/*
 * Holds one immutable timing reference result and turns its nullable fields into display strings
 * for binding. Each display property is recomputed on every read. Missing values become empty
 * strings, times are formatted through ToDisplayTime, and the kind's label is read from the
 * Strings resources.
 */
using System.Resources;

using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Scoreboard.Resources.I18N;

namespace FenraTor.Scoreboard.Models
{
    public sealed record TimingReferenceSnapshot(TimingReferenceKind Kind,
                                                 string? Name,
                                                 string? CountryCode,
                                                 decimal? FinishTime,
                                                 decimal? TargetLap,
                                                 string? TargetLabel,
                                                 decimal? LapTime,
                                                 decimal? PassageTime,
                                                 string? UnavailableReason)
    {        
        /// <summary>
        /// When Name is empty, the whole label is empty. Otherwise the kind gets a short prefix:
        /// for example, WorldRecord with Name "Smith" gives "WR: Smith".
        /// </summary>
        public string NameDisplayValue =>
            string.IsNullOrEmpty(this.Name)
                ? ""
                : $"{this.Kind switch {
                    TimingReferenceKind.Leader => "LEAD",
                    TimingReferenceKind.WorldRecord => "WR",
                    TimingReferenceKind.NationalRecord => "NR",
                    TimingReferenceKind.TrackRecord => "TR",
                    _ => "", }}: {Name}";
        /// <summary>
        /// A new Country is built on each read; a null or empty code gives null.
        /// </summary>
        public Country? LocationObject => string.IsNullOrEmpty(this.CountryCode)
                                              ? null
                                              : new Country(this.CountryCode);

        /// <summary>
        /// TargetLabel is shown only when a name is present, so a reference without a name shows no
        /// target.
        /// </summary>
        public string? TargetDisplayValue => !string.IsNullOrEmpty(this.Name) ? this.TargetLabel : "";

        /// <summary>
        /// Looks up "TimingReference" plus the kind's name (for example, TimingReferenceLeader)
        /// with a new ResourceManager on each read. A missing key yields null.
        /// </summary>
        public string? KindDisplayValue => new ResourceManager(typeof(Strings))
            .GetString("TimingReference" + this.Kind);
        public string FinishTimeDisplayValue => this.FinishTime.HasValue
                                                   ? this.FinishTime.Value.ToDisplayTime(2, false)
                                                   : "";
        /// <summary>
        /// Lap time passes 1 as the first ToDisplayTime argument, while finish and passage times
        /// pass 2.
        /// </summary>
        public string LapTimeDisplayValue => this.LapTime.HasValue
                                                 ? this.LapTime.Value.ToDisplayTime(1, false)
                                                 : "";
        public string PassageTimeDisplayValue => this.PassageTime.HasValue
                                                     ? this.PassageTime.Value.ToDisplayTime(2, false)
                                                     : "";
    }
}
