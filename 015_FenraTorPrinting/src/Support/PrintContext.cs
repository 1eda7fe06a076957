/*
 * Carries the print selections to the document generators. Unset values stay null, and
 * BaseDocumentGenerator reads a missing CompetitionId as 0.
 */
using FenraTor.DAL.Entities;

namespace FenraTor.Printing.Support
{
    /// <summary>
    /// Defines the <see cref="PrintContext" />
    /// </summary>
    public class PrintContext
    {
        public Categories? Category { get; set; }
        public Divisions? Division { get; set; }
        public int? CompetitionId { get; set; }
        public int? WorldCupId { get; set; }
        public PrintVersions? PrintVersion { get; set; }
        public bool GroupByCategory { get; set; }
    }
}
