/*
 * Edit dialog for a team competitor in the selected event. It loads the event's individual
 * competitors for member selection and wraps the entity's members as EditableTeamMember rows. It
 * gives a new team the next CNR and, on save, syncs the TeamMember rows with the edited list.
 * Property setters write straight to Entity and re-query Save. TeamMemberValidationRule sets each
 * row's IsValid, and Save stays disabled until every row is valid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Dialog.Abstract;
using Binding = System.Windows.Data.Binding;
using BindingGroup = System.Windows.Data.BindingGroup;
using ICollectionView = System.ComponentModel.ICollectionView;
using ListCollectionView = System.Windows.Data.ListCollectionView;
using ValidationResult = System.Windows.Controls.ValidationResult;
using ValidationRule = System.Windows.Controls.ValidationRule;
using ValidationStep = System.Windows.Controls.ValidationStep;

namespace FenraTor.Dialog.Modules.EventModule.ViewModels;

public class TeamCompetitorEditViewModel : EntityEditViewModel<TeamCompetitor>
{
    private readonly IAppContext _appContext;
    private readonly List<IndividualCompetitor> _competitors;
    /// <summary>
    /// The backing list for the TeamMembers view. The validation rule, numbering and save all work
    /// on this list.
    /// </summary>
    private readonly List<EditableTeamMember> _teamMembers = new List<EditableTeamMember>();

    public TeamCompetitorEditViewModel(IDbContext dbContext, IAppContext appContext, IDialogService dialogService) : base(dbContext, dialogService)
    {
        _appContext = appContext;

        // Only competitors of the selected event, loaded once at construction.
        _competitors = dbContext.Set<IndividualCompetitor>()
            .Where(x => x.EventId == appContext.SelectedEvent.EventId)
            .ToList();
        TeamMembers = new ListCollectionView(_teamMembers);

        // Copies the country's name into the team name. It is enabled only when a country is set,
        // and the Country setter re-queries it.
        SetTeamNameCommand = new DelegateCommand(() => Name = Country.Name, ()=>Country!=null);

        // The member rows are built each time Entity changes, i.e. after the base class loads it.
        PropertyChanged += (object? sender, PropertyChangedEventArgs args) =>
        {
            if (args.PropertyName == nameof(Entity))
                SetTeamMembers();
        };
    }

    public override void LoadEntity(object? id)
    {
        base.LoadEntity(id);
        // A new team gets the selected event and a CNR one above the highest in that event, or 1
        // for the first team. Existing CNRs 3 and 7 give 8.
        if (IsNewEntity) {
            Entity.EventId = _appContext.SelectedEvent.EventId;
            if (DbContext.Set<TeamCompetitor>().Any(x => x.EventId == Entity.EventId)) {
                Entity.CNR = DbContext.Set<TeamCompetitor>()
                                 .Where(x => x.EventId == Entity.EventId).Max(x => x.CNR) + 1;
            }
            else {
                Entity.CNR = 1;
            }
        }

        // The category choices are all values of the Categories enum.
        CategoryCollection = new ListCollectionView(
            Enum.GetValues(typeof(Categories))
                .Cast<Enum>()
                .ToList());
        CountryCollection = new ListCollectionView(Country.All().ToList());
        // Positions the country view on the entity's current country.
        CountryCollection.MoveCurrentTo(Country);
    }

    public void SetTeamMembers()
    {
        // Each member is wrapped in number order.
        foreach (var teamMember in Entity.Members.OrderBy(x => x.Number))
        {
            _teamMembers.Add(new EditableTeamMember(teamMember));
        }
    }
    
    public ICollectionView CountryCollection { get; set; }
    public ICollectionView CategoryCollection { get; set; }

    /// <summary>
    /// A new view over the same competitor list on every read.
    /// </summary>
    public ICollectionView CompetitorCollection => new ListCollectionView(_competitors);

    public ICollectionView TeamMembers { get; }

    public DelegateCommand SetTeamNameCommand { get; }

    /// <summary>
    /// The setters here write through to Entity and re-query Save so its enabled state follows the
    /// edit.
    /// </summary>
    public int CNR
    {
        get => Entity.CNR;
        set
        {
            Entity.CNR = value;
            RaisePropertyChanged(nameof(CNR));
            Save.RaiseCanExecuteChanged();
        }
    }

    public string? Name
    {
        get => Entity.Name;
        set
        {
            Entity.Name = value;
            RaisePropertyChanged(nameof(Name));
            Save.RaiseCanExecuteChanged();
        }
    }

    public Categories Category
    {
        get => Entity.Category;
        set
        {
            Entity.Category = value;
            RaisePropertyChanged(nameof(Category));
            Save.RaiseCanExecuteChanged();
        }
    }

    public Country? Country
    {
        get => Entity.Country;
        set
        {
            Entity.Country = value;
            RaisePropertyChanged(nameof(Country));
            Save.RaiseCanExecuteChanged();
            SetTeamNameCommand.RaiseCanExecuteChanged();
        }
    }

    public override string Error => null!;

    /// <summary>
    /// Saving also needs every member row to be valid, as last set by TeamMemberValidationRule.
    /// </summary>
    protected override bool CanExecuteSaveCommand()
    {
        return base.CanExecuteSaveCommand() 
            && _teamMembers.All(x=>x.IsValid);
    }

    protected override void SaveToDatabase()
    {
        // Rows with no competitor chosen are removed first, so they are neither saved nor counted
        // as kept.
        _teamMembers.RemoveAll(x => x.Competitor is null);

        var dbSet = DbContext.Set<TeamMember>();
        if (!IsNewEntity)
        {
            // Deletes database members of this team whose ids are no longer in the list. With
            // database ids {4,5,6} and rows 4, 6 and a new one, only 5 is removed.
            var currentMemberIds = dbSet.Where(x => x.TeamCompetitorId == Entity.CompetitorId).Select(x => x.TeamMemberId);

            int[] staleMembersId = currentMemberIds.Except(
                _teamMembers.Select(x => x.TeamMember.TeamMemberId))
              .ToArray();

            dbSet.RemoveRange(dbSet.Where(x => staleMembersId.Any(y => y == x.TeamMemberId)));
        }
        
        // New rows are added; the others are marked modified, so all their fields are written.
        foreach (var teamMember in _teamMembers)
        {
            if (teamMember.IsNew)
            {
                dbSet.Add(teamMember.TeamMember);
            }
            else
            {
                DbContext.Entry(teamMember.TeamMember).State = EntityState.Modified;
            }
        }

        base.SaveToDatabase();
    }

    /// <summary>
    /// Returns null when valid or an error message otherwise.
    /// </summary>
    private string? ValidateCNR()
    {
        if (CNR >= 0)
            return null;
        return "CNR should be greater than 0";
    }

    private string? ValidateName()
    {
        if (!string.IsNullOrEmpty(Name))
            return null;
        return "Name is required and should not be empty";
    }

    public void InitializeTeamMember(EditableTeamMember teamMember)
    {
        // The next number is one above the highest in the list, or 1 when the list is empty. The
        // member is also linked to this team entity.
        teamMember.Number = _teamMembers.Select(tm => tm.Number).DefaultIfEmpty(0).Max() + 1;
        teamMember.TeamMember.TeamCompetitor = Entity;
    }
    
    public TeamMemberValidationRule GetTeamMemberValidationRule()
    {
        return new TeamMemberValidationRule(this);
    }

    public class TeamMemberValidationRule : ValidationRule
    {
        private readonly TeamCompetitorEditViewModel _parent;

        /// <summary>
        /// Runs on the updated value and also when the target is updated.
        /// </summary>
        public TeamMemberValidationRule(TeamCompetitorEditViewModel parent) : base(ValidationStep.UpdatedValue, true)
        {
            _parent = parent;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Only a binding group holding one item, a single member row, is checked; anything
            // else passes.
            if (value is not BindingGroup { Items.Count: 1 })
                return ValidationResult.ValidResult;
            var teamMember = ((BindingGroup)value).Items[0] as EditableTeamMember;

            ValidationResult validationResult = new ValidationResult(true, null);

            // The checks run in order, and the last failing one sets the message. The counts
            // include the row itself, so more than one means another row shares the number or
            // skater. A row with no skater skips the skater check.
            if (teamMember.Number <= 0)
                validationResult = new ValidationResult(false, "Number should be greater than zero");
            if (_parent._teamMembers.Count(x => x.Number == teamMember.Number) > 1)
                validationResult = new ValidationResult(false, "Number needs to be unique in team");
            if (teamMember.Competitor != null && _parent._teamMembers.Count(x => x.Competitor == teamMember.Competitor) > 1)
                validationResult = new ValidationResult(false, "Skater needs to be unique in team");

            // Stores the result on the row and re-queries Save, so CanExecuteSaveCommand sees it.
            teamMember.IsValid = validationResult.IsValid;
            _parent.Save.RaiseCanExecuteChanged();
            
            return validationResult;
        }
    }
}
