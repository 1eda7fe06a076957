/*
 * Lets a view model report, and mark, that its draw changed.
 */
namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

public interface IDrawChanged
{
    bool DrawChanged { get; }
    void SetDrawChanged();
}
