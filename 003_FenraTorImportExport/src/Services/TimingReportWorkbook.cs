/*
 * Builds a GemBox Excel workbook that reports timing deviations between clock types for an event.
 * Create first adds every tab: an event overview when there is an event scope, one uniquely named
 * tab per competition, then a clock coverage tab. Only after that does it fill each tab, so
 * writers can hyperlink between tabs by name. The overview and competition tabs share one row
 * layout: title rows 0–2, selected clocks on rows 4–6, the absolute-difference matrix from row 8
 * with navigation links on row 17, and a filtered detail table with section, group and header rows
 * 19–21 and data from row 22. Small helpers such as Band, Header, Values, Stats and Time do all
 * cell writing and styling.
 */
using GemBox.Spreadsheet;
using FenraTor.DAL.Entities;
using System.Globalization;
using static GemBox.Spreadsheet.SpreadsheetColor;

namespace FenraTor.ImportExport.Services;

internal static class TimingReportWorkbook
{
    private const string OverviewName = "Event overview";
    private const string CoverageName = "Clock coverage";
    /// <summary>
    /// These are row indexes of the detail table's section band, group band and column headers; the
    /// competition tab also reuses 19 and 20 as column indexes and as a column width.
    /// </summary>
    private const int DetailSectionRow = 19;
    private const int DetailGroupRow = 20;
    private const int DetailHeaderRow = 21;

    /// <summary>
    /// Shown as a band on row 16 beneath every matrix.
    /// </summary>
    private const string Method =
        "N counts matched pairs. Finish uses recorded final times. " +
        "Mode groups to 0.01 s and is blank without a repeated bin. P95 uses linear interpolation.";

    public static ExcelFile Create(TimingReportData data)
    {
        var file = new ExcelFile();
        // The overview exists only when the data has an event-wide scope; without it, the
        // competition and coverage tabs also omit their overview links.
        var overview = data.EventScope is null ? null : file.Worksheets.Add(OverviewName);
        // Seeding the fixed tab names, compared case-insensitively, stops a competition tab from
        // taking either name.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { OverviewName, CoverageName };
        // Competition tabs are created in data.Competitions order, so competitions[i] matches
        // data.Competitions[i] in every writer below.
        var competitions = data.Competitions.Select(x => file.Worksheets.Add(CompetitionName(x, used))).ToArray();
        var coverage = file.Worksheets.Add(CoverageName);

        if (overview is not null) WriteOverview(overview, data, competitions);
        for (var index = 0; index < competitions.Length; index++)
            WriteCompetition(competitions[index], data, data.Competitions[index], overview is not null);
        WriteCoverage(coverage, data, competitions);

        // The first tab is the overview when present, otherwise the first competition tab, or the
        // coverage tab when there are no competitions.
        file.Worksheets.ActiveWorksheet = file.Worksheets[0];
        return file;
    }

