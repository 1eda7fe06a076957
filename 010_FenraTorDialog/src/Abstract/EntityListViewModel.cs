using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Data.Entity;
using System.Reflection;
using System.Resources;
using System.Windows.Data;

using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

using FenraTor.Dialog.Interfaces;
using FenraTor.Dialog.Resources.I18N;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.CompetitionInformation;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.DAL.Abstract;
using Unity;

namespace FenraTor.Dialog.Abstract;

/// <summary>
/// Lists the DbSet's local cache and opens the edit dialog registered under TEditViewModel's type
/// name.
/// </summary>
public abstract class EntityListViewModel<TEntity, TEditViewModel> : BindableBase, IEntityListViewModel, IDialogAware where TEntity : class, new() where TEditViewModel : class
{
    /// <summary>
    /// Unity leaves this null when nothing is registered, so every use goes through "?.".
    /// </summary>
    [OptionalDependency]
    public ICompetitionInformationInvalidation InformationInvalidation { get; set; }
    /// <summary>
    /// Gets or sets the <see cref="IDialogService"/> used to show dialogs.
    /// </summary>
    protected IDialogService DialogService { get; }

    /// <summary>
    /// Gets or sets the <see cref="IDbContext"/> used to access to the database.
    /// </summary>
    protected IDbContext DbContext;

    /// <summary>
    /// Gets the selected entity.
    /// </summary>
    protected TEntity SelectedEntity;

    /// <summary>
    /// Resource manager for the components.
    /// </summary>
    private readonly ResourceManager _rm = new ResourceManager(typeof(Strings));

    /// <summary>
    /// Gets or sets the <see cref="DbSet{TEntity}"/>.
    /// </summary>
    protected DbSet<TEntity> DbSet;

    //-------------------------------------------------------------------

    /// <summary>
    /// Initializes a new instance of the <see cref="EntityListViewModel{TEntity,TEditViewModel}"/> class.
    /// </summary>
    /// <param name="dbContext">The <see cref="IDbContext"/>.</param>
    /// <param name="dialogService">The <see cref="IDialogService"/>.</param>
    protected EntityListViewModel(IDbContext dbContext, IDialogService dialogService)
    {
        DialogService = dialogService;

        DbContext = dbContext;
        // The set is fetched once, and Entities wraps its Local collection, so entities loaded
        // later appear in the list.
        DbSet = DbContext.Set<TEntity>();
       
        Add = new DelegateCommand(AddCommand, CanExecuteAddCommand);
        Edit = new DelegateCommand(EditCommand, CanExecuteEditCommand);
        Delete = new DelegateCommand(DeleteCommand, CanExecuteDeleteCommand);
        Close = new DelegateCommand(CloseCommand);
        Sort = new DelegateCommand<string>(SortCommand);
    }

    /// <summary>
    /// Gets the collection of entities.
    /// </summary>
    public ICollectionView Entities { get; set; }

    /// <summary>
    /// Returns the name of the entity shown in this list
    /// </summary>
    public string EntityName
    {
        get { return typeof(TEntity).Name; }
    }

    /// <summary>
    /// Gets or sets the <see cref="DelegateCommand"/> to add an entity.
    /// </summary>
    public DelegateCommand Add { get; }

    /// <summary>
    /// Gets or sets the <see cref="DelegateCommand"/> to edit an entity.
    /// </summary>
    public DelegateCommand Edit { get; }

    /// <summary>
    /// Gets or sets the <see cref="DelegateCommand"/> to delete an entity.
    /// </summary>
    public DelegateCommand Delete { get; }

    /// <summary>
    /// Gets or sets the <see cref="DelegateCommand"/> to close the dialog.
    /// </summary>
    public DelegateCommand Close { get; }

    /// <summary>
    /// Gets or sets the <see cref="DelegateCommand{String}"/> for sorting.
    /// </summary>
    public DelegateCommand<string> Sort { get; set; }

    // ------------ Commands ------------

    /// <summary>
    /// Loads the <see cref="Entities"/>.
    /// </summary>
    protected virtual void LoadCollectionView()
    {
        LoadDbSet();
        // Wrapping DbSet.Local lets later loads and removals show without rebuilding the view.
        Entities = new ListCollectionView(DbSet.Local);
        Entities.CurrentChanged += SelectedItemChanged;
        // The view bound Entities before the dialog opened, so it is told the list now exists.
        RaisePropertyChanged(nameof(Entities));
    }

