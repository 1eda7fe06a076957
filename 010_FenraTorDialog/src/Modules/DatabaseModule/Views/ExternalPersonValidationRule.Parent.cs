using System.Windows;
using System.Windows.Media;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views;

public partial class ExternalPersonValidationRule
{
    /// <summary>
    /// The nearest ancestor of type T in the visual tree (logical tree for non-visual elements), or
    /// null when there is none.
    /// </summary>
    private static T FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        var current = child;
        while (current != null)
        {
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            if (current is T parent) return parent;
        }
        return null;
    }
}
