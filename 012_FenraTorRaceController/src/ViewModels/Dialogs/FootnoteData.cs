/*
 * Pairs a footnote code with its description; both fields are internal to the assembly.
 */
namespace FenraTor.RaceController.ViewModels.Dialogs
{
    public struct FootnoteData
    {
        internal string Code;
        internal string Description;
    }
}
