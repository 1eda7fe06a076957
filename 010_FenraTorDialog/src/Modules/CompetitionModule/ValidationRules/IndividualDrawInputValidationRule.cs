/*
 * Validates one row of the individual draw grid as a whole item and, when the row passes, links it
 * to its competitor. The competitor and result lists are passed in at construction and read live
 * on each call, so later changes to them affect the next validation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

namespace FenraTor.Dialog.Modules.CompetitionModule.ValidationRules
{
    public class IndividualDrawInputValidationRule : ValidationRule
    {
        private readonly List<IndividualCompetitor> _competitors;
        private readonly List<EditableIndividualResult> _results;

        private readonly ResourceManager _rm = new(typeof(Resources.I18N.Strings));

        /// <summary>
        /// The base constructor makes the rule run after new values reach the row (UpdatedValue)
        /// and also when the target is updated.
        /// </summary>
        public IndividualDrawInputValidationRule(List<IndividualCompetitor> competitors, List<EditableIndividualResult> results) : base(ValidationStep.UpdatedValue, true)
        {
            _competitors = competitors;
            _results = results;
        }

        public override ValidationResult Validate(object value,
            CultureInfo cultureInfo)
        {
            var bindingGroup = value as BindingGroup;
            // Anything other than a binding group holding exactly one row passes unchecked.
            if (bindingGroup == null || bindingGroup.Items.Count != 1)
            {
                return ValidationResult.ValidResult;
            }

            var result = bindingGroup.Items[0] as EditableIndividualResult;

            var isValid = new ValidationResult(true, null);

            if (result.CNR.HasValue)
            {
                // More than one row in _results with this CNR means the competitor is drawn twice.
                if (_results.Count(x => x.CNR == result.CNR) > 1)
                {
                    isValid = new ValidationResult(false, _rm.GetString("DrawValidation_CnrAlreadyStarting"));
                }
                else if (!_competitors.Exists(x => x.CNR == result.CNR))
                {
                    isValid = new ValidationResult(false, _rm.GetString("DrawValidation_CnrDoesNotExist"));
                }
            }

            // All checks run and each failure replaces the earlier result, so a row with start
            // number 0 that also duplicates a pair reports only the duplicate-pair message.
            if (result.StartNumber <= 0)
            {
                isValid = new ValidationResult(false, _rm.GetString("DrawValidation_PairNumberZeroOrSmaller"));
            }

            if (_results.Count(x => x.StartNumber == result.StartNumber && x.Armband == result.Armband) > 1)
            {
                isValid = new ValidationResult(false, _rm.GetString("DrawValidation_DuplicatePair"));
            }

            //No need to set the association if the validation fails, as the association will be invalid.
            if (isValid.IsValid)
            {
                //Set association by CNR:
                SetCompetitor(result);
            }

            // Written back so the row itself carries the outcome for code that reads IsValid.
            result.IsValid = isValid.IsValid;

            return isValid;
        }
        
        /// <summary>
        /// Prefers the CNR, and only a row without one is matched by its skater. If neither is set,
        /// Competitor keeps its value; a skater with no matching competitor sets it to null.
        /// </summary>
        private void SetCompetitor(EditableIndividualResult result)
        {
            if (result.CNR.HasValue)
            {
                var individualCompetitor = _competitors.FirstOrDefault(x => x.CNR == result.CNR);
                result.Competitor = individualCompetitor;
            }
            else if (result.Skater != null)
            {
                var individualCompetitor = _competitors.FirstOrDefault(x => x.Skater == result.Skater);
                result.Competitor = individualCompetitor;

            }
        }
    }
}
