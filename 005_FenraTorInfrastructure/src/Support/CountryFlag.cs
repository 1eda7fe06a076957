namespace FenraTor.Infrastructure.Support;

/// <summary>
/// Maps federation codes to the code used for flag assets.
/// </summary>
public static class CountryFlag
{
    /// <summary>
    /// Other codes pass through unchanged; a null input is returned as null, since ! only silences
    /// the nullable warning.
    /// </summary>
    public static string GetCode(string? countryCode) =>
        countryCode is "AIN1" or "AIN2" ? "AIN" : countryCode!;
}
