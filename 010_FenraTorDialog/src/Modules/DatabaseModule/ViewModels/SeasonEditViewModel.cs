/*
 * Edits one season through the entity editing base. Each property writes straight through to the
 * loaded Season, raises its change and asks Save to re-check whether it can run. The Validate
 * methods, named after the properties they check, give the name and date-order messages.
 */
using System;
using System.Linq;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Abstract;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

/// <summary>
/// Edits a season: a unique name of at most 32 characters and a start that is not after the end.
/// </summary>
public class SeasonEditViewModel : EntityEditViewModel<Season>
{
    public SeasonEditViewModel(IDbContext dbContext, IDialogService dialogService) : base(dbContext, dialogService)
    {
    }

    public override void LoadEntity(object id)
    {
        // The base loads the entity first; defaults are filled only for a new season whose start
        // is still unset. A new season runs from today to the day before the same date a year
        // later.
        base.LoadEntity(id);
        // A new season starts today and lasts a year unless the user changes it.
        if (IsNewEntity && Entity.Start == default)
        {
            Entity.Start = DateTime.Today;
            Entity.End = DateTime.Today.AddYears(1).AddDays(-1);
        }
    }

    public string Name
    {
        get => Entity.Name;
        set
        {
            Entity.Name = value;
            RaisePropertyChanged();
            // Save's availability follows every change to the name.
            Save.RaiseCanExecuteChanged();
        }
    }

    public DateTime Start
    {
        get => Entity.Start;
        set
        {
            Entity.Start = value;
            RaisePropertyChanged();
            // End is raised too, so its check against Start is shown again when only Start moves.
            RaisePropertyChanged(nameof(End));
            Save.RaiseCanExecuteChanged();
        }
    }

    public DateTime End
    {
        get => Entity.End;
        set
        {
            Entity.End = value;
            RaisePropertyChanged();
            // Start is raised as well, so both date fields show the order check again.
            RaisePropertyChanged(nameof(Start));
            Save.RaiseCanExecuteChanged();
        }
    }

    private string ValidateName()
    {
        // The name must be present, at most 32 characters long and unique. The uniqueness query
        // skips this season's own row, so an unchanged name does not collide with itself.
        if (string.IsNullOrWhiteSpace(Name))
            return ValidationMessages.FieldIsRequired(nameof(ValidateName));
        if (Name.Length > 32)
            return ValidationMessages.StringIsTooLong(32, nameof(ValidateName));
        if (DbContext.Set<Season>().Any(x => x.SeasonId != Entity.SeasonId && x.Name == Name))
            return ValidationMessages.FieldIsUnique(nameof(ValidateName));
        return null;
    }

    /// <summary>
    /// End equal to Start is allowed. The message comes from resources, with a fixed fallback when
    /// the key is missing.
    /// </summary>
    private string ValidateEnd() => End < Start ? ResourceManager.GetString("EndBeforeStart") ?? "End before start" : null;
}
