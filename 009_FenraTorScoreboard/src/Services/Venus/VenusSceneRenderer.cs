using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Port.Concrete.Protocols.Scg;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.Models;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.Services.Venus;

internal sealed class VenusSceneRenderer
{
    /// <summary>
    /// Pads then cuts from the left: Left("ABCDE", 3) is "ABC" and Left(null, 3) is three spaces.
    /// </summary>
    private static string Left(string? text, int length) => (text ?? "").PadRight(length)[..length];
    /// <summary>
    /// Keeps the last characters: Right("12345", 3) is "345" and Right("7", 2) is " 7".
    /// </summary>
    private static string Right(string? text, int length) { var value = (text ?? "").PadLeft(length); return value[^length..]; }
    public VenusFrame Render(SceneNames scene, ViewModel? viewModel)
    {
        // Lines the scene does not fill stay blank.
        var lines = Enumerable.Repeat(new string(' ', 40), 9).ToArray();
        var timing = VenusFrame.Clear.TimingText;
        switch (scene, viewModel)
        {
            case (SceneNames.Draw, DrawViewModel draw):
            {
                lines[0] = Left(draw.CompetitionTitle, 40);
                var row = 1;
                foreach (var group in draw.DrawCollectionView.Cast<DrawRow>().GroupBy(x => x.StartNumber).Take(4))
                {
                    for (var lane = 0; lane < 2; lane++)
                    {
                        var entry = group.FirstOrDefault(x => (int)x.Armband % 2 == lane);
                        if (entry is not null)
                            lines[row + lane] = Left(Right(lane == 0 ? entry.StartNumber.ToString() : "", 2) + " " + (entry.IsTeam ? lane == 0 ? "F" : "C" : lane == 0 ? "I" : "O") + " " + Left(entry.IsTeam ? entry.Name : entry.ShortName, 24) + " " + entry.LocationCode, 40);
                    }
                    row += 2;
                }
                break;
            }
            case (SceneNames.Results, ResultsViewModel results):
            {
                lines[0] = Left(results.CompetitionTitle, 40);
                var row = 1;
                foreach (var item in results.ResultsCollectionView.Cast<ResultListItem>().Take(8))
                    lines[row++] = Left(Right(item.Rank?.ToString(), 2) + Left(" " + item.ShortName, 15) + Right(item.TimeDisplayValue + " ", 9) + Right(item.SecondaryDisplayValue, 8) + " " + Left(item.LocationCode, 3), 40);
                break;
            }
            case (SceneNames.Timing, TimingViewModel race):
            {
                lines[0] = Left(race.CompetitionTitle, 40);
                // Only armbands 0 to 3 are shown, and any armband 2 or 3 switches to the four-lane
                // team layout.
                var rows = race.Races.Cast<RaceRow>().Where(x => (int)x.Armband < 4).ToArray();
                var team = rows.Any(x => (int)x.Armband >= 2);
                var timingText = new string(' ', 49).ToCharArray();
                void Timing(RaceRow row, int main, int column)
                {
                    // A penalty adds a trailing space, so the right-aligned time moves one column
                    // left.
                    var time = Right((row.ShowPassing ? row.PassingTime.ToDisplayTime() : row.RunningTimeDisplayValue) + (row.RunningTimeStatus == ScgRunningTimeStatus.Penalty && !row.ShowPassing ? " " : ""), 8);
                    time.CopyTo(0, timingText, column, 8);
                    // 26 characters of start number, lane letter, name and location, then the
                    // 8-character time and 6 characters of lap rank, make 40.
                    lines[main] = Left(Right(row.StartNumber.ToString(), 2) + " " + ((int)row.Armband % 2 == 0 ? "I" : "O") + " " + Left(row.Name, 14) + " " + Left(row.LocationCode, 3), 26) + time + Left(row.LapRankDisplayValue, 6);
                    lines[main + 1] = Left(Left("     " + row.DistanceDisplayValue + "   " + row.LapTimeDisplayValue, 26) + Right(row.TimeBehindDisplayValue, 8), 40);
                }
                foreach (var row in rows)
                {
                    var lane = (int)row.Armband;
                    var main = team ? 1 + lane * 2 : lane == 0 ? 5 : 7;
                    var column = team ? 7 + lane * 8 : lane == 0 ? 31 : 15;
                    Timing(row, main, column);
                }
                if (!team && race.ShowComparison && race.Reference is { } reference)
                {
                    lines[2] = Left("     " + Left(reference.Name?.ToUpperInvariant(), 14) + " " + Left(reference.CountryCode, 3), 40);
                    var target = string.IsNullOrEmpty(reference.Name) ? "" : reference.TargetLabel + "   " + reference.LapTimeDisplayValue;
                    lines[3] = Left(Left("     " + target, 26) + Right(reference.PassageTimeDisplayValue, 8), 40);
                }
                timing = new string(timingText);
                break;
            }
            default: return VenusFrame.Clear;
        }
        // Main text is the nine lines joined with no separators, 360 characters.
        return new(string.Concat(lines), timing);
    }
}
