using System.Globalization;
using FenraTor.Dialog.Abstract;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using Prism.Services.Dialogs;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

/// <summary>
/// List view model for an <see cref="Person"/> <see cref="IEntity"/>.
/// Provides the functionality to show a searchable list of entities of type <typeparamref name="TPerson"/>
/// that is a subtype of <see cref="Person"/>. Each entity also has a <c>edit</c> command associated with it,
/// that will open the view for an <see cref="PersonEditViewModel{TPerson}"/> to edit the entity.
/// </summary>
/// <typeparam name="TPerson">A subtype of <see cref="Person"/> which this list should show.</typeparam>
/// <typeparam name="TEditViewModel">A subtype of <see cref="PersonEditViewModel{TPerson}"/> to use for editing <typeparamref name="TPerson"/> entities.</typeparam>
/// <seealso cref="SearchableEntityListViewModel{TEntity,TEditViewModel}"/>
public abstract class PersonListViewModel<TPerson, TEditViewModel>: SearchableEntityListViewModel<TPerson, TEditViewModel>
    where TPerson : Person, new() 
    where TEditViewModel : PersonEditViewModel<TPerson>
{
    // Needed to get information about culture specific comparison
    private readonly CompareInfo _comparer = CultureInfo.CurrentCulture.CompareInfo;

    /// <summary>
    /// Constructs a new instance of <see cref="PersonListViewModel{TPerson,TEditViewModel}"/> using the given <see cref="IDbContext"/>.
    /// </summary>
    /// <param name="dbContext">The database context to use throughout the lifetime of the view model.</param>
    /// <param name="dialogService">A service for showing modal dialogs.</param>
    protected PersonListViewModel(IDbContext dbContext, IDialogService dialogService) : base(dbContext, dialogService)
    {
    }

    /// <summary>
    /// Returns the name of the <typeparamref name="TPerson"/> identifier property.
    /// </summary>
    protected override string GetEntityIdentifierName => nameof(Person.PersonId);

    /// <summary>
    /// This method provides the functionality to search entities in the list view of <b>this</b>
    /// <see cref="PersonListViewModel{TPerson,TEditViewModel}"/> based on the <see cref="Person.FirstName"/>
    /// and <see cref="Person.LastName"/> of the provided entity.
    /// </summary>
    /// <param name="item">The item/entity to search an entity by (based on <see cref="Person.FirstName"/> and
    /// <see cref="Person.LastName"/>).</param>
    /// <returns>True if the search text is empty, <b>OR</b> if it equals or is a substring of the
    /// <see cref="Person.FirstName"/>, <b>OR</b> if the <see cref="SearchText"/> equals or is a substring of the
    /// <see cref="Person.LastName"/> of the provided entity</returns>
    protected override bool Filter(object item)
    {
        // An empty search shows every item. This runs before the type check, so items that are not
        // a Person also pass while the search is empty.
        if (string.IsNullOrEmpty(SearchText))
        {
            return true;
        }
        // Once a search is active, items that are not a Person are hidden.
        if (item is not Person person)
        {
            return false;
        }
        // This is a culture-aware, case-insensitive substring match, so "ann" matches "Johanna"
        // and "MÜL" matches "Müller" under the current culture.
        if (_comparer.IndexOf(person.FirstName, SearchText, CompareOptions.IgnoreCase) >= 0)
        {
            return true;
        }
        // The last name is checked only when the first name did not match. A match in either name
        // is enough to keep the item.
        if (_comparer.IndexOf(person.LastName, SearchText, CompareOptions.IgnoreCase) >= 0)
        {
            return true;
        }
        return false;
    }
}
