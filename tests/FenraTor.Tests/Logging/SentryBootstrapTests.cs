/*
 * Checks SentryBootstrap.ScrubEvent. The user keeps only id, username and the Customer entry, and
 * server name and request URL are cleared. Credential-like extras are blanked, including values
 * nested inside JSON extras, and the caller's own JObject stays unchanged.
 */
using FenraTor.Logging;
using Newtonsoft.Json.Linq;
using Sentry;

namespace FenraTor.Tests.Logging;

public class SentryBootstrapTests
{
    [Fact]
    public void ScrubEventKeepsOnlyIdUsernameAndCustomer_AndDropsMachineAndRequestData()
    {
        var user = new SentryUser { Id = "42", Username = "timer", Email = "timer@example.org", IpAddress = "127.0.0.1" };
        user.Other["Customer"] = "club";
        user.Other["Phone"] = "0123";
        var sentryEvent = new SentryEvent { User = user, ServerName = "TIMING-PC", Request = new SentryRequest { Url = "http://127.0.0.1/?token=1" } };

        var scrubbed = SentryBootstrap.ScrubEvent(sentryEvent);

        // Email and IP address are dropped even though the user had both.
        Assert.Equal(("42", "timer", null, null), (scrubbed.User.Id, scrubbed.User.Username, scrubbed.User.Email, scrubbed.User.IpAddress));
        // Other user entries such as Phone are removed, and only Customer survives.
        Assert.Equal(new Dictionary<string, string> { ["Customer"] = "club" }, scrubbed.User.Other);
        Assert.Null(scrubbed.ServerName);
        // Sentry hands back an empty request once it is cleared.
        Assert.Null(scrubbed.Request.Url);
    }

    [Fact]
    public void CredentialExtrasAreBlanked_AtAnyDepthOfJsonExtras()
    {
        var settings = JObject.Parse("""{"Server":{"ConnectionString":"Server=.;Password=x","Port":1433},"apitoken":"t"}""");
        var sentryEvent = new SentryEvent();
        // DbPassword is nulled while PasswordHint keeps its value, so containing the word password
        // is not enough on its own to blank a key.
        sentryEvent.SetExtra("DbPassword", "secret");
        sentryEvent.SetExtra("PasswordHint", "hint");
        sentryEvent.SetExtra("Settings", settings);

        var extra = SentryBootstrap.ScrubEvent(sentryEvent).Extra;

        Assert.Null(extra["DbPassword"]);
        Assert.Equal("hint", extra["PasswordHint"]);
        var filtered = (JObject)extra["Settings"];
        Assert.Equal("[Filtered]", (string)filtered["Server"]["ConnectionString"]);
        Assert.Equal("[Filtered]", (string)filtered["apitoken"]);
        // Values that are not credentials, such as the nested Port, pass through unchanged.
        Assert.Equal(1433, (int)filtered["Server"]["Port"]);
        // The original settings object still holds its token, so the scrub works on a copy.
        Assert.Equal("t", (string)settings["apitoken"]);
    }
}
