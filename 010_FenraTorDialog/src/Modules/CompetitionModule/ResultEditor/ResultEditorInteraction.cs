/*
 * Turns the editor's questions into Prism dialogs. The unsaved-changes decision uses a named
 * dialog whose callback result is passed back through a TaskCompletionSource. The other prompts
 * use ShowConfirmationAsync and return true only when the user answers Yes. Titles and messages
 * come from EditorText.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prism.Services.Dialogs;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.ResultEditing;

namespace FenraTor.Dialog.Modules.CompetitionModule.ResultEditor;

public sealed class ResultEditorInteraction : IResultEditorInteraction
{
    private readonly IDialogService _dialogs;
    public ResultEditorInteraction(IDialogService dialogs) => _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));

    public Task<EditorDirtyChoice> ResolveDirtyAsync()
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the dialog's
        // close callback.
        var completion = new TaskCompletionSource<EditorDirtyChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dialogs.ShowDialog("ResultEditorDecisionView",
            new DialogParameters { { "title", EditorText.Get("ResultEditorTitle") }, { "message", EditorText.Get("ResultEditorUnsavedPrompt") } },
            result => completion.TrySetResult(result.Result == ButtonResult.No ? EditorDirtyChoice.Discard
                : result.Result == ButtonResult.Yes ? EditorDirtyChoice.Save : EditorDirtyChoice.Cancel));
        return completion.Task;
    }

    public async Task<bool> ConfirmRecalculateAsync(bool isMaster, EditorSessionState sessionState, string selectedResultName = null)
    {
        // The first paragraph names the selected result if one is given. The second warns
        // according to whether the session is known to be live. For example, a selected result, an
        // unknown live state and a non-master station give three paragraphs.
        var messages = new List<string>
        {
            selectedResultName is null ? EditorText.Get("ResultEditorRecalculatePrompt")
                : string.Format(EditorText.Get("ResultEditorRecalculateSelectedPrompt"), selectedResultName),
            EditorText.Get(sessionState == EditorSessionState.KnownLive
                ? "ResultEditorLiveWarning" : "ResultEditorUnknownLiveWarning")
        };
        if (!isMaster)
            messages.Add(EditorText.Get("ResultEditorNonMasterWarning"));
        // Paragraphs are separated by a blank line, and any answer other than Yes returns false.
        return await _dialogs.ShowConfirmationAsync(string.Join(Environment.NewLine + Environment.NewLine, messages),
            EditorText.Get("ResultEditorTitle")) == ButtonResult.Yes;
    }

    public async Task<bool> ConfirmReplaceSourceEditsAsync() =>
        await _dialogs.ShowConfirmationAsync(EditorText.Get("ResultEditorReplaceSourceEditsPrompt"),
            EditorText.Get("ResultEditorTitle")) == ButtonResult.Yes;

    public async Task<bool> ConfirmRebaseAsync() =>
        await _dialogs.ShowConfirmationAsync(EditorText.Get("ResultEditorRebasePrompt"),
            EditorText.Get("ResultEditorTitle")) == ButtonResult.Yes;
}