    private static void WriteOverview(ExcelWorksheet sheet, TimingReportData data, ExcelWorksheet[] tabs)
    {
        var clockTypes = TimingReportScope.ClockTypesInReport;
        // Pair columns start after three competition columns and two columns (ClockId, Marks) per
        // clock type, and detailLast adds four metric columns per pair; with three clock types and
        // three pairs, pair columns start at 9 and end at 9 + 12 − 1 = 20.
        var matrixLast = 3 + clockTypes.Count * 2;
        var detailLast = matrixLast + Pairs.Count * Metrics.Length - 1;
        Setup(sheet, detailLast + 1, (0, 14), (1, 38), (2, 14));
        Title(sheet, detailLast, "Timing deviation report", data.EventName,
            string.Join("  ·  ", new[] { data.Track, $"{data.Start:d} – {data.End:d}" }.Where(x => !string.IsNullOrWhiteSpace(x))));
        // EventScope is non-null here because this method runs only when the overview exists.
        WriteSelectedClocks(sheet, data.EventScope!);
        WriteMatrix(sheet, data.EventScope!);
        Link(sheet, 17, 0, CoverageName, CoverageName);
        Band(sheet, DetailSectionRow, 0, detailLast, "Competition totals with competition-selected clocks", Teal, White);
        Band(sheet, DetailGroupRow, 0, 2, "Competition", Navy, White);
        Header(sheet, DetailHeaderRow, 0, "ScheduleNr", "Competition name", "Gender");
        for (var index = 0; index < clockTypes.Count; index++)
        {
            var column = 3 + index * 2;
            Band(sheet, DetailGroupRow, column, column + 1, ClockLabel(clockTypes[index]), Navy, White);
            Header(sheet, DetailHeaderRow, column, "ClockId", "Marks");
        }

        PairHeaders(sheet, DetailGroupRow, matrixLast);
        // Data starts just below DetailHeaderRow, and row advances only after PairValues has
        // written the last block.
        var row = 22;
        for (var index = 0; index < data.Competitions.Count; index++)
        {
            var competition = data.Competitions[index];
            Body(sheet, row, detailLast);
            Values(sheet, row, 0, competition.Schedule, competition.Name, competition.Gender!);
            Link(sheet, row, 1, competition.Name, tabs[index].Name);
            for (var clock = 0; clock < clockTypes.Count; clock++)
            {
                // A clock type without a selected clock leaves ClockId empty, because Values skips
                // nulls, and shows 0 marks.
                var selected = competition.Scope.Selected(clockTypes[clock]);
                Values(sheet, row, 3 + clock * 2, selected?.Clock.Id, selected?.Total ?? 0);
            }

            PairValues(sheet, row++, matrixLast, competition.Scope);
        }

        // Freezes the header rows and the three identifying columns.
        FinishTable(sheet, DetailHeaderRow, row, detailLast, 3);
    }

    private static void WriteCompetition(ExcelWorksheet sheet, TimingReportData data, TimingCompetition competition, bool hasOverview)
    {
        var clockTypes = TimingReportScope.ClockTypesInReport;
        var clockLabels = clockTypes.Select(ClockLabel).ToArray();
        // Columns 0–7 hold the start list and final time, followed by one finish-time column per
        // clock type from 8; pair statistics start at finishLast, one usable-mark count per clock
        // type starts at sourceLast, and auditLast holds ResultId.
        var finishLast = 8 + clockTypes.Count;
        var sourceLast = finishLast + Pairs.Count * Metrics.Length;
        var auditLast = sourceLast + clockTypes.Count;
        Setup(sheet, auditLast + 1, (0, 9), (1, 15), (2, 9), (3, 9), (4, 34), (5, 11), (6, 11), (finishLast - 1, DetailGroupRow), (auditLast - 1, DetailGroupRow));
        Title(sheet, auditLast, competition.Name, $"Schedule {competition.Schedule:00}  ·  {competition.Gender}", $"{data.EventName}  ·  {competition.Start:g}");
        var scope = competition.Scope;
        WriteSelectedClocks(sheet, scope);
        WriteMatrix(sheet, scope);
        // The finish-only table sits to the right of the matrix, with pair labels merged over
        // columns 16–19 and the four metrics in columns 20–23, one row per pair from row 10.
        Band(sheet, 8, 16, 23, "Finish-only differences", Teal, White);
        Band(sheet, 9, 16, DetailSectionRow, "Clock pair", Pale, Ink);
        Header(sheet, 9, DetailGroupRow, Metrics);
        for (var index = 0; index < Pairs.Count; index++)
        {
            var (pair, left, right) = Pairs[index];
            Band(sheet, 10 + index, 16, DetailSectionRow, PairLabel(left, right), Stripe, Ink);
            // These statistics are requested with a third argument of true, unlike the matrix and
            // per-entrant calls, and sit under the finish-only band.
            Stats(sheet, 10 + index, DetailGroupRow, scope.Statistics(pair, null, true));
        }

        // A competition tab links back to the overview only when the overview was created.
        if (hasOverview) Link(sheet, 17, 0, OverviewName, OverviewName);
        Link(sheet, 17, 4, CoverageName, CoverageName);

        Band(sheet, DetailSectionRow, 0, auditLast, "Start list and timing deviations", Teal, White);
        Band(sheet, DetailGroupRow, 0, 6, "Start list", Navy, White);
        Band(sheet, DetailGroupRow, 7, finishLast - 1, "Finish times", Navy, White);
        Band(sheet, DetailGroupRow, sourceLast, auditLast - 1, "Usable source marks", Navy, White);
        Band(sheet, DetailGroupRow, auditLast, auditLast, "Audit", Navy, White);
        Header(sheet, DetailHeaderRow, 0, "SNR", "Lane / side", "CNR", "Cap", "Skater / Team", "Country", "Status", "Final time");
        Header(sheet, DetailHeaderRow, 8, clockLabels);
        Header(sheet, DetailHeaderRow, sourceLast, clockLabels);
        Header(sheet, DetailHeaderRow, auditLast, "ResultId");
        PairHeaders(sheet, DetailGroupRow, finishLast);

        var row = 22;
        foreach (var entrant in competition.Entrants)
        {
            Body(sheet, row, auditLast);
            Values(sheet, row, 0, entrant.StartNumber, entrant.Side, entrant.Bib, entrant.Cap, entrant.Name, entrant.Country, entrant.Status);
            Time(sheet.Cells[row, 7], entrant.FinalTime);
            for (var clock = 0; clock < clockTypes.Count; clock++)
            {
                // Materialised once because it is both searched for a finish mark and counted.
                var points = scope.EntrantPoints(clockTypes[clock], entrant.CompetitorId).ToArray();
                // The finish column shows the first point flagged as a finish, or stays blank but
                // formatted when there is none; the usable-marks column counts every point of that
                // clock type for the entrant.
                Time(sheet.Cells[row, 8 + clock], points.FirstOrDefault(x => x.IsFinish)?.Seconds);
                sheet.Cells[row, sourceLast + clock].Value = points.Count();
            }

            // Writes the same pair statistics as the overview, narrowed to this entrant by
            // competitor id.
            PairValues(sheet, row, finishLast, scope, entrant.CompetitorId);
            sheet.Cells[row++, auditLast].Value = entrant.ResultId;
        }

        // Freezes only the SNR column beside the header rows.
        FinishTable(sheet, DetailHeaderRow, row, auditLast, 1);
    }

