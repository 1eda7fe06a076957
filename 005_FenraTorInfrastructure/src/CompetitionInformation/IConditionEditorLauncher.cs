/*
 * Declares opening an editor for one event and competition pair.
 */
namespace FenraTor.Infrastructure.CompetitionInformation;

public interface IConditionEditorLauncher
{
    void Open(int eventId, int competitionId);
}
