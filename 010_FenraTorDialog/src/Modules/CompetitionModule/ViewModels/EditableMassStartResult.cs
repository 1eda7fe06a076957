/*
 * Wraps one mass-start draw row for grid editing. Each property reads and writes a field of the
 * shared MassStartResultData. Change callbacks keep CNR, Competitor and Skater consistent with
 * each other. Choosing a competitor fills in CNR and Skater, while choosing a skater or entering a
 * CNR clears the other, and Country follows whichever skater is set.
 */
using Prism.Mvvm;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Abstract;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

public class EditableMassStartResult : EditableBase<MassStartResultData>
{
    private bool _isValid;

    /// <summary>
    /// Rows built with this constructor keep IsValid at its default of false until something sets
    /// it.
    /// </summary>
    public EditableMassStartResult()
    { }

    public EditableMassStartResult(MassStartResultData initialValues)
        : base(initialValues)
    {
        IsValid = true;
    }

    public override void StoreChanges(MassStartResultData changes)
    {
    }

    public int ResultId => EditableData.ResultId;

    public int StartNumber
    {
        get => EditableData.StartNumber;
        set => SetProperty(ref EditableData.StartNumber, value);
    }

    public int CapNumber
    {
        get => EditableData.CapNumber;
        set => SetProperty(ref EditableData.CapNumber, value);
    }

    public int? CNR
    {
        get => EditableData.CNR;
        set => SetProperty(ref EditableData.CNR, value, () => { EditableData.Skater = null; });
    }

    public string Country => EditableData.Skater?.Country?.Code ?? "";


    public IndividualCompetitor Competitor
    {
        get => EditableData.Competitor;
        // The callback writes CNR and Skater straight to the backing data instead of through their
        // setters. Those setters' own callbacks would clear each other, so the change notices are
        // raised here by hand.
        set => SetProperty(ref EditableData.Competitor, value,
            () =>
            {
                if (value != null)
                {
                    EditableData.CNR = value.CNR;
                    EditableData.Skater = value.Skater;
                }
                else
                {
                    EditableData.CNR = null;
                    EditableData.Skater = null;
                }

                RaisePropertyChanged(nameof(CNR));
                RaisePropertyChanged(nameof(Skater));
                RaisePropertyChanged(nameof(Country));
            });
    }

    public Skater Skater
    {
        get => EditableData.Skater;
        set => SetProperty(ref EditableData.Skater, value, () => { EditableData.CNR = null; RaisePropertyChanged(nameof(CNR)); RaisePropertyChanged(nameof(Country)); });

    }

    public bool IsValid
    {
        get => _isValid;
        set => SetProperty(ref _isValid, value);
    }
}
