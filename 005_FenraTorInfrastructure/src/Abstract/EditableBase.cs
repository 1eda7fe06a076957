/*
 * Base for editable view models that combines Prism property-change notification, per-property
 * validation reported through IDataErrorInfo, and IEditableObject snapshot and restore of a
 * value-type data struct. When a setter calls SetProperty and the value actually changes,
 * ValidateProperty runs. It applies the property's data-annotation attributes, then any custom
 * action registered under that property name, stores the resulting list and calls the
 * ValidateObject hook. The indexer and Error read those stored lists. BeginEdit copies
 * EditableData, CancelEdit restores that copy and EndEdit drops it.
 */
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
    public class EditableBase<TDataStruct> : BindableBase, IEditableObject, IDataErrorInfo where TDataStruct : struct
    {
        #region DataErrorInfo logic

        /// <summary>
        /// Errors per property name. Each validation replaces that property's list, so a property
        /// validated without errors keeps an empty list rather than losing its key.
        /// </summary>
        private readonly Dictionary<string, List<string>> _errorsDictionary =
            new Dictionary<string, List<string>>();

        /// <summary>
        /// Subclasses register custom checks keyed by property name. Each action receives the error
        /// list after attribute validation and may append its own messages.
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
                // An unvalidated, null or empty entry gives an empty string. Otherwise each
                // message is followed by a line break, so two errors give "Required" and "Too
                // long" on separate lines with a trailing break.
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
                // An empty dictionary returns at once. When entries exist but hold no messages,
                // the builder still yields an empty string.
                if (_errorsDictionary.Count == 0) return string.Empty;

                var builder = new StringBuilder();
                foreach (var err in _errorsDictionary.Values.SelectMany(errorList => errorList)) builder.AppendLine(err);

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
            // When propertyName is omitted it is filled with the caller's member name, so a
            // property setter can pass only its value.
            ValidateProperty(propertyName, value);
        }

        /// <summary>
        /// Validates current instance properties using Data Annotations.
        /// </summary>
        /// <param name="propertyName">Property name to validate.</param>
        ///param name="value">Property value to validate.
        protected virtual void ValidateProperty(string propertyName, object value)
        {
            if (string.IsNullOrEmpty(propertyName))
                throw new ArgumentNullException(nameof(propertyName));

            // The name must match a property of the runtime type, otherwise ArgumentException is
            // thrown. The value argument is not read; the value is fetched back through the
            // getter, so this must run after the backing storage is updated.
            var propertyInfo = GetType().GetRuntimeProperty(propertyName);

            if (propertyInfo == null)
                throw new ArgumentException("Invalid property name", nameof(propertyName));

            var propertyErrors = new List<string>();
            TryValidateProperty(propertyInfo, propertyErrors);


            foreach (var key in ValidationFunctions.Keys)
            {
                // DynamicInvoke calls the action through reflection, so an exception thrown inside
                // the action arrives wrapped in a TargetInvocationException.
                if (propertyName == key) ValidationFunctions[key].DynamicInvoke(propertyErrors);
            }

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
        private bool TryValidateProperty(System.Reflection.PropertyInfo propertyInfo, List<string> propertyErrors)
        {
            var results = new List<ValidationResult>();
            // MemberName selects which property's validation attributes the Validator applies.
            var context = new ValidationContext(this) {MemberName = propertyInfo.Name};

            var isValid = Validator.TryValidateProperty(propertyInfo.GetValue(this), context, results);

            if (results.Any())
                propertyErrors.AddRange(results.Select(e => e.ErrorMessage!));

            return isValid;
        }

        #endregion
        #endregion
        #region INotifyPropertyChanged Logic
        protected override bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            var isChanged = base.SetProperty(ref storage, value, propertyName);
            // Validation follows the base update, so the getter already returns the new value. An
            // unchanged value is not revalidated, and its earlier errors stay in place.
            if (isChanged && !string.IsNullOrEmpty(propertyName)) ValidateProperty(propertyName, value);

            return isChanged;
        }

        #endregion

        #region Edit Entity Logic

        /// <summary>
        /// Copy of EditableData taken by BeginEdit. Structs are copied by value, so later edits to
        /// EditableData do not touch this copy.
        /// </summary>
        private TDataStruct BackupData;
        private bool _isEditing;
        protected TDataStruct EditableData;

        /// <summary>
        /// Override point that receives a data struct; the base implementation does nothing with
        /// it.
        /// </summary>
        public virtual void StoreChanges(TDataStruct changes)
        {
        }



        protected EditableBase()
        {
            EditableData = new TDataStruct();
        }

        protected EditableBase(TDataStruct initialValues)
        {
            EditableData = initialValues;
        }

        public void BeginEdit()
        {
            // Snapshot the struct once per edit; CancelEdit restores exactly this copy.
            if (_isEditing) return;
            _isEditing = true;
            BackupData = EditableData;
        }

        public void EndEdit()
        {
            // Resetting to the default struct means that a CancelEdit after EndEdit, with no new
            // BeginEdit in between, restores default field values.
            BackupData = new TDataStruct();
            _isEditing = false;
        }

        public void CancelEdit()
        {
            EditableData = BackupData;
            _isEditing = false;
        }

        #endregion
    }
}
