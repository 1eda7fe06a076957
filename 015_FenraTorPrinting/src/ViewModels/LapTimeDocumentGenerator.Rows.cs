// The rows part of LapTimeDocumentGenerator. Results of one pair (start number) and
// quartet (armband / 2) share a row; an even armband is the inner lane (individual) or finish side (team). A
// mass-start skater has a row of their own on the inner side.
using System.Globalization;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Extensions;

namespace FenraTor.Printing.ViewModels;

public sealed partial class LapTimeDocumentGenerator
{
    private List<IndividualResultRow> GetIndividualResults(IOrderedQueryable<Result> queryable, Competition competition) =>
        GetRows<IndividualResultRow>(queryable.Cast<IndividualResult>().ToList().Select(x => ((Result)x, x.ArmbandDbValue)), competition, FillSkater);

    /// <summary>One row per skater, on the inner side: each result gets a quartet of its own.</summary>
    private List<IndividualResultRow> GetMassStartResults(IOrderedQueryable<Result> queryable, Competition competition) =>
        GetRows<IndividualResultRow>(queryable.Cast<MassStartResult>().ToList().Select((x, i) => ((Result)x, i * 2)), competition, FillSkater);

    private static string FillSkater(IndividualResultRow row, Result result, bool inner)
    {
        var skater = ((IndividualCompetitor)result.Competitor).Skater;
        if (inner) (row.InnerFirstName, row.InnerLastName, row.InnerClub) = (skater.FirstName, skater.LastName, skater.Club);
        else (row.OuterFirstName, row.OuterLastName, row.OuterClub) = (skater.FirstName, skater.LastName, skater.Club);
        return skater.Country?.Code;
    }

    private List<TeamResultRow> GetTeamResults(IOrderedQueryable<Result> queryable, Competition competition) =>
        GetRows<TeamResultRow>(queryable.Cast<TeamResult>().ToList().Select(x => ((Result)x, x.ArmbandDbValue)), competition,
            (row, result, inner) =>
            {
                var team = (TeamCompetitor)result.Competitor;
                if (inner) row.InnerTeamName = team.Name;
                else row.OuterTeamName = team.Name;
                return team.Country?.Code;
            });

    /// <summary>
    /// Lap rows follow the lap numbers of both sides, then a finish row with the final time and rank. A lap's
    /// rank is its lap time's place among all laps of that number in the competition.
    /// </summary>
    private List<TRow> GetRows<TRow>(IEnumerable<(Result Result, int Armband)> results, Competition competition,
        Func<TRow, Result, bool, string> fill) where TRow : ResultRow, new()
    {
        var list = results.ToList();
        var precision = _appContext.LapTimePrecision;
        var lapTimes = list.SelectMany(x => x.Result.Laps).GroupBy(x => x.Number)
            .ToDictionary(x => x.Key, x => x.Select(l => l.Time).OrderBy(t => t).ToList());
        var finish = ResourceManager.GetString("Print_LapTimes_Finish");
        var rows = new List<TRow>();
        foreach (var (result, armband) in list)
        {
            var row = rows.FirstOrDefault(x => x.Pair == result.StartNumber && x.QuartetNumber == armband / 2);
            if (row == null)
            {
                row = new TRow { Pair = result.StartNumber, QuartetNumber = armband / 2 };
                rows.Add(row);
            }

            var inner = armband % 2 == 0;
            var country = fill(row, result, inner);
            if (inner) (row.InnerNr, row.InnerCountry) = (result.Competitor.CNR.ToString(), country);
            else (row.OuterNr, row.OuterCountry) = (result.Competitor.CNR.ToString(), country);

            foreach (var lap in result.Laps.OrderBy(x => x.Number))
            {
                var number = lap.Number.ToString("0.#", CultureInfo.InvariantCulture);
                var distance = competition.Distance.TotalDistance is int total
                    ? (Distance.StartDistance(total) + (lap.Number - 1) * Distance.FullLapLength).ToString("0", CultureInfo.InvariantCulture)
                    : "";
                var rank = (lapTimes[lap.Number].IndexOf(lap.Time) + 1).ToString();
                SetLap(row, number, distance, inner, lap.PassageTime.ToDisplayTime(precision), lap.Time.ToDisplayTime(precision), rank);
            }

            if (GetFinalTime(result) is { } finalTime)
                SetLap(row, finish, competition.Distance.TotalDistance?.ToString() ?? "", inner, finalTime, "", result.Rank?.ToString() ?? "");
        }

        foreach (var row in rows)
            row.LapResultRows = row.LapResultRows.OrderBy(x => x.LapNumber == finish)
                .ThenBy(x => decimal.TryParse(x.LapNumber, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0).ToList();
        return rows;
    }

    private static void SetLap(ResultRow row, string number, string distance, bool inner, string interval, string lapTime, string rank)
    {
        var lapRow = row.LapResultRows.FirstOrDefault(x => x.LapNumber == number);
        if (lapRow == null)
        {
            lapRow = new LapResultRow { LapNumber = number, LapDistance = distance };
            row.LapResultRows.Add(lapRow);
        }

        if (inner) (lapRow.InnerIntervalTime, lapRow.InnerLapTime, lapRow.InnerLapRank) = (interval, lapTime, rank);
        else (lapRow.OuterIntervalTime, lapRow.OuterLapTime, lapRow.OuterLapRank) = (interval, lapTime, rank);
    }
}
