// Finds a control inside a DataGrid cell's visual tree.
using System.Windows;
using System.Windows.Media;

namespace FenraTor.Infrastructure.Extensions
{
    public static class DataGridExtension
    {
        /// <summary>
        /// The first descendant of type T, depth first; null when there is none.
        /// </summary>
        public static T GetVisualChild<T>(Visual parent) where T : Visual
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                if (VisualTreeHelper.GetChild(parent, i) is not Visual child) continue;
                if (child is T match) return match;
                if (GetVisualChild<T>(child) is { } nested) return nested;
            }
            return null;
        }
    }
}
