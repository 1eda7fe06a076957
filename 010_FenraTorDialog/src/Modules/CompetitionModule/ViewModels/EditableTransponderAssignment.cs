using Prism.Mvvm;
using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

/// <summary>
/// One row of the transponder assignment grid: a competitor, picked by CNR, and a transponder,
/// picked by its id such as "042L". AssignTransponderValidationRule links the entities once the
/// typed values are valid.
/// </summary>
public class EditableTransponderAssignment : BindableBase
{
    private int? _cnr;
    private string _transponderId;
    private IndividualCompetitor _competitor;
    private Transponder _transponder;

    public int? CNR
    {
        get => _cnr;
        set
        {
            if (!SetProperty(ref _cnr, value)) return;
            // A new number unlinks the competitor until validation finds the one it names.
            if (_competitor != null && _competitor.CNR != value) Competitor = null;
        }
    }

    public string TransponderId
    {
        get => _transponderId;
        set
        {
            if (!SetProperty(ref _transponderId, value?.Trim().ToUpperInvariant())) return;
            if (_transponder != null && _transponder.TransponderId != _transponderId) Transponder = null;
        }
    }

    public IndividualCompetitor Competitor
    {
        get => _competitor;
        set
        {
            if (!SetProperty(ref _competitor, value)) return;
            if (value != null) CNR = value.CNR;
            RaisePropertyChanged(nameof(Name));
        }
    }

    public Transponder Transponder
    {
        get => _transponder;
        set
        {
            if (!SetProperty(ref _transponder, value)) return;
            if (value != null) TransponderId = value.TransponderId;
            RaisePropertyChanged(nameof(Code));
        }
    }

    public string Name => _competitor?.Skater?.FullName;

    public string Code => _transponder?.Code;

    /// <summary>True when both ends are linked, so the row can be stored.</summary>
    public bool IsComplete => _competitor != null && _transponder != null;
}
