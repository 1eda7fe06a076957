using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Prism.Mvvm;

namespace FenraTor.Infrastructure.Abstract
{
    /// <summary>
    /// Like EditableBase, but it wraps an entity, fills the struct from it and, on EndEdit, stores
    /// the changes and raises StoredChanges.
    /// </summary>
    public abstract class EditableEntityBase<TEntity, TDataStruct> : BindableBase, IEditableObject, IDataErrorInfo
        where TDataStruct : struct
    {
        #region DataErrorInfo logic

        private readonly Dictionary<string, List<string>> _errorsDictionary =
            new Dictionary<string, List<string>>();

        /// <summary>
        /// Custom checks keyed by property name; each adds its messages to the list the Data
        /// Annotations check has produced.
        /// </summary>
        protected Dictionary<string, Action<List<string>>> ValidationFunctions =
            new Dictionary<string, Action<List<string>>>();

        #region IDataErrorInfo

        /// <summary>
        /// Infrastructure. Gets the error message for the property with the given name.
        /// </summary>
        /// <returns>Error message</returns>
        public string this[string columnName]
        {
            get
            {
                // A property that was never validated, or whose list is empty, yields an empty
                // string.
                if (!_errorsDictionary.ContainsKey(columnName) ||
                    _errorsDictionary[columnName] == null ||
                    _errorsDictionary[columnName].Count == 0)
                    return string.Empty;

                var builder = new StringBuilder();
                foreach (var err in _errorsDictionary[columnName])
                    builder.AppendLine(err);

                return builder.ToString();
            }
        }

        /// <summary>
        /// Error.
        /// </summary>
        public string Error
        {
            get
            {
                // Joins every message of every property, one per line; this is empty only when no
                // property has been validated yet.
                if (_errorsDictionary.Count == 0) return string.Empty;

                var builder = new StringBuilder();
                foreach (var errorList in _errorsDictionary.Values)
                    foreach (var err in errorList)
                        builder.AppendLine(err);

                return builder.ToString();
            }
        }

        #endregion

        #region Validation

        /// <summary>
        /// Validates current instance properties using Data Annotations.
        /// </summary>
        /// <param name="propertyName">Property name to validate.</param>
        protected void ValidateProperty(object value, [CallerMemberName] string? propertyName = null)
        {
            ValidateProperty(propertyName, value);
        }

        /// <summary>
        /// Validates current instance properties using Data Annotations.
        /// </summary>
        /// <param name="propertyName">Property name to validate.</param>
        ///param name="value">Property value to validate.
        protected virtual void ValidateProperty(string propertyName, object value)
        {
            // Throws ArgumentNullException for a null or empty name, and ArgumentException when
            // the type has no such property.
            if (string.IsNullOrEmpty(propertyName))
                throw new ArgumentNullException(nameof(propertyName));

            var propertyInfo = GetType().GetRuntimeProperty(propertyName);

            if (propertyInfo == null)
                throw new ArgumentException("Invalid property name", nameof(propertyName));

            var propertyErrors = new List<string>();
            TryValidateProperty(propertyInfo, propertyErrors);

            foreach (var key in ValidationFunctions.Keys)
            {
                if (propertyName == key) ValidationFunctions[key].DynamicInvoke(propertyErrors);
            }

            // Replaces the old list, so errors that are now fixed disappear.
            _errorsDictionary[propertyName] = propertyErrors;

            ValidateObject(_errorsDictionary);
        }

        /// <summary>
        /// Hook to validate the object as a whole after a property has been validated.
        /// </summary>
        /// <param name="errorsDictionary">the dictionary containing the validation errors per property.</param>
        protected virtual void ValidateObject(Dictionary<string, List<string>> errorsDictionary)
        {
        }

        /// <summary>
        /// Validates current instance properties using Data Annotations.
        /// </summary>
        /// <param name="propertyInfo">Property info to validate.</param>
        ///param name="propertyErrors">A List of property Errors.
        private bool TryValidateProperty(PropertyInfo propertyInfo, List<string> propertyErrors)
        {
            var results = new List<ValidationResult>();
            var context = new ValidationContext(this) {MemberName = propertyInfo.Name};

            var isValid = Validator.TryValidateProperty(propertyInfo.GetValue(this), context, results);

            if (results.Any())
                propertyErrors.AddRange(results.Select(e => e.ErrorMessage!));

            return isValid;
        }

        #endregion

        #endregion

        #region INotifyPropertyChanged Logic

        /// <summary>
        /// Revalidates the property after every real change; an unchanged value skips validation.
        /// </summary>
        protected override bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            var isChanged = base.SetProperty(ref storage, value, propertyName);
            if (isChanged && !string.IsNullOrEmpty(propertyName)) ValidateProperty(propertyName, value);

            return isChanged;
        }

