/*
 * Edits a person entity and its external source identifiers in a dialog. LoadEntity must run
 * first: after the base class loads the entity, it builds the country and gender lists and, for
 * stored persons only, copies the external ID rows into editable objects. Setters write straight
 * to the entity, and each Validate method returns an error message or null. SaveCommand replaces
 * the stored external ID rows with the edited list before the base save runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Windows.Data;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Abstract;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

public abstract class PersonEditViewModel<TEntity> : EntityEditViewModel<TEntity> where TEntity : Person, new()
{
	protected PersonEditViewModel(IDbContext dbContext, IDialogService dialogService) : base(dbContext, dialogService) { }

	public override void LoadEntity(object id)
	{
		base.LoadEntity(id);
		
		CountryCollection = new ListCollectionView(Country.All().ToList());
		// Selects the entity's current country so a bound list opens on it.
		CountryCollection.MoveCurrentTo(Country);

		// Lists every Genders value as a boxed Enum for binding.
		GenderCollection = new ListCollectionView(Enum.GetValues(typeof(Genders)).Cast<Enum>().Select(value => value as Enum).ToList());

		var externalPersonIdTmp = new List<EditableExternalPersonId>();
		// A new entity has no stored rows, so it starts with an empty list.
		if (!IsNewEntity)
		{
			var dbSet = DbContext.Set<ExternalPersonId>();
			// ToList runs the query first, so the statement-bodied mapping below executes in
			// memory.
			externalPersonIdTmp = dbSet.Where(x => x.PersonId == Entity.PersonId).ToList().Select(x =>
			{
				var editable = new EditableExternalPersonId
				               {
					               Identifier = x.Identifier
				               };
				// An unrecognised source string leaves Source at its default value.
				switch (x.Source)
				{
					case "ssr":
						editable.Source = ExternalPersonSource.SpeedSkatingResults;
						break;
					case "ssn":
						editable.Source = ExternalPersonSource.SpeedSkatingNews;
						break;
				}

				return editable;
			}).ToList();
		}

		EditableExternalPersonIds = new ListCollectionView(externalPersonIdTmp);
	}

	public ICollectionView CountryCollection { get; set; } = null!;
	public ICollectionView GenderCollection { get; set; } = null!;

	public int PersonId => Entity.PersonId;

	public string FirstName
	{
		get => Entity.FirstName;
		// Each setter also refreshes the Save command's can-execute state so its availability
		// reflects the new value.
		set
		{
			Entity.FirstName = value;
			RaisePropertyChanged();
			Save.RaiseCanExecuteChanged();
		}
	}

	public string LastName
	{
		get => Entity.LastName;
		set
		{
			Entity.LastName = value;
			RaisePropertyChanged();
			Save.RaiseCanExecuteChanged();
		}
	}

	public Genders Gender {
		get => Entity.Gender;
		set
		{
			Entity.Gender = value;
			RaisePropertyChanged();
			Save.RaiseCanExecuteChanged();
		}
	}

	public string? ISUID
	{
		get => Entity.ISUID;
		set
		{
			Entity.ISUID = value;
			RaisePropertyChanged();
			Save.RaiseCanExecuteChanged();
		}
	}

	public virtual Country Country
	{
		get => Entity.Country!;
		set
		{
			Entity.Country = value;
			RaisePropertyChanged();
			Save.RaiseCanExecuteChanged();
		}
	}

	public DateTime? BirthDate
	{
		get => Entity.BirthDate;
		set
		{
			Entity.BirthDate = value;
			RaisePropertyChanged();
			Save.RaiseCanExecuteChanged();
		}
	}
	
	public DateTime? DeathDate
	{
		get => Entity.DeathDate;
		set
		{
			Entity.DeathDate = value;
			RaisePropertyChanged();
			Save.RaiseCanExecuteChanged();
		}
	}

	public ListCollectionView EditableExternalPersonIds { get; set; } = null!;

	protected string? ValidateFirstName()
	{
		if (string.IsNullOrEmpty(FirstName))
		{
			return "First name is required";
		}
		// Exactly 64 characters passes; 65 fails.
		if (FirstName.Length > 64)
		{
			return "First name text is to long";
		}
		return null;
	}
	
	protected string? ValidateLastName()
	{
		if (string.IsNullOrEmpty(LastName))
		{
			return "Last name is required";
		}
		if (LastName.Length > 64)
		{
			return "Last name text is to long";
		}
		return null;
	}
	
	protected string? ValidateCountry()
	{
		if (Country != null)
		{
			return null;
		}

		return "Country is required";
	}
	
	protected string? ValidateBirthDate()
	{
		// Fails only when both dates are set and out of order, such as birth in 2001 and death in
		// 2000; a missing date passes.
		if (BirthDate != null && DeathDate != null && BirthDate > DeathDate)
		{
			return "Person cannot die before birth";
		}
		return null;
	}
	
	protected string? ValidateEditableExternalPersonIds()
	{
		var idList = EditableExternalPersonIds.SourceCollection.Cast<EditableExternalPersonId>();
		foreach (var id in idList)
		{
			// Counts matches for each entry and stops at the first source seen twice; an empty
			// list yields null.
			if (idList.Count(x => x.Source == id.Source) > 1)
			{
				return "Only one ID per source can be defined";
			}
		}

		return null;
	}

	protected string? ValidateDeathDate()
	{
		// Shares the birth-date rule so both date fields report the same conflict.
		return ValidateBirthDate();
	}

	protected override void SaveCommand()
	{
		// External IDs are written only for persons that already exist; for a new entity the
		// edited list is not stored here.
		if (!IsNewEntity)
		{
			var dbSet = DbContext.Set<ExternalPersonId>();
			// Removes all stored rows for the person, then re-adds them from the edited list, all
			// staged before base.SaveCommand runs.
			dbSet.RemoveRange(dbSet.Where(x => x.PersonId == Entity.PersonId));
		
			foreach (var externalPersonId in EditableExternalPersonIds.SourceCollection.Cast<EditableExternalPersonId>())
			{
				// DatabaseSourceValue throws for a source outside the two mapped values.
				dbSet.Add(new ExternalPersonId
				          {
					          PersonId = Entity.PersonId,
					          Identifier = externalPersonId.Identifier,
					          Source = externalPersonId.DatabaseSourceValue
				          });
			}
		}

		base.SaveCommand();
	}
}
