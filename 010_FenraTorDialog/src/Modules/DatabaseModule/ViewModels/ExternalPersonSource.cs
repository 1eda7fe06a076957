/*
 * Its two values select which external person source is used.
 */
namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

public enum ExternalPersonSource
{
    SpeedSkatingResults,
    SpeedSkatingNews
}
