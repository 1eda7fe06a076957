/*
 * Lets the result editor ask the user, asynchronously, how to handle unsaved changes and whether
 * to recalculate, rebase or replace source edits.
 */
using System.Threading.Tasks;

namespace FenraTor.Dialog.Modules.CompetitionModule.ResultEditor;

public enum EditorDirtyChoice { Cancel, Save, Discard }
public enum EditorOrder { Rank, Cnr, StartOrder }

public interface IResultEditorInteraction
{
    Task<EditorDirtyChoice> ResolveDirtyAsync();
    Task<bool> ConfirmRecalculateAsync(bool isMaster, FenraTor.Infrastructure.ResultEditing.EditorSessionState sessionState, string selectedResultName = null);
    Task<bool> ConfirmRebaseAsync();
    Task<bool> ConfirmReplaceSourceEditsAsync();
}