    private static void WriteSelectedClocks(ExcelWorksheet sheet, TimingReportScope scope)
    {
        var clockTypes = TimingReportScope.ClockTypesInReport;
        for (var index = 0; index < clockTypes.Count; index++)
        {
            // Each clock type gets a four-column block: its label on row 4, the selected device
            // and mark total on row 5, and the finish/passage split on row 6, which is written
            // only when a clock was selected.
            var first = index * 4;
            var selected = scope.Selected(clockTypes[index]);
            Band(sheet, 4, first, first + 3, ClockLabel(clockTypes[index]), Teal, White);
            Band(sheet, 5, first, first + 3, selected is null ? "No usable data" : $"#{selected.Clock.Id}  {selected.Clock.Name}  ·  {selected.Total:N0} marks", Pale, Ink);
            if (selected is not null) Band(sheet, 6, first, first + 3, $"{selected.Finishes:N0} finish  /  {selected.Passages:N0} passage", Stripe, Ink);
        }
    }

    private static void WriteMatrix(ExcelWorksheet sheet, TimingReportScope scope)
    {
        // One four-metric block is written per pair whose left side is optical, after three label
        // columns.
        var last = 3 + OpticalPairs.Length * Metrics.Length - 1;
        Band(sheet, 8, 0, last, "Absolute differences", Teal, White);
        Band(sheet, 9, 0, 2, "Source / photocell", Pale, Ink);
        // Rows 11–13 filter optical marks to the inner photocell, the outer photocell, or no
        // filter (null) for BOTH.
        var optical = new[] { OpticalCell.Inner, OpticalCell.Outer, default(OpticalCell?) };
        var labels = new[] { "Optical IN", "Optical OUT", "Optical BOTH", "Transponder", "PhotoFinish" };
        for (var row = 0; row < labels.Length; row++)
        {
            Body(sheet, 11 + row, last);
            Band(sheet, 11 + row, 0, 2, labels[row], Pale, Ink);
        }

        for (var index = 0; index < OpticalPairs.Length; index++)
        {
            var (pair, _, right) = OpticalPairs[index];
            var first = 3 + index * Metrics.Length;
            Band(sheet, 9, first, first + Metrics.Length - 1, "vs " + ClockLabel(right), Navy, White);
            Header(sheet, 10, first, Metrics);
            for (var row = 0; row < optical.Length; row++)
                Stats(sheet, 11 + row, first, scope.Statistics(pair, optical[row]));
            // Non-optical pairs with the same right-hand clock fill the remaining rows: a
            // transponder on the left goes to row 14, and any other left type goes to row 15.
            foreach (var other in Pairs.Where(x => x.Left != ClockTypes.Optical && x.Right == right))
                Stats(sheet, other.Left == ClockTypes.Transponder ? 14 : 15, first, scope.Statistics(other.Pair));
        }

        Band(sheet, 16, 0, DetailGroupRow, Method, Stripe, Ink);
        // Takes N from statistics filtered to unknown photocells for each optical pair, e.g. "vs
        // PhotoFinish 12", and joins them for the note on row 18.
        var optics = string.Join(" · ", OpticalPairs.Select(x => $"vs {ClockLabel(x.Right)} {scope.Statistics(x.Pair, OpticalCell.Unknown).Count:N0}"));
        Band(sheet, 18, 0, DetailGroupRow,
            $"IN/OUT use the expected passage location. BOTH also includes unknown photocells. Unknown {optics}.",
            Stripe, Ink);
    }