        #endregion

        #region Edit Entity Logic

        protected TDataStruct BackupData;
        private bool _isEditing;
        protected TDataStruct EditableData;
        public TEntity Entity;

        public abstract void StoreChanges(TDataStruct changes);

        protected EditableEntityBase(TEntity entity)
        {
            Entity = entity;
            var typeEntity = typeof(TEntity);
            var typeStruct = typeof(TDataStruct);
            // The struct is boxed so that FieldInfo.SetValue changes this one copy; setting fields
            // on an unboxed struct would change only a temporary copy.
            object editableData = new TDataStruct();
            var typeFields = typeStruct.GetFields().Select(x => x).ToList();


            // Copies each public struct field from the entity property of the same name; fields
            // with no match keep their default value.
            foreach (var fieldInfo in typeFields)
            {
                var fieldName = fieldInfo.Name;
                var propertyInfo = typeEntity.GetProperty(fieldName);
                if (propertyInfo != null)
                {
                    var value = propertyInfo.GetValue(Entity);
                    fieldInfo.SetValue(editableData, value);
                }
            }

            EditableData = (TDataStruct) editableData;
        }

        public event StoredChangesEventHandler StoredChanges;

        public delegate void StoredChangesEventHandler(object sender, StoredChangesEventArgs<TEntity> e);

        /// <summary>
        /// The reflection copy runs first and is then replaced whole by initialValues.
        /// </summary>
        protected EditableEntityBase(TEntity entity, TDataStruct initialValues) : this(entity)
        {
            EditableData = initialValues;
        }

        public virtual void BeginEdit()
        {
            if (_isEditing) return;
            _isEditing = true;
            BackupData = EditableData;
        }

        /// <summary>
        /// The order matters: the changes are stored in the entity before subscribers are told.
        /// </summary>
        public void EndEdit()
        {
            StoreChanges(EditableData);
            BackupData = new TDataStruct();
            _isEditing = false;

            RaiseStoredChanges();
        }

        /// <summary>
        /// Restores the snapshot; without an earlier BeginEdit this is the default struct.
        /// </summary>
        public virtual void CancelEdit()
        {
            EditableData = BackupData;
            _isEditing = false;
        }

        protected virtual void RaiseStoredChanges()
        {
            StoredChanges?.Invoke(this, new StoredChangesEventArgs<TEntity>(Entity));
        }

        #endregion
    }

    /// <summary>
    /// Class to provide data for the StoredChanges event; provides the entity.
    /// </summary>
    /// <typeparam name="TEntity">Class of the stored object</typeparam>
    public class StoredChangesEventArgs<TEntity> 
    {
        /// <summary>
        /// Constructor of the StoredChangesEventArgs class.
        /// </summary>
        /// <param name="entity">The entity to that's provided to the event subscribers</param>
        public StoredChangesEventArgs(TEntity entity)
        {
            Entity = entity;
        }

        /// <summary>
        /// The entity to that's provided to the event subscribers
        /// </summary>
        public TEntity Entity { get; }
    }
}
