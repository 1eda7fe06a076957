/*
 * Checks that the competition information provider exposes the snapshot returned by its loader
 * while event 1 and competition 2 are selected. It must drop that snapshot without reporting an
 * error once both selections are cleared.
 */
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.CompetitionInformation;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Tests.Infrastructure;

public class CompetitionInformationProviderTests
{
    [Fact]
    public void ClosingTheEvent_ClearsTheSnapshot_WithoutAnError()
    {
        var app = Fake.Of<IAppContext>(("SelectedEvent", new Event { EventId = 1 }),
            ("SelectedCompetition", new Competition { EventId = 1, CompetitionId = 2 }));
        // The snapshot's event and competition ids, 1 and 2, match the selections in the fake
        // context, so the provider should accept it as current.
        var snapshot = new CompetitionInformationSnapshot(1, 2, "Event", null, 0, "Track", "NED", false, null, null, null,
            default, default, default, null, false, null, null, null, null, null);
        var errors = new List<Exception>();
        var provider = new CompetitionInformationProvider(app,
            Fake.Of<ICompetitionInformationLoader>(("LoadAsync", Task.FromResult(snapshot))), reportError: errors.Add);
        // The loader's task is already complete, so the snapshot is expected straight after
        // construction without awaiting anything.
        Assert.Same(snapshot, provider.Current);

        // Clearing both selections is what closing the event leaves behind in the context.
        app.SelectedEvent = null;
        app.SelectedCompetition = null;

        Assert.Null(provider.Current);
        // Every error the provider reports goes through the callback into this list, so clearing
        // must add none.
        Assert.Empty(errors);
    }
}
