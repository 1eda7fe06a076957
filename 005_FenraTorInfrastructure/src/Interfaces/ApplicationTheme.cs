/*
 * Two theme values; Light is the enum's default zero value.
 */
namespace FenraTor.Infrastructure.Interfaces;

public enum ApplicationTheme
{
    Light,
    Dark
}