    private static void WriteCoverage(ExcelWorksheet sheet, TimingReportData data, ExcelWorksheet[] tabs)
    {
        // Nine columns, 0–8: the scope link followed by the eight values written by WriteScope.
        Setup(sheet, 9, (0, 38), (1, DetailGroupRow), (3, 30), (8, 18));
        Title(sheet, 8, CoverageName, data.EventName, "Selection uses usable marks, then clock priority, then ClockId.");
        if (data.EventScope is not null) Link(sheet, 4, 0, OverviewName, OverviewName);
        Header(sheet, 6, 0, "Scope", "Clock type", "ClockId", "Device", "Priority", "Finish marks", "Passage marks", "Usable marks", "Selection");
        var row = 7;
        // Captures row, so each scope's clocks are appended below the previous scope's; each scope
        // cell links to that scope's own tab.
        void WriteScope(string name, string tab, TimingReportScope scope)
        {
            foreach (var item in scope.Coverage)
            {
                var clock = item.Clock;
                Body(sheet, row, 8);
                Link(sheet, row, 0, name, tab);
                // The selection column reads "Selected" when the item equals the scope's selected
                // clock for its type, otherwise "No usable data" when it has zero usable marks,
                // and otherwise "Candidate".
                Values(sheet, row++, 1, ClockLabel(clock.Type), clock.Id, clock.Name, clock.Priority,
                    item.Finishes, item.Passages, item.Total,
                    item == scope.Selected(clock.Type) ? "Selected" : item.Total == 0 ? "No usable data" : "Candidate");
            }
        }

        if (data.EventScope is not null) WriteScope("Event total", OverviewName, data.EventScope);
        for (var index = 0; index < tabs.Length; index++)
            WriteScope($"{data.Competitions[index].Schedule:00}  {data.Competitions[index].Name}", tabs[index].Name, data.Competitions[index].Scope);
        FinishTable(sheet, 6, row, 8, 1);
    }

    /// <summary>
    /// For each pair, writes a navy label across four columns on row and the metric names on row +
    /// 1, with blocks placed side by side from start.
    /// </summary>
    private static void PairHeaders(ExcelWorksheet sheet, int row, int start)
    {
        for (var index = 0; index < Pairs.Count; index++)
        {
            var (_, left, right) = Pairs[index];
            var column = start + index * Metrics.Length;
            Band(sheet, row, column, column + Metrics.Length - 1, PairLabel(left, right), Navy, White);
            Header(sheet, row + 1, column, Metrics);
        }
    }

    private static void PairValues(ExcelWorksheet sheet, int row, int start, TimingReportScope scope, int? competitorId = null)
    {
        for (var index = 0; index < Pairs.Count; index++)
            Stats(sheet, row, start + index * Metrics.Length, scope.Statistics(Pairs[index].Pair, competitorId: competitorId));
    }

