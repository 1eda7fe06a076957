/*
 * Tests for reading Vitesse JSON files into models. An event file must give one competition class
 * per race type with its start list details, the skaters from all start lists must come out once
 * each, and start list files must accept a missing race list and reject an unknown race type.
 */
using FenraTor.ImportExport.Models.Vitesse;
using FenraTor.ImportExport.Support;

namespace FenraTor.Tests.ImportExport;

public class VitesseReaderTests
{
    /// <summary>
    /// Holds one race of each type: pairs with one incomplete pair, a mass start with helmet
    /// numbers, and a team sprint with only a crossing team.
    /// </summary>
    private const string EventJson = """
        {"info":{"name":"NK Afstanden","start":"2024-01-05","end":"2024-01-07","track":{"location":"Heerenveen","venue":"Thialf"}},
         "skaters":[{"number":1,"familyName":"Doe","givenName":"Jane","country":"NED","male":false,"ageClass":"SA","srId":11}],
         "races":[
          {"type":"pairs","id":1,"distance":500,"gender":"Ladies","startList":[
            {"number":1,"inner":{"number":1},"outer":{"number":2}},{"number":2,"quad":2,"inner":{"number":2}}]},
          {"type":"massstart","id":2,"distance":16,"gender":"Men","startList":[
            {"number":1,"helmet":7,"skater":{"number":3}},{"number":2,"helmet":8,"skater":{"number":2}}]},
          {"type":"teamsprint","id":3,"distance":3,"gender":"Mixed","startList":[
            {"number":1,"crossing":{"number":1,"name":"NED","skaters":[{"number":4},{"number":1}]}}]}]}
        """;

    /// <summary>
    /// Writes the JSON to a temporary file, passes its path to the reader, and deletes the file
    /// even if reading throws.
    /// </summary>
    private static async Task<T> Read<T>(string json, Func<string, Task<T>> reader)
    {
        var path = Path.GetTempFileName();
        try
        {
            await File.WriteAllTextAsync(path, json);
            return await reader(path);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task EventFile_GivesOneCompetitionClassPerRaceType_AndStartListCompetitorsOnce()
    {
        var file = await Read(EventJson, VitesseReader.ReadEventFileAsync);

        Assert.Equal(("NK Afstanden", "Thialf", "SA"), (file.Info.Name, file.Info.Track.Venue, file.Skaters[0].AgeClass));
        var pairs = Assert.IsType<IndividualVitesseCompetition>(file.Races[0]);
        // The second pair has quad 2 and no outer skater.
        Assert.Equal((500, 2, (int?)2, (VitesseSkater)null), (pairs.Distance, pairs.StartList.Count, pairs.StartList[1].Quad, pairs.StartList[1].Outer));
        Assert.Equal(8, Assert.IsType<MassStartVitesseCompetition>(file.Races[1]).StartList[1].Helmet);
        // The team start gives only the crossing team, so finishing stays null.
        Assert.Null(Assert.IsType<TeamVitesseCompetition>(file.Races[2]).StartList[0].Finishing);

        // Across all start lists the numbers are 1, 2, 3, 2, 4 and 1, which give 1 to 4 once each.
        Assert.Equal(new[] { 1, 2, 3, 4 }, VitesseReader.GetStartListCompetitors(file.Races.ToArray()).Select(x => x.Number));
    }

    [Fact]
    public async Task StartListFile_WithoutRaces_AndUnknownRaceType()
    {
        // With no races key the list is null, not empty.
        Assert.Null((await Read("""{"info":{"name":"x"}}""", VitesseReader.ReadStartListFileAsync)).Races);
        // An unknown race type such as relay makes reading throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Read("""{"races":[{"type":"relay","id":1}]}""", VitesseReader.ReadStartListFileAsync));
    }
}
