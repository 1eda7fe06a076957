/*
 * Holds short string keys that name external person-ID sources.
 */
namespace FenraTor.DAL.Support
{
    public static class ExternalPersonIdProviders
    {
        public const string SpeedSkatingResults = "ssr";

        public const string SpeedSkatingNews = "ssn";
    }
}