    private static void Stats(ExcelWorksheet sheet, int row, int start, TimingStatistics statistics)
    {
        // The mode cell is empty when there is no repeated bin, a number for a single mode, and a
        // text list in the current culture for ties, e.g. "0.12 / 0.15".
        object? mode = statistics.Modes.Count switch
        {
            0 => null,
            1 => (double)statistics.Modes[0],
            _ => string.Join(" / ", statistics.Modes.Select(x => x.ToString("0.00", CultureInfo.CurrentCulture)))
        };
        Values(sheet, row, start, statistics.Count, statistics.Mean.HasValue ? (double)statistics.Mean.Value : null, mode,
            statistics.P95.HasValue ? (double)statistics.P95.Value : null);
        sheet.Cells[row, start + 1].Style.NumberFormat = "0.00000";
        sheet.Cells[row, start + 2].Style.NumberFormat = "0.00";
        sheet.Cells[row, start + 3].Style.NumberFormat = "0.00000";
        // Only a text cell listing several modes needs wrapping and a taller row.
        if (statistics.Modes.Count <= 1) return;
        sheet.Cells[row, start + 2].Style.WrapText = true;
        // Allows about 11 characters per line at 300 twentieths of a point each, capped at 8000,
        // and never lowers a height set earlier; an 18-character list gives 2 lines and a height
        // of at least 600.
        var lines = (int)Math.Ceiling(((string?)mode)!.Length / 11d);
        if (lines > 1) sheet.Rows[row].Height = Math.Max(sheet.Rows[row].Height, Math.Min(8000, 300 * lines));
    }

    private static void Time(ExcelCell cell, decimal? seconds)
    {
        // Excel stores times as fractions of a day, so seconds are divided by 86400, and
        // [m]:ss.000 shows total minutes; for example, 83.456 s displays as 1:23.456. A null
        // leaves the cell empty but formatted.
        if (seconds.HasValue) cell.Value = (double)(seconds.Value / 86400m);
        cell.Style.NumberFormat = "[m]:ss.000";
    }

    private static void Setup(ExcelWorksheet sheet, int columns, params (int Index, int Width)[] widths)
    {
        sheet.ViewOptions.ShowGridLines = false;
        // Every column below columns first gets width 14, then the listed widths override it; when
        // indexes repeat, the later entry wins.
        for (var index = 0; index < columns; index++) sheet.Columns[index].SetWidth(14, LengthUnit.ZeroCharacterWidth);
        foreach (var (index, width) in widths) sheet.Columns[index].SetWidth(width, LengthUnit.ZeroCharacterWidth);
    }

    private static void Title(ExcelWorksheet sheet, int last, string title, string subtitle, string detail)
    {
        Band(sheet, 0, 0, last, title, Navy, White);
        // GemBox measures font size and row height in twentieths of a point, so this gives 21 pt
        // text in a 34 pt row.
        sheet.Cells[0, 0].Style.Font.Size = 420;
        sheet.Rows[0].Height = 680;
        Band(sheet, 1, 0, last, subtitle, Pale, Ink);
        Band(sheet, 2, 0, last, detail, Stripe, Ink);
    }

    private static void FinishTable(ExcelWorksheet sheet, int headerRow, int nextRow, int lastColumn, int freezeColumns)
    {
        // Adds an autofilter over the header and data only when at least one data row exists, then
        // freezes everything above the first data row and left of freezeColumns.
        if (nextRow > headerRow + 1) sheet.Cells.GetSubrangeAbsolute(headerRow, 0, nextRow - 1, lastColumn).Filter();
        sheet.Panes = new WorksheetPanes(headerRow + 1, freezeColumns);
    }

    private static void Body(ExcelWorksheet sheet, int row, int lastColumn)
    {
        var style = sheet.Cells.GetSubrangeAbsolute(row, 0, row, lastColumn).Style;
        style.Font.Color = Ink;
        // Even rows are white and odd rows striped, counted by absolute sheet row.
        style.FillPattern.SetSolid(row % 2 == 0 ? White : Stripe);
    }

    private static void Header(ExcelWorksheet sheet, int row, int start, params string[] labels)
    {
        for (var index = 0; index < labels.Length; index++) Band(sheet, row, start + index, start + index, labels[index], Pale, Ink);
    }

