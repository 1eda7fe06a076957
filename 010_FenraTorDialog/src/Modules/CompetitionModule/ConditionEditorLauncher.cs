/*
 * Opens the condition-list dialog for one competition, but only after confirming in the database
 * that the pair of ids exists. A DbContext from the app context is queried and disposed before any
 * dialog appears. If no Competition row matches, the call returns silently. Otherwise the dialog
 * gets a localized title and both ids as parameters.
 */
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Resources.I18N;
using FenraTor.Infrastructure.CompetitionInformation;
using FenraTor.Infrastructure.Interfaces;
using System.Linq;

namespace FenraTor.Dialog.Modules.CompetitionModule
{
    /// <summary>
    /// IConditionEditorLauncher の Dialog プロジェクト実装。
    /// ConditionListViewViewModel を Prism の DialogService 経由で開き、
    /// 「参加条件を編集」ボタンのクリックに応答する。
    /// </summary>
    public sealed class ConditionEditorLauncher : IConditionEditorLauncher
    {
        private readonly IAppContext _app;
        private readonly IDialogService _dialogs;

        public ConditionEditorLauncher(IAppContext app, IDialogService dialogs)
        {
            _app = app;
            _dialogs = dialogs;
        }

        public void Open(int eventId, int competitionId)
        {
            // 念のためここでも存在チェックして弾く（呼び出し側の取り違え事故の二重防衛）。
            using (var ctx = _app.GetDbContext())
            {
                // Both ids must match on the same row, so eventId 3 with competitionId 7 is
                // rejected if that competition belongs to another event.
                var exists = ctx.Set<Competition>().Any(c =>
                    c.EventId == eventId && c.CompetitionId == competitionId);
                if (!exists) return;
            }

            // The name must match a view registered with Prism's dialog service; the null callback
            // means the dialog's result is ignored.
            _dialogs.ShowDialog("ConditionListView", new DialogParameters
            {
                { "title", new System.Resources.ResourceManager(typeof(Strings)).GetString("ConditionsWindowTitle") },
                { "eventId", eventId },
                { "competitionId", competitionId },
            }, null);
        }
    }
}
