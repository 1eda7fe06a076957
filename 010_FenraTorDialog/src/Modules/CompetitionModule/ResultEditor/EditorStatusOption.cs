/*
 * Supplies the editor's status choices, with translated names for no status and Finished and short
 * codes for the rest, plus a resource lookup that returns the key itself when no text exists.
 */
using System.Resources;
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure.ResultEditing;
using Strings = FenraTor.Dialog.Resources.I18N.Strings;

namespace FenraTor.Dialog.Modules.CompetitionModule.ResultEditor;

public sealed class EditorStatusOption(ResultStatus? value) {
    public ResultStatus? Value { get; } = value;
    public string Name => Value is null ? EditorText.Get("ResultEditorNoStatus") : Value == ResultStatus.Finished ? EditorText.Get("ResultEditorFinished") : BaseResultEntity.StatusShortCodes[Value.Value];
}

internal static class EditorText {
    private static readonly ResourceManager Resources = new(typeof(Strings));
    public static string Get(string key) => Resources.GetString(key) ?? key;
}
