/*
 * Three extra timing options with explicit values, so the default value 0 is TopFive, not None.
 */
namespace FenraTor.Scoreboard.Models
{
    public enum TimingExtraInformation
    {
        TopFive = 0,
        Comparison = 1,
        None = 2
    }
}