    private static void Band(ExcelWorksheet sheet, int row, int first, int last, string text,
        SpreadsheetColor fill, SpreadsheetColor ink)
    {
        var range = sheet.Cells.GetSubrangeAbsolute(row, first, row, last);
        // Single cells are left unmerged; the text goes in the first cell, which is the one Excel
        // shows for a merged range.
        if (first != last) range.Merged = true;
        range.Style.FillPattern.SetSolid(fill);
        range.Style.Font.Color = ink;
        range.Style.Font.Weight = ExcelFont.BoldWeight;
        sheet.Cells[row, first].Value = text;
    }

    private static void Values(ExcelWorksheet sheet, int row, int start, params object?[] values)
    {
        // Nulls are skipped so their cells keep what they held, which leaves missing numbers
        // blank.
        for (var index = 0; index < values.Length; index++)
            if (values[index] is not null) sheet.Cells[row, start + index].Value = values[index];
    }

    private static void Link(ExcelWorksheet sheet, int row, int column, string title, string tab)
    {
        var cell = sheet.Cells[row, column];
        cell.Value = title;
        // Builds an internal link in Excel's 'Sheet'!A1 form, doubling any apostrophes inside the
        // quoted tab name.
        cell.Hyperlink.Location = "'" + tab.Replace("'", "''") + "'!A1";
        cell.Hyperlink.IsExternal = false;
        cell.Style.Font.Color = Teal;
        cell.Style.Font.UnderlineStyle = UnderlineStyle.Single;
    }

    private static string CompetitionName(TimingCompetition competition, ISet<string> used)
    {
        var name = $"{competition.Schedule:00} {competition.Name}";
        // Control characters, apostrophes and the characters Excel forbids in sheet names become
        // spaces, and the result is then cut to Excel's 31-character limit.
        name = new(name.Select(x => char.IsControl(x) || "[]:*?/\\'".Contains(x) ? ' ' : x).ToArray());
        name = name.Trim();
        var result = name[..Math.Min(name.Length, 31)].TrimEnd();
        var number = 2;
        // On a case-insensitive clash, a numbered suffix is added and the base is shortened so the
        // total stays within 31 characters; for example, a second "05 500m Men" becomes "05 500m
        // Men (2)".
        while (!used.Add(result))
        {
            var suffix = $" ({number})";
            result = name[..Math.Min(name.Length, 31 - suffix.Length)].TrimEnd() + suffix;
            number++;
        }

        return result;
    }

    /// <summary>
    /// An optical left side is labelled "Optical BOTH", matching the matrix row of that name.
    /// </summary>
    private static string PairLabel(ClockTypes left, ClockTypes right) =>
        (left == ClockTypes.Optical ? "Optical BOTH" : ClockLabel(left)) + " vs " + ClockLabel(right);

    /// <summary>
    /// Uses the enum name, except for two clock types that get friendlier labels.
    /// </summary>
    private static string ClockLabel(ClockTypes type) => type switch
    {
        ClockTypes.Photofinish => "PhotoFinish",
        ClockTypes.Competition => "Competition clock",
        _ => type.ToString()
    };

    /// <summary>
    /// Column order as written by Stats: N, mean, mode, P95.
    /// </summary>
    private static readonly string[] Metrics = ["N", "Mean (s)", "Mode (s)", "P95 (s)"];
    /// <summary>
    /// OpticalPairs is initialised from Pairs, so Pairs must stay declared above it, because static
    /// fields initialise in text order.
    /// </summary>
    private static readonly IReadOnlyList<(TimingPair Pair, ClockTypes Left, ClockTypes Right)> Pairs = TimingReportScope.Pairs;
    private static readonly (TimingPair Pair, ClockTypes Left, ClockTypes Right)[] OpticalPairs =
        Pairs.Where(x => x.Left == ClockTypes.Optical).ToArray();
    private static readonly SpreadsheetColor Navy = FromArgb(22, 43, 67);
    private static readonly SpreadsheetColor Teal = FromArgb(18, 100, 103);
    private static readonly SpreadsheetColor Pale = FromArgb(231, 241, 246);
    private static readonly SpreadsheetColor White = FromArgb(255, 255, 255);
    private static readonly SpreadsheetColor Ink = FromArgb(24, 42, 60);
    private static readonly SpreadsheetColor Stripe = FromArgb(246, 249, 252);
}
