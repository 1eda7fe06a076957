/*
 * Base view model for the Prism edit dialogs. OnDialogOpened reads the "title" and "entityId"
 * parameters and calls LoadEntity, which finds the entity by key or creates one and adds it to the
 * context. It then refreshes all bindings and the Save command. Save calls SaveChanges, notifies
 * the optional invalidation service and closes with the entity; failures are shown as
 * notifications. Helpers build ICollectionViews for enums and foreign keys with the current value
 * preselected, for the views' combo boxes.
 */
using System;
using System.ComponentModel;
using System.Data.Entity.Validation;
using System.Linq;
using System.Linq.Expressions;
using System.Resources;
using System.Windows.Data;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.Dialog.Interfaces;
using FenraTor.Dialog.Resources.I18N;
using FenraTor.Dialog.Validation;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.CompetitionInformation;

namespace FenraTor.Dialog.Abstract
{
    /// <summary>
    /// Base view model for the edit dialogs. It loads or creates the entity, saves it through the
    /// dialog's own context, and closes the dialog with OK or Cancel.
    /// </summary>
    public abstract class EntityEditViewModel<TEntity> : DataErrorViewModel, IDialogAware, IEntityEditViewModel where TEntity : class, new()
    {
        protected readonly IDbContext DbContext;
        protected readonly IDialogService DialogService;

        /// <summary>
        /// Unity leaves this property null when no implementation is registered, which is why it is
        /// called with ?. after saving.
        /// </summary>
        [Unity.OptionalDependency]
        public ICompetitionInformationInvalidation InformationInvalidation { get; set; }

        /// <summary>
        /// Used for the fallback title and for the display text of each StringEnum entry.
        /// </summary>
        protected readonly ResourceManager ResourceManager = new(typeof(Strings));
        protected readonly ValidationMessages ValidationMessages = new();

        private string _title;
        private TEntity _entity;
        private bool _isNewEntity;

        protected EntityEditViewModel(IDbContext dbContext, IDialogService dialogService)
        {
            // Save is enabled only while CanExecuteSaveCommand returns true; a DelegateCommand
            // re-evaluates this only when RaiseCanExecuteChanged is called.
            Save = new DelegateCommand(SaveCommand, CanExecuteSaveCommand);
            Cancel = new(CancelCommand);
            DbContext = dbContext;
            DialogService = dialogService;
        }

        public bool IsNewEntity
        {
            get => _isNewEntity;
            set => SetProperty(ref _isNewEntity, value);
        }

        public TEntity Entity
        {
            get => _entity;
            set => SetProperty(ref _entity, value);
        }

        public string EntityName => typeof(TEntity).Name;

        public DelegateCommand Save { get; set; }
        public DelegateCommand Cancel { get; set; }

        public virtual void LoadEntity(object id)
        {

            // Find looks the entity up by primary key; when no row has that key, a new entity is
            // created instead.
            var entity = DbContext.Set<TEntity>().Find(id);
            if (entity == null)
            {
                IsNewEntity = true;
                entity = new TEntity();
                // Adding the new entity to the context makes the next SaveChanges insert it.
                DbContext.Set<TEntity>().Add(entity);
            }
            Entity = entity;
        }

        protected virtual void SaveCommand()
        {
            SaveToDatabase();
        }

