/*
 * Validates one edited row of a mass-start draw grid against the full lists of competitors and
 * draw results. A row with a CNR must be unique among the results and belong to a known
 * competitor, and its start and cap numbers must be positive and unique. The checks run in
 * sequence, and a later failing check replaces an earlier message, so the last failure is the one
 * reported. A valid row is linked to its competitor, and the outcome is written to the row's
 * IsValid.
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
    public class MassStartDrawInputValidationRule : ValidationRule
    {
        /// <summary>
        /// Both lists are stored as references, so the duplicate counts see their contents at the
        /// time of validation.
        /// </summary>
        private readonly List<IndividualCompetitor> _competitors;
        private readonly List<EditableMassStartResult> _results;
        /// <summary>
        /// Message texts are looked up by key in the Strings resources for the current UI culture.
        /// </summary>
        private readonly ResourceManager _rm = new ResourceManager(typeof(FenraTor.Dialog.Resources.I18N.Strings));

        /// <summary>
        /// Runs on the updated value with ValidatesOnTargetUpdated set, so the rule is
        /// expected on a row BindingGroup rather than a single cell.
        /// </summary>
        public MassStartDrawInputValidationRule(List<IndividualCompetitor> competitors, List<EditableMassStartResult> results) :
            base(ValidationStep.UpdatedValue, true)
        {
            _competitors = competitors;
            _results = results;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            BindingGroup bg = value as BindingGroup;

            // Anything other than a group bound to exactly one row passes without checks.
            if (bg == null || bg.Items.Count != 1)
                return ValidationResult.ValidResult;

            EditableMassStartResult result = bg.Items[0] as EditableMassStartResult;

            ValidationResult validationResult = new ValidationResult(true, null);

            if (result.CNR != null)
            {
                // The count includes the row itself, so more than one match means another row has
                // the same CNR. The existence check runs only when the CNR is not duplicated.
                if (_results.Count(x => x.CNR == result.CNR) > 1)
                    validationResult = new ValidationResult(false, _rm.GetString("DrawValidation_CnrAlreadyStarting"));

                else if (!_competitors.Exists(x => x.CNR == result.CNR))
                    validationResult = new ValidationResult(false, _rm.GetString("DrawValidation_CnrDoesNotExist"));
            }

            if (result.StartNumber <= 0)
                validationResult = new ValidationResult(false, _rm.GetString("DrawValidation_StartNumberZeroOrSmaller"));

            // Example: if two rows both have start number 3, each counts 2 and both rows fail.
            if (_results.Count(x => x.StartNumber == result.StartNumber) > 1)
                    validationResult = new ValidationResult(false, _rm.GetString("DrawValidation_MassStartDuplicateStartNumber"));

            if (result.CapNumber <= 0)
                validationResult = new ValidationResult(false, _rm.GetString("DrawValidation_CapNumberZeroOrSmaller"));

            if (_results.Count(x => x.CapNumber == result.CapNumber) > 1)
                    validationResult = new ValidationResult(false, _rm.GetString("DrawValidation_DuplicateCapNumber"));

            // The competitor is assigned only after every check has passed.
            if (validationResult.IsValid)
                SetCompetitor(result);

            // The outcome is stored on the row as well as returned to the binding.
            result.IsValid = validationResult.IsValid;

            return validationResult;
        }
        /// <summary>
        /// Matches by CNR when one is set, otherwise by Skater. If neither is set, the existing
        /// Competitor is kept.
        /// </summary>
        private void SetCompetitor(EditableMassStartResult result)
        {
            if (result.CNR.HasValue)
            {
                var competitor = _competitors.FirstOrDefault(x => x.CNR == result.CNR);

                result.Competitor = competitor;
            }
            else if (result.Skater != null)
            {
                var competitor = _competitors.FirstOrDefault(x => x.Skater == result.Skater);

                result.Competitor = competitor;
            }
        }
    }
}
