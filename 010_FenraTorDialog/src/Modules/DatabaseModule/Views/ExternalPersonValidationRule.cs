/*
 * Row validation rule that rejects the external identifier list when two entries share a Source.
 * It reaches the list through the BindingGroup owner's enclosing UserControl, whose DataContext is
 * expected to be a ListCollectionView over EditableExternalPersonId items.
 */
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using ValidationResult = System.Windows.Controls.ValidationResult;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views;

public partial class ExternalPersonValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        var bindingGroup = value as BindingGroup;
        var owner = bindingGroup?.Owner;
        var parent = FindParent<UserControl>(owner);
        // With no enclosing UserControl, the row passes without being checked.
        if (parent is null) return ValidationResult.ValidResult;
        var viewModel = (parent.DataContext as ListCollectionView)?.SourceCollection as IList<EditableExternalPersonId>;

        foreach (var item in viewModel)
        {
            // For example, sources A, B, A fail at the first A, whose count is 2; an empty list
            // passes.
            if (viewModel!.Count(x => x.Source == item.Source) > 1)
            {
                return new ValidationResult(false, "Only one source allowed per source type");
            }
        }
        return ValidationResult.ValidResult;
    }
}