    /// <summary>
    /// Loads the DbSet.
    /// </summary>
    protected virtual void LoadDbSet()
    {
        DbSet.Load();
    }

    /// <summary>
    /// Executes the Add command.
    /// </summary>
    protected virtual void AddCommand()
    {
        // A null entityId tells the edit dialog to create a new entity.
        DialogService.ShowDialog(typeof(TEditViewModel).Name,
                                 new DialogParameters
                                 {
                                     { "title", "" },
                                     { "entityId", null }
                                 },
                                 AddCallback);
    }

    /// <summary>
    /// Handles the <see cref="IDialogResult"/> after the create dialog is closed.
    /// </summary>
    /// <param name="dialogResult">The <see cref="IDialogResult"/>.</param>
    protected virtual void AddCallback(IDialogResult dialogResult)
    {
        if (dialogResult.Result == ButtonResult.OK)
        {
            // Reloading adds the new row to Local, and through it to the list.
            LoadDbSet();
        }
    }

    /// <summary>
    /// Checks if the Add command can be executed.
    /// </summary>
    /// <returns>True if the command can execute; otherwise, False.</returns>
    protected virtual bool CanExecuteAddCommand()
    {
        return true;
    }

   /// <summary>
   /// Gets the name of the (integer) property of an entity that is its identifier.
   /// </summary>
   protected virtual string GetEntityIdentifierName
   {
      get
      {
         // The convention is the type name plus "Id", so Skater gives "SkaterId". Override this
         // for other key names.
         return typeof(TEntity).Name + "Id";
      }
   }

   /// <summary>
   /// Gets the identifier of the entity.
   /// </summary>
   protected virtual object GetEntityId()
   {
       if (SelectedEntity == null)
       {
           return null;
       }

       // A missing property throws rather than sending a null id, which the edit dialog would
       // treat as a new entity.
       PropertyInfo idPropertyInfo = typeof(TEntity).GetProperty(GetEntityIdentifierName);
       if (idPropertyInfo == null)
           throw new InvalidOperationException("Entity " + typeof(TEntity).Name + " does not have an identifier property named " + GetEntityIdentifierName);

       return idPropertyInfo.GetValue(SelectedEntity);
   }

   /// <summary>
   /// Executes the Edit command by showing the Edit dialog.
   /// </summary>
   protected virtual void EditCommand()
    {
        DialogService.ShowDialog(typeof(TEditViewModel).Name,
                                 new DialogParameters
                                 {
                                     { "title", "" },
                                     { "entityId", GetEntityId() },
                                     { "isNewEntity", false }
                                 },
                                 EditCallback);
    }

    /// <summary>
    /// Handles the <see cref="IDialogResult"/> after the create/edit dialog is closed.
    /// </summary>
    /// <param name="dialogResult">The <see cref="IDialogResult"/>.</param>
    protected virtual void EditCallback(IDialogResult dialogResult)
    {
        if (dialogResult.Result == ButtonResult.OK)
        {
            // The edit dialog saves elsewhere, so this context's copy is re-read and the view
            // refreshed to show the stored values.
            DbContext.Entry(SelectedEntity).Reload();
            Entities.Refresh();
        }
    }

    /// <summary>
    /// Checks if the Edit command can be executed.
    /// </summary>
    /// <returns>True if the command can execute; otherwise, False.</returns>
    protected virtual bool CanExecuteEditCommand()
    {
        return SelectedEntity != null;
    }

    /// <summary>
    /// Executes the Delete command by showing the Delete dialog.
    /// </summary>
    protected virtual void DeleteCommand()
    {
        // The entity's ToString text fills the placeholder in the confirmation message.
        string message = string.Format(_rm.GetString("DeleteMessageTemplate")!, SelectedEntity);
        string title = _rm.GetString("DeleteConfirmation")!;
        DialogService.ShowConfirmation(message, title, MessageBoxImage.Question, DeleteCallback);
    }

