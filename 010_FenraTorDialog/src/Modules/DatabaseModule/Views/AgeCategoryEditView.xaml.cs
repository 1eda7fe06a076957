/*
 * Builds the edit form for an age category: a code box, a name box and two age spinners each
 * limited to 0 through 120, followed by Save and Cancel.
 */
using FenraTor.Dialog.Abstract;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.Core.Converters;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views;

public class AgeCategoryEditView : EntityEditView
{
    public AgeCategoryEditView(ViewModels.AgeCategoryEditViewModel viewModel) : base(viewModel)
    {
        // The inverse converter makes the code read-only whenever the data context's IsNewEntity
        // is false, so a code can only be typed when creating a category.
        AddControl<TextBox>("Code")
            .SetBinding(TextBox.IsReadOnlyProperty,
                new Binding
                {
                    Path = new PropertyPath(nameof(viewModel.IsNewEntity)),
                    Converter = new InverseBoolConverter()
                });
        AddControl<TextBox>("Name");
        var minimumAge = AddControl<IntegerUpDown>("MinAge");
        minimumAge.Maximum = 120;
        minimumAge.Minimum = 0;
        var maximumAge = AddControl<IntegerUpDown>("MaxAge");
        maximumAge.Maximum = 120;
        maximumAge.Minimum = 0;

        FinalizeDialog("Save", "Cancel");
    }
}
