/*
 * Tests that result upload brings the server's result list in line with the local one. It reads
 * the server list, deletes the results only the server has, updates the shared ones and creates
 * the local-only ones, all against a local HTTP stub that records each call.
 */
using FenraTor.API.Client;
using FenraTor.API.Model;
using FenraTor.ImportExport.Services;
using FenraTor.Tests.API;

namespace FenraTor.Tests.ImportExport;

public class ResultUploadTests
{
    [Fact]
    public async Task Synchronize_DeletesServerOnly_UpdatesShared_CreatesLocalOnly()
    {
        // GET returns server results F1 and F9, and every other call succeeds.
        using var api = new LocalApi(call => call.Method == "GET"
            ? (200, "[{\"competitor\":\"F1\",\"reskate\":0},{\"competitor\":\"F9\",\"reskate\":0}]")
            : (200, call.Method == "DELETE" ? "{}" : "[]"));
        var service = new ResultUploadService(() => null, new ResultApiClient("tok", api.BaseUrl));

        var count = await service.SynchronizeAsync("ISU1", 3,
            [new ApiIndividualResult { Competitor = "F1", Armband = "white" }, new ApiIndividualResult { Competitor = "F2", Armband = "red" }],
            new ApiIndividualResultComparer());

        const string path = "/timing/events/ISU1/competitions/3/results/";
        // The 3 counts one delete (F9), one update (F1) and one create (F2).
        Assert.Equal(3, count);
        Assert.Equal(new[] { ("GET", path), ("DELETE", path + "F9/"), ("PUT", path), ("POST", path) },
            api.Calls.Select(c => (c.Method, c.PathAndQuery)));
        // The PUT carries only the shared F1, and the POST carries only the new F2.
        Assert.Contains("\"F1\"", api.Calls[2].Body);
        Assert.DoesNotContain("\"F2\"", api.Calls[2].Body);
        Assert.Contains("\"F2\"", api.Calls[3].Body);
    }
}
