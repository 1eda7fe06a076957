/*
 * Supplies the fixed catalogue of disqualification reasons. Each entry pairs a short code with a
 * localized description from the Strings resources and a rule reference string, and DisplayRule
 * joins the description and reference for display. GetIsuRuleList builds the catalogue again on
 * every call, so callers own the returned list and may change it without affecting later calls.
 */
using System.Collections.Generic;
using System.Resources;
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Support
{
    /// <summary>
    /// A plain data holder with public setters and no validation, so any of the three strings may
    /// be null when an instance is built outside GetIsuRuleList.
    /// </summary>
    public class DisqualificationRule
    {
        /// <summary>
        /// A short identifier such as "S1" or "T04a". Every code in GetIsuRuleList is distinct, so
        /// this is the field to match on when looking an entry up.
        /// </summary>
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Reference text shown in parentheses. It does not identify an entry: T14 and T17 share
        /// one value, and T27 to T29 share another.
        /// </summary>
        public string Rule { get; set; }

        /// <summary>
        /// C# concatenation treats a null part as empty, so a missing description gives " (224.1)"
        /// instead of throwing. With Description "D" and Rule "224.1" the result is "D (224.1)".
        /// </summary>
        public string DisplayRule => Description + " (" + Rule + ")";

        /// <summary>
        /// Returns 36 entries in the listed order, which is not sorted by Rule; T11a's "254.8.b"
        /// follows T11's "255.1". Descriptions are resolved once, when the list is built, so a list
        /// built before a UI culture change keeps the old language.
        /// </summary>
        public static List<DisqualificationRule> GetIsuRuleList()
        {
            // GetString(name) uses the current UI culture and falls back to the neutral resources.
            // A key found in no resource set returns null instead of throwing, which leaves that
            // entry's Description null.
            ResourceManager resManager = new ResourceManager(typeof(Strings));

            // Each description key is "ISURule_" followed by the entry's own Code. Adding an entry
            // therefore also needs a matching resource string, at least in the neutral resources.
            return new List<DisqualificationRule>
            {
                new DisqualificationRule {Code = "S1", Description = resManager.GetString("ISURule_S1"), Rule = "224.1"},
                new DisqualificationRule {Code = "S2", Description = resManager.GetString("ISURule_S2"), Rule = "224.2"},
                new DisqualificationRule {Code = "T01", Description = resManager.GetString("ISURule_T01"), Rule = "279.3"},
                new DisqualificationRule {Code = "T02", Description = resManager.GetString("ISURule_T02"), Rule = "279.4"},
                new DisqualificationRule {Code = "T03", Description = resManager.GetString("ISURule_T03"), Rule = "279.1/2"},
                new DisqualificationRule {Code = "T04", Description = resManager.GetString("ISURule_T04"), Rule = "253.4"},
                new DisqualificationRule {Code = "T04a", Description = resManager.GetString("ISURule_T04a"), Rule = "253.2.2"},
                new DisqualificationRule {Code = "T05", Description = resManager.GetString("ISURule_T05"), Rule = "254.2"},
                new DisqualificationRule {Code = "T06", Description = resManager.GetString("ISURule_T06"), Rule = "254.3"},
                new DisqualificationRule {Code = "T07", Description = resManager.GetString("ISURule_T07"), Rule = "254.4"},
                new DisqualificationRule {Code = "T08", Description = resManager.GetString("ISURule_T08"), Rule = "254.5"},
                new DisqualificationRule {Code = "T09", Description = resManager.GetString("ISURule_T09"), Rule = "254.6"},
                new DisqualificationRule {Code = "T10", Description = resManager.GetString("ISURule_T10"), Rule = "254.7"},
                new DisqualificationRule {Code = "T11", Description = resManager.GetString("ISURule_T11"), Rule = "255.1"},
                new DisqualificationRule {Code = "T11a", Description = resManager.GetString("ISURule_T11a"), Rule = "254.8.b"},
                new DisqualificationRule {Code = "T12", Description = resManager.GetString("ISURule_T12"), Rule = "255.1.2"},
                new DisqualificationRule {Code = "T13", Description = resManager.GetString("ISURule_T13"), Rule = "255.2"},
                new DisqualificationRule {Code = "T14", Description = resManager.GetString("ISURule_T14"), Rule = "255.3"},
                new DisqualificationRule {Code = "T15", Description = resManager.GetString("ISURule_T15"), Rule = "259.1"},
                new DisqualificationRule {Code = "T16", Description = resManager.GetString("ISURule_T16"), Rule = "256.1.1"},
                new DisqualificationRule {Code = "T17", Description = resManager.GetString("ISURule_T17"), Rule = "255.3"},
                new DisqualificationRule {Code = "T18", Description = resManager.GetString("ISURule_T18"), Rule = "256.1.4"},
                new DisqualificationRule {Code = "T19", Description = resManager.GetString("ISURule_T19"), Rule = "256.2.5/256.2.6.4"},
                new DisqualificationRule {Code = "T20", Description = resManager.GetString("ISURule_T20"), Rule = "256.2.6"},
                new DisqualificationRule {Code = "T21", Description = resManager.GetString("ISURule_T21"), Rule = "257.3"},
                new DisqualificationRule {Code = "T22", Description = resManager.GetString("ISURule_T22"), Rule = "257.4"},
                new DisqualificationRule {Code = "T23", Description = resManager.GetString("ISURule_T23"), Rule = "ISU Comm. 2651, Par. 5.2"},
                new DisqualificationRule {Code = "T24", Description = resManager.GetString("ISURule_T24"), Rule = "257.4.4"},
                new DisqualificationRule {Code = "T24a", Description = resManager.GetString("ISURule_T24a"), Rule = "257.4.4 and Communication"},
                new DisqualificationRule {Code = "T25", Description = resManager.GetString("ISURule_T25"), Rule = "257.4.5"},
                new DisqualificationRule {Code = "T26", Description = resManager.GetString("ISURule_T26"), Rule = "216.2.f/275.3.a"},
                new DisqualificationRule {Code = "T27", Description = resManager.GetString("ISURule_T27"), Rule = "256.3.4"},
                new DisqualificationRule {Code = "T28", Description = resManager.GetString("ISURule_T28"), Rule = "256.3.4"},
                new DisqualificationRule {Code = "T29", Description = resManager.GetString("ISURule_T29"), Rule = "256.3.4"},
                new DisqualificationRule {Code = "T30", Description = resManager.GetString("ISURule_T30"), Rule = "216.2.f"},
                new DisqualificationRule {Code = "T31", Description = resManager.GetString("ISURule_T31"), Rule = "216.2.f"}
            };
        }
    }
}