        protected virtual void SaveToDatabase()
        {
            try
            {
                DbContext.SaveChanges();
                InformationInvalidation?.Persisted(Entity);
                // The dialog closes only after a successful save; after an error it stays open so
                // the user can correct the input.
                // The saved entity goes back to the caller, which may add it to its own list.
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters { { "entity", Entity } }));
            }
            catch (DbEntityValidationException ex)
            {
                // Each failed property adds a "Field: name" line followed by its error message,
                // with blank lines separating the entries.
                string message = "";
                foreach (var entityValidationErrors in ex.EntityValidationErrors)
                {
                    foreach (var validationError in entityValidationErrors.ValidationErrors)
                    {
                        message += $"Field: {validationError.PropertyName}:\n{validationError.ErrorMessage}\n\n";
                    }
                }
                DialogService.ShowNotification(message, "Database Error");
            }
            catch (Exception ex)
            {
                DialogService.ShowNotification(ex.Message, ex.GetType().Name);
            }
        }

        protected virtual bool CanExecuteSaveCommand()
        {
            // HasErrors comes from DataErrorViewModel.
            return !HasErrors;
        }

        protected virtual void CancelCommand()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        protected ICollectionView CreateEnumCollection(Enum currentValue)
        {
            // Lists every value of the runtime enum type of currentValue, so currentValue must not
            // be null.
            var enumValues = Enum.GetValues(currentValue.GetType()).Cast<Enum>().Select(value => value).ToList();
            return new ListCollectionView(enumValues);
        }

        protected ICollectionView CreateStringEnumCollection<T>(T[] choices, Enum currentValue, bool addNullValue = false)
        {
            // Only the given choices are offered, each wrapped with its localized text; with
            // addNullValue, an entry holding null is put first to stand for no value.
            var stringEnumValues = choices.Cast<Enum>().Select(value => new StringEnum(value, ResourceManager)).ToList();
            if (addNullValue)
            {
                stringEnumValues.Insert(0, new StringEnum(null, ResourceManager));
            }
            ListCollectionView collection = new(stringEnumValues);
            // Selects the entry whose value equals currentValue; a null currentValue matches the
            // leading null entry when one was added.
            collection.MoveCurrentTo(stringEnumValues.FirstOrDefault(x => Equals(x.Value, currentValue)));
            return collection;
        }

        protected ICollectionView CreateStringEnumCollection(Type type, Enum currentValue)
        {
            bool addNullValue = false;
            // A Nullable enum type gets a leading null entry and is unwrapped to its enum type;
            // for any other generic type, its first type argument is used without a null entry.
            if (type.IsGenericType)
            {
                addNullValue = type.GetGenericTypeDefinition() == typeof(Nullable<>);
                type = type.GetGenericArguments()[0];
            }
            var stringEnumValues = Enum.GetValues(type).Cast<Enum>().Select(value => new StringEnum(value, ResourceManager)).ToList();
            if (addNullValue)
            {
                stringEnumValues.Insert(0, new StringEnum(null, ResourceManager));
            }
            ListCollectionView collection = new(stringEnumValues);
            collection.MoveCurrentTo(stringEnumValues.FirstOrDefault(x => Equals(x.Value, currentValue)));
            return collection;
        }

        protected ICollectionView CreateForeignKeyCollection<TForeignKey>(TForeignKey? currentValue, Expression<Func<TForeignKey, bool>>? filter = null, bool allowNull = false) where TForeignKey : class
        {
            var dbSet = DbContext.Set<TForeignKey>();
            // The filter is an expression, so it is applied in the database query before the
            // results are loaded.
            var items = filter == null ?
                dbSet.ToList() :
                dbSet.Where(filter).ToList();
            if (allowNull)
            {
                // A null item at index 0 lets the user clear the reference.
                items.Insert(0, null!);
            }
            ListCollectionView collection = new(items);
            // The current value is found in the list by equality.
            collection.MoveCurrentTo(currentValue);
            return collection;
        }

        public bool CanCloseDialog()
        {
            // Closing is never refused, even with unsaved changes.
            return true;
        }

        public void OnDialogClosed()
        { }

        public virtual void OnDialogOpened(IDialogParameters parameters)
        {
            Title = parameters.GetValue<string>("title");
            var entityId = parameters.GetValue<object>("entityId");
            LoadEntity(entityId);
            // Lists open the editor with an empty title, which then names the entity as the view does.
            if (string.IsNullOrEmpty(Title))
                Title = string.Format(ResourceManager.GetString(IsNewEntity ? "NewEntityTemplate" : "EditEntityTemplate") ?? "{0}",
                    ResourceManager.GetString(EntityName) ?? EntityName);
            // The views bound the choice lists before they were made in LoadEntity; an empty name
            // refreshes every binding.
            RaisePropertyChanged(string.Empty);
            // Save was evaluated before the entity was loaded.
            Save.RaiseCanExecuteChanged();
        }

        public string Title { get => _title; set => SetProperty(ref _title, value); }

        public event Action<IDialogResult>? RequestClose;

    }
}
