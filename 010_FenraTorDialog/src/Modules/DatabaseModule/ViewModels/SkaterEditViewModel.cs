/*
 * Edits a skater through properties that write straight into the loaded entity and then notify the
 * view. LoadEntity must run first, since it builds the age-category and region choice views that
 * AgeCategory and Region use. Most text setters also refresh whether Save can run, and three
 * private checks cap City, Club and TeamSponsor at 64 characters.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

/// <summary>
/// Edits a <see cref="Skater"/>: the person fields plus API id, activity, age category, region,
/// city, club and team sponsor.
/// </summary>
public class SkaterEditViewModel : PersonEditViewModel<Skater>
{
    public SkaterEditViewModel(IDbContext dbContext, IDialogService dialogService) : base(dbContext, dialogService)
    {
    }

    public override void LoadEntity(object id)
    {
        // The base call sets Entity, and the steps below read Entity, so it has to come first.
        base.LoadEntity(id);
        AgeCategoryCollection = CreateForeignKeyCollection(Entity.AgeCategory);
        var regions = Region.All().ToList();
        RegionCollection = new ListCollectionView(regions);
        // Regions are complex values: the list entry equal to the stored one becomes current.
        RegionCollection.MoveCurrentTo(regions.FirstOrDefault(x => x.Equals(Entity.Region)));
    }

    public ICollectionView AgeCategoryCollection { get; private set; }
    public ICollectionView RegionCollection { get; private set; }

    /// <summary>Empty text unlinks the skater; text that is not a whole number is ignored.</summary>
    public string ApiId
    {
        get => Entity.ApiId?.ToString();
        set
        {
            // For example, "12a" fails TryParse and the stored id stays. Notification still fires,
            // so the view reads the old value back.
            if (string.IsNullOrEmpty(value))
                Entity.ApiId = null;
            else if (int.TryParse(value, out var apiId))
                Entity.ApiId = apiId;
            RaisePropertyChanged();
            Save.RaiseCanExecuteChanged();
        }
    }

    public bool IsActive
    {
        get => Entity.IsActive;
        set
        {
            Entity.IsActive = value;
            RaisePropertyChanged();
        }
    }

    public AgeCategory AgeCategory
    {
        get => Entity.AgeCategory;
        set
        {
            Entity.AgeCategory = value;
            // This keeps the code column in step with the navigation, and a null choice clears
            // both.
            Entity.AgeCategoryCode = value?.Code;
            RaisePropertyChanged();
            Save.RaiseCanExecuteChanged();
        }
    }

    public Region Region
    {
        // Before LoadEntity builds RegionCollection, this falls back to the entity's own value.
        get => (Region)RegionCollection?.CurrentItem ?? Entity.Region;
        set
        {
            // The complex type is replaced rather than changed, a null choice stores no region.
            Entity.Region = value ?? new Region();
            RegionCollection?.MoveCurrentTo(value);
            RaisePropertyChanged();
        }
    }

    public string City
    {
        get => Entity.City;
        set
        {
            Entity.City = value;
            RaisePropertyChanged();
            Save.RaiseCanExecuteChanged();
        }
    }

    public string Club
    {
        get => Entity.Club;
        set
        {
            Entity.Club = value;
            RaisePropertyChanged();
            Save.RaiseCanExecuteChanged();
        }
    }

    public string TeamSponsor
    {
        get => Entity.TeamSponsor;
        set
        {
            Entity.TeamSponsor = value;
            RaisePropertyChanged();
            Save.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// A null City passes, because the null-conditional comparison is false. A 65-character City
    /// returns the too-long message.
    /// </summary>
    private string ValidateCity() => City?.Length > 64 ? ValidationMessages.StringIsTooLong(64, nameof(ValidateCity)) : null;

    private string ValidateClub() => Club?.Length > 64 ? ValidationMessages.StringIsTooLong(64, nameof(ValidateClub)) : null;

    private string ValidateTeamSponsor() => TeamSponsor?.Length > 64 ? ValidationMessages.StringIsTooLong(64, nameof(ValidateTeamSponsor)) : null;
}
