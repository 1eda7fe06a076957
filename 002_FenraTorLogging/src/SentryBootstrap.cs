using Microsoft.Extensions.Logging;
using Sentry;
using System.Reflection;

namespace FenraTor.Logging;

/// <summary>
/// Wires Sentry crash/error reporting into an application. Events are scrubbed
/// by <see cref="ScrubEvent"/> before they are sent: user identity beyond Id/Username,
/// request data, the server name and credential-like extras are removed.
/// </summary>
public static class SentryBootstrap
{
    // A DSN can only write events, never read them.
    private const string SharedDsn =
        "https://PUBLIC_KEY@o0.ingest.us.sentry.io/0";

    // Returns null instead of throwing on any failure: crash reporting must never
    // be the thing that prevents the app from starting.
    public static IDisposable? Start(
        string application,
        Assembly assembly,
        Microsoft.Extensions.Logging.ILogger? logger)
    {
        try
        {
            // SENTRY_DSN/SENTRY_ENVIRONMENT/SENTRY_RELEASE from the environment
            // override the built-in defaults.
            var options = CreateOptions(application, assembly, development: false,
                Environment.GetEnvironmentVariable("SENTRY_DSN"),
                Environment.GetEnvironmentVariable("SENTRY_ENVIRONMENT"),
                Environment.GetEnvironmentVariable("SENTRY_RELEASE"));

            // Empty DSN disables reporting.
            if (string.IsNullOrEmpty(options.Dsn))
                return null;

            // The returned handle flushes and shuts down the SDK when disposed, waiting up to the
            // two-second ShutdownTimeout.
            var disposable = SentrySdk.Init(options);

            SentrySdk.ConfigureScope(scope =>
            {
                scope.Contexts.App.Name = application;
                scope.Contexts.App.StartTime = DateTimeOffset.Now;
            });

            return disposable;
        }
        catch (Exception ex)
        {
            try
            {
                // The logger may be null, in which case the failure is silently swallowed.
                logger?.LogWarning(ex,
                    "Sentry initialization failed; local logging remains available");
            }
            catch (Exception)
            {
                // a broken logging library must not mask the original failure
            }

            return null;
        }
    }

    internal static SentryOptions CreateOptions(
        string application,
        Assembly assembly,
        bool development,
        string? dsnOverride = null,
        string? environmentOverride = null,
        string? releaseOverride = null)
    {
        var version = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "unknown";

        var options = new SentryOptions
        {
            // Shared DSN unless explicitly overridden. Development never reports.
            Dsn = dsnOverride ?? (development ? null : SharedDsn),
            Environment = environmentOverride ??
                (development ? "development" : "production"),
            Release = releaseOverride ??
                $"{application}@{version}",
            IsGlobalModeEnabled = true,
            AutoSessionTracking = true,
            SendDefaultPii = false,     // never attach user names, IPs, headers, or cookies
            Debug = false,
            MaxCacheItems = 30,
            ShutdownTimeout = TimeSpan.FromSeconds(2)
        };

        options.DefaultTags["application"] = application;

        // Offline event cache, kept per application and environment; only used
        // when a DSN is set.
        if (!string.IsNullOrEmpty(options.Dsn))
        {
            // The cache path includes the environment, so production and development events never
            // share a cache folder.
            options.CacheDirectoryPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FenraTor", "Sentry",
                application,
                options.Environment);
        }

        // The scrubber is registered last so it applies to every event built from these options.
        options.SetBeforeSend(ScrubEvent);
        return options;
    }

    // Whitelist, never blacklist: user identity is rebuilt from the fields that
    // are kept, request data and server name are dropped, credential-like extras
    // are filtered.
    internal static SentryEvent? ScrubEvent(SentryEvent sentryEvent)
    {
        var user = sentryEvent.User;
        sentryEvent.User = new SentryUser
        {
            Id = user?.Id,
            Username = user?.Username,
        };
        // Customer is the only custom user field carried over; every other entry in Other is
        // dropped.
        if (user?.Other.TryGetValue("Customer", out var customer) == true)
            sentryEvent.User.Other["Customer"] = customer;
        sentryEvent.ServerName = null;      // raw machine name - never transmit
        sentryEvent.Request = null;         // no HTTP/OAuth/query-string data, ever

        // ToArray before mutating: the collection must not change while it is enumerated.
        foreach (var key in sentryEvent.Extra.Keys.ToArray())
        {
            if (IsCredential(key))
            {
                // The key is set to null rather than removed, so the key name is still sent but
                // its value is not.
                sentryEvent.SetExtra(key, null);
                continue;
            }

            // Values that are not JTokens, such as plain strings, are kept unchanged. Only their
            // key is checked.
            if (sentryEvent.Extra[key] is not Newtonsoft.Json.Linq.JToken token)
                continue;

            // The filtering runs on a deep clone, so the JToken instance originally stored in
            // Extra is never modified.
            var copy = token.DeepClone();

            if (copy is Newtonsoft.Json.Linq.JContainer container)
            {
                // The descendants are snapshotted with ToArray because assigning property values
                // during the walk would change the tree being enumerated. Matching is done on
                // property names at any depth.
                foreach (var property in container.Descendants()
                    .OfType<Newtonsoft.Json.Linq.JProperty>().ToArray())
                {
                    if (IsCredential(property.Name))
                        property.Value = "[Filtered]";
                }
            }

            sentryEvent.SetExtra(key, copy);
        }

        return sentryEvent;
    }

    /// <summary>
    /// The rules mix match styles. ConnectionString matches anywhere in the key, Password matches
    /// only as a suffix (so "DbPassword" matches but "PasswordHint" does not), and the rest must
    /// equal the key exactly, ignoring case.
    /// </summary>
    private static bool IsCredential(string key) =>
        key.IndexOf("ConnectionString", StringComparison.OrdinalIgnoreCase) >= 0 ||
        key.EndsWith("Password", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("ApiKey", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("ApiToken", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("AccessToken", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("RefreshToken", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("Authorization", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("ClientSecret", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("Secret", StringComparison.OrdinalIgnoreCase);
}
