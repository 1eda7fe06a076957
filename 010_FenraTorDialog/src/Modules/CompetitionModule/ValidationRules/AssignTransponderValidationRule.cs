/*
 * Checks one transponder-assignment row in a WPF binding and, as it goes, links the row to the
 * matching competitor and transponder objects. The three collection sources must be set before
 * use, and their Source values are read as sequences of competitors, transponders and assignment
 * rows. Validate checks the CNR first, then the transponder id format and existence, then
 * duplicates, and returns at the first failure. Because of that order, a Competitor or Transponder
 * link may already be written when a later check fails.
 */
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Modules.CompetitionModule.ViewModels;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Data;

namespace FenraTor.Dialog.Modules.CompetitionModule.ValidationRules
{
    public class AssignTransponderValidationRule : ValidationRule
    {
        /// <summary>
        /// Static, so every instance shares one lookup of the localized error messages.
        /// </summary>
        private static readonly ResourceManager ResourceManager = new(typeof(Resources.I18N.Strings));

        public CollectionViewSource AvailableCompetitors
        {
            get; set;
        }
        public CollectionViewSource AvailableTransponders
        {
            get; set;
        }
        public CollectionViewSource EditableAssignments
        {
            get; set;
        }

        /// <summary>
        /// Validates the CNR by looking for participant in competition.
        /// Validates transponder id.
        /// Prevents assigning the same transponder to the same competitor multiple times.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Without all three sources nothing can be looked up, so the row is reported invalid
            // instead of checked.
            if (AvailableCompetitors == null ||
                AvailableTransponders == null ||
                EditableAssignments == null)
            {
                return new ValidationResult(false, ResourceManager.GetString("AssignTransponderValidationRule_CollectionNullError"));
            }

            // get assignment being validated (via data context)
            var availableCompetitors = (IEnumerable<IndividualCompetitor>)AvailableCompetitors.Source;
            // The rule expects the binding expression itself as the value; its DataItem is the row
            // under edit.
            var reviewedAssignment = (EditableTransponderAssignment)((BindingExpression)value).DataItem;

            // validate cnr
            if (reviewedAssignment.CNR.HasValue)
            {
                // A row without a CNR skips this check and keeps whatever competitor it had.
                var competitor = availableCompetitors.FirstOrDefault(x => x.CNR == reviewedAssignment.CNR.Value);

                if (competitor == null)
                {
                    return new ValidationResult(false, string.Format(ResourceManager.GetString("AssignTransponderValidationRule_CompetitorDoesNotExist"), reviewedAssignment.CNR));
                }

                reviewedAssignment.Competitor = competitor;
            }

            // validate transponder
            if (string.IsNullOrEmpty(reviewedAssignment.TransponderId))
            {
                return new ValidationResult(true, null);
            }

            var availableTransponders = (IEnumerable<Transponder>)AvailableTransponders.Source;

            // The id must be exactly three digits followed by L or R: "042L" passes, while "42L"
            // or "042l" fails with the format message.
            if (Regex.IsMatch(reviewedAssignment.TransponderId, "^(\\d{3})([LR])$"))
            {
                var transponder = availableTransponders.FirstOrDefault(x => x.TransponderId == reviewedAssignment.TransponderId);

                if (transponder == null)
                {
                    return new ValidationResult(false, string.Format(ResourceManager.GetString("AssignTransponderValidationRule_TransponderDoesNotExist"), reviewedAssignment.TransponderId));
                }
                else
                {
                    reviewedAssignment.Transponder = transponder;
                }
            }
            else
            {
                return new ValidationResult(false, string.Format(ResourceManager.GetString("AssignTransponderValidationRule_InvalidTransponderIdFormat"), reviewedAssignment.TransponderId));
            }
            // validate no existing assignments
            var existingAssignments = (IEnumerable<EditableTransponderAssignment>)EditableAssignments.Source;


            // Rows are compared by reference so the row does not match itself; CNR equality is
            // nullable, so two rows that both lack a CNR and share "042L" count as duplicates.
            if (existingAssignments.Any(x => x != reviewedAssignment && x.CNR == reviewedAssignment.CNR && x.TransponderId == reviewedAssignment.TransponderId))
            {
                return new ValidationResult(false, string.Format(ResourceManager.GetString("AssignTransponderValidationRule_AssignmentAlreadyExists"), reviewedAssignment.CNR, reviewedAssignment.TransponderId));
            }

            return new ValidationResult(true, null);
        }
    }
}
