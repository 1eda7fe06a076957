/*
 * Lets a DataGrid opt in, through an attached true flag, to having the editing combo boxes of its
 * DataGridComboBoxColumns use the implicit ComboBox style from resources. The flag's change
 * callback manages a PreparingCellForEdit handler, which restyles each ComboBox as its cell enters
 * edit mode.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenraTor.Infrastructure.Controls;

/// <summary>
/// Gives editable DataGrid combo boxes the application's implicit ComboBox style.
/// </summary>
public static class DataGridComboBoxTheme
{
    public static readonly DependencyProperty UseHostStyleProperty = DependencyProperty.RegisterAttached(
        "UseHostStyle",
        typeof(bool),
        typeof(DataGridComboBoxTheme),
        new PropertyMetadata(false, OnUseHostStyleChanged));

    public static bool GetUseHostStyle(DependencyObject element) =>
        (bool)element.GetValue(UseHostStyleProperty);

    public static void SetUseHostStyle(DependencyObject element, bool value) =>
        element.SetValue(UseHostStyleProperty, value);

    private static void OnUseHostStyleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not DataGrid dataGrid)
        {
            return;
        }

        // Removing before adding keeps a single subscription however often true is set, and
        // setting false leaves none.
        dataGrid.PreparingCellForEdit -= OnPreparingCellForEdit;
        if ((bool)args.NewValue)
        {
            dataGrid.PreparingCellForEdit += OnPreparingCellForEdit;
        }
    }

    private static void OnPreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs args)
    {
        // Columns with their own EditingElementStyle are left alone; only the built-in default
        // editing style is replaced.
        if (args.Column is not DataGridComboBoxColumn comboBoxColumn ||
            comboBoxColumn.EditingElementStyle != DataGridComboBoxColumn.DefaultEditingElementStyle ||
            args.EditingElement is not ComboBox comboBox)
        {
            return;
        }

        if (comboBox.TryFindResource(typeof(ComboBox)) is Style)
        {
            // A resource reference rather than the found Style, so the combo box follows later
            // changes to that style resource.
            comboBox.SetResourceReference(FrameworkElement.StyleProperty, typeof(ComboBox));
        }
    }
}
