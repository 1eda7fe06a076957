/*
 * Validates one edited row of a team draw grid. A row with a CNR must be unique among the results
 * and belong to a known team, and its race number must be positive. Duplicate races are detected
 * on the pair of start number and armband. A later failing check replaces an earlier message. A
 * valid row gets its team competitor, and IsValid mirrors the outcome.
 */
using FenraTor.Dialog.Modules.CompetitionModule.ViewModels;
using FenraTor.Dialog.Resources.I18N;
using FenraTor.DAL.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Windows.Controls;
using System.Windows.Data;

namespace FenraTor.Dialog.Modules.CompetitionModule.ValidationRules
{
    public class TeamDrawInputValidationRule : ValidationRule
    {
        private readonly List<TeamCompetitor> _competitors;
        private readonly List<EditableTeamResult> _results;
        private readonly ResourceManager _rm = new ResourceManager(typeof(FenraTor.Dialog.Resources.I18N.Strings));
        /// <summary>
        /// The base arguments make the rule run on the updated value and also when the binding
        /// target is updated.
        /// </summary>
        public TeamDrawInputValidationRule(List<TeamCompetitor> competitors, List<EditableTeamResult> results) :
            base(ValidationStep.UpdatedValue, true)
        {
            _competitors = competitors;
            _results = results;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            BindingGroup bg = value as BindingGroup;

            // Only a BindingGroup holding exactly one item is checked, and anything else is
            // reported valid.
            if (bg == null || bg.Items.Count != 1)
                return ValidationResult.ValidResult;

            EditableTeamResult result = bg.Items[0] as EditableTeamResult;

            ValidationResult validationResult = new ValidationResult(true, null);

            if (result.CNR != null)
            {
                if (_results.Count(x => x.CNR == result.CNR) > 1)
                    validationResult = new ValidationResult(false, _rm.GetString("DrawValidation_TeamAlreadyStarting"));

                else if (!_competitors.Exists(x => x.CNR == result.CNR))
                    validationResult = new ValidationResult(false, _rm.GetString("DrawValidation_TeamDoesNotExist"));
            }

            if (result.StartNumber <= 0)
                validationResult = new ValidationResult(false, _rm.GetString("DrawValidation_RaceNumberZeroOrSmaller"));

            // Rows may share a start number when their armbands differ. Two rows with start number
            // 4 and the same armband both fail.
            if (_results.Count(x => x.StartNumber == result.StartNumber && x.Armband == result.Armband) > 1)
                    validationResult = new ValidationResult(false, _rm.GetString("DrawValidation_DuplicateRace"));

            if(validationResult.IsValid)
                SetTeamCompetitor(result);

            result.IsValid = validationResult.IsValid;

            return validationResult;
        }

        /// <summary>
        /// Only a CNR match assigns the competitor, and without a CNR the existing Competitor
        /// stays. A CNR that matches no team cannot reach here, because it fails validation first.
        /// </summary>
        private void SetTeamCompetitor(EditableTeamResult result)
        {
            if(result.CNR.HasValue)
            {
                var competitor = _competitors.FirstOrDefault(x => x.CNR == result.CNR);

                result.Competitor = competitor;
            }
        }
    }
}
