/*
 * Edits one AgeCategory entity held by the base edit view model. Each property reads and writes
 * straight through to Entity, then tells the Save command to re-check whether it can run and
 * raises change notification for the bound control. One private Validate method per property
 * returns a message when the current value breaks a rule and null when it is acceptable. Nothing
 * in this class calls them; they are marked as used implicitly.
 */
using System;
using FenraTor.Dialog.Abstract;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using Prism.Services.Dialogs;
using Prism.Commands;
using FenraTor.Infrastructure.Annotations;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels
{
    public class AgeCategoryEditViewModel : EntityEditViewModel<AgeCategory>
    {
        public AgeCategoryEditViewModel(IDbContext dbContext, IDialogService dialogService) : base(dbContext,
            dialogService)
        {
        }

        #region Publics properties
        public string? Code
        {
            get => Entity.Code;
            set
            {
                // Codes are stored upper-cased, so "jun" typed in the form is kept as "JUN"; null
                // stays null because of the ?. operator.
                Entity.Code = value?.ToUpperInvariant();
                // Every setter makes the Save command re-check whether it may run after each edit.
                Save.RaiseCanExecuteChanged();
                RaisePropertyChanged();
            }
        }

        public string? Name
        {
            get => Entity.Name;
            set
            {
                Entity.Name = value;
                Save.RaiseCanExecuteChanged();
                RaisePropertyChanged();
            }
        }

        public int? MinAge
        {
            get => Entity.MinAge;
            set
            {
                Entity.MinAge = value;
                Save.RaiseCanExecuteChanged();
                RaisePropertyChanged();
            }
        }

        public int? MaxAge
        {
            get => Entity.MaxAge;
            set
            {
                Entity.MaxAge = value;
                Save.RaiseCanExecuteChanged();
                RaisePropertyChanged();
            }
        }
        public override string Error { get; }
        #endregion

        #region Validation Properties

        /// <summary>
        /// Null or empty fails as required; otherwise more than four characters fails, so "ABCD"
        /// passes and "ABCDE" does not.
        /// </summary>
        [UsedImplicitly]
        private string? ValidateCode()
        {
            if (string.IsNullOrEmpty(Code))
            {
                return ValidationMessages.FieldIsRequired(nameof(ValidateCode));
            }

            if (Code.Length > 4)
            {
                return ValidationMessages.StringIsTooLong(4, nameof(ValidateCode));
            }

            return null;
        }

        [UsedImplicitly]
        private string? ValidateName()
        {
            if (string.IsNullOrEmpty(Name))
            {
                return ValidationMessages.FieldIsRequired(nameof(ValidateName));
            }

            return null;
        }

        /// <summary>
        /// An empty MinAge skips every check. Otherwise it must lie in 0..120 inclusive, and when
        /// MaxAge is also set it may not exceed it: 18 with 12 returns the crossed-range message,
        /// while 18 with 18 passes.
        /// </summary>
        [UsedImplicitly]
        private string? ValidateMinAge()
        {
            if (MinAge != null)
            {
                if (MinAge < 0)
                {
                    return ValidationMessages.BelowMinValue(0, nameof(ValidateMinAge));
                }

                if (MinAge > 120)
                {
                    return ValidationMessages.AboveMaxValue(120, nameof(ValidateMinAge));
                }

                if (MaxAge != null && MinAge > MaxAge)
                {
                    return ResourceManager.GetString("Validation_MinAgeGreaterThanMaxAge");
                }
                
            }
            return null;
        }

        /// <summary>
        /// Mirrors ValidateMinAge, so a crossed range such as 18 and 12 is reported on both fields,
        /// each with its own resource message.
        /// </summary>
        [UsedImplicitly]
        private string? ValidateMaxAge()
        {
            if (MaxAge != null)
            {
                if (MaxAge < 0)
                {
                    return ValidationMessages.BelowMinValue(0, nameof(ValidateMaxAge));
                }

                if (MaxAge > 120)
                {
                    return ValidationMessages.AboveMaxValue(120, nameof(ValidateMaxAge));
                }

                if (MinAge != null && MaxAge < MinAge)
                {
                    return ResourceManager.GetString("Validation_MaxAgeLowerThanMinAge");
                }
            }
            return null;
        }
        
        #endregion


    }

}