    /// <summary>
    /// Handles the <see cref="IDialogResult"/> after the delete dialog is closed.
    /// </summary>
    /// <param name="dialogResult">The <see cref="IDialogResult"/>.</param>
    protected virtual void DeleteCallback(IDialogResult dialogResult)
    {
        if (dialogResult.Result == ButtonResult.Yes)
        {
            TEntity removed = SelectedEntity;
            // Removing from the set also drops the row from Local and so from the list, and
            // SaveChanges then deletes it in the database.
            DbContext.Set<TEntity>().Remove(removed);
            DbContext.SaveChanges();
            // Reported after saving so listeners see the deletion as persisted.
            InformationInvalidation?.Persisted(removed);
        }
    }

    /// <summary>
    /// Checks if the Delete command can be executed.
    /// </summary>
    /// <returns>True if the command can execute; otherwise, False.</returns>
    protected virtual bool CanExecuteDeleteCommand()
    {
        return SelectedEntity != null;
    }

    /// <summary>
    /// Executes the Close command.
    /// </summary>
    protected virtual void CloseCommand()
    {
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
    }

    /// <summary>
    /// Executes the Sort command.
    /// </summary>
    private void SortCommand(string columnName)
    {
        // Clicking a column ascending-sorted flips it to descending; any other column, or a second
        // flip, starts ascending.
        SortDescription newSortDescription = new SortDescription(columnName, ListSortDirection.Ascending);
        SortDescription sortDescription = Entities.SortDescriptions.FirstOrDefault(x => x.PropertyName == columnName);
        if (sortDescription.PropertyName == columnName && sortDescription.Direction == ListSortDirection.Ascending)
        {
            newSortDescription.Direction = ListSortDirection.Descending;
        }

        // Only one sort key is ever active.
        Entities.SortDescriptions.Clear();
        try
        {
            Entities.SortDescriptions.Add(newSortDescription);
        }
        catch (InvalidOperationException e)
        {
            // Adding a sort on a property the view cannot sort on throws, so the failure is logged
            // and the list is left unsorted.
            FenraTorEventSource.Log.Warning(e.Message);
        }
    }

    /// <summary>
    /// Occurs when the selected item has changed.
    /// </summary>
    protected virtual void SelectedItemChanged(object sender, EventArgs e)
    {
        // A null or non-TEntity current item leaves SelectedEntity null, which disables Edit and
        // Delete.
        SelectedEntity = Entities.CurrentItem as TEntity;
        Edit.RaiseCanExecuteChanged();
        Delete.RaiseCanExecuteChanged();
    }

    // ------------ IDialogAware ------------

    private string _title;

    /// <summary>
    /// Gets or sets the title.
    /// </summary>
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    /// <summary>
    /// Always allows the dialog to be closed.
    /// </summary>
    /// <returns>True</returns>
    public bool CanCloseDialog()
    {
        return true;
    }

    /// <summary>
    /// Required by <see cref="IDialogAware"/>.
    /// </summary>
    public void OnDialogClosed()
    {
    }

    /// <summary>
    /// Called when the dialog is opened.
    /// </summary>
    /// <param name="parameters">The <see cref="IDialogParameters"/>.</param>
    public void OnDialogOpened(IDialogParameters parameters)
    {
        Title = parameters.GetValue<string>("title");
       
        // Loading waits until the dialog opens, so Entities is null before then.
        LoadCollectionView();
    }

    /// <summary>
    /// Event that is fired when the dialog wants to close.
    /// </summary>
    public event Action<IDialogResult> RequestClose;
}

public abstract class SearchableEntityListViewModel<TEntity, TEditViewModel> : EntityListViewModel<TEntity, TEditViewModel> where TEntity : class, new() where TEditViewModel : class
{
    private string _searchText;

    protected SearchableEntityListViewModel(IDbContext dbContext, IDialogService dialogService) : base(dbContext, dialogService)
    {
    }

    public virtual string SearchText
    {
        get => _searchText;
        // Refresh only runs when the text actually changes. Setting the text before the dialog
        // opens would fail because Entities is still null.
        set  { if (SetProperty(ref _searchText, value)) Entities.Refresh(); }
    }

    /// <summary>
    /// Receives items from the collection view and returns whether to show each one, judged against
    /// SearchText.
    /// </summary>
    protected abstract bool Filter(object item);

    #region Entities Loading

    protected override void LoadCollectionView()
    {
        base.LoadCollectionView();
        // The filter is attached after the base has built the view, because Entities does not
        // exist before that.
        Entities.Filter = Filter;
    }

    #endregion // Entities Loading
}
