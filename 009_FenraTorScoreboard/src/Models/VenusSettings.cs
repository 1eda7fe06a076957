/*
 * Immutable connection settings for Venus output, made up of an enabled flag, an IP address and
 * two ports. The record supplies defaults, validation and tolerant loading from JSON.
 */
using Newtonsoft.Json.Linq;

namespace FenraTor.Scoreboard.Models;

public sealed record VenusSettings(bool Enabled, string IpAddress, int MainPort, int TimingPort)
{
    public static VenusSettings Default { get; } = new(
        Enabled: false,
        IpAddress: "192.168.1.145",
        MainPort: 7123,
        TimingPort: 7124);

    /// <summary>
    /// Valid only when the address parses as IPv4 or IPv6 and both ports lie between 1 and 65535,
    /// so port 0 or 70000 fails.
    /// </summary>
    public bool IsValid
    {
        get
        {
            if (!global::System.Net.IPAddress.TryParse(IpAddress, out _)) return false;
            if (MainPort is < 1 or > 65535) return false;
            if (TimingPort is < 1 or > 65535) return false;
            return true;
        }
    }

    public static VenusSettings FromJson(JToken token)
    {
        var data = token as JObject;

        // Only a JSON integer is accepted, so a MainPort given as the string "8000" keeps 7123.
        // The function reads data, which is null-checked before any call.
        int ReadPort(string key, int fallback) => data[key] is { Type: JTokenType.Integer }
            && int.TryParse(data[key]!.ToString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;

        // A token that is not an object returns Default. Otherwise each field falls back to its
        // default when it is missing or has the wrong type, and Enabled then becomes false.
        if (data is null) return Default;
        return new VenusSettings(
            Enabled: data["Enabled"] is { Type: JTokenType.Boolean } && data["Enabled"]!.Value<bool>(),
            IpAddress: data["IpAddress"] is { Type: JTokenType.String } ? data["IpAddress"]!.Value<string>() : Default.IpAddress,
            MainPort: ReadPort("MainPort", Default.MainPort),
            TimingPort: ReadPort("TimingPort", Default.TimingPort));
    }
}
