/*
 * Declares a StackPanel subtype that adds no members of its own.
 */
using System.Windows.Controls;

namespace FenraTor.Dialog.Controls
{
    public class DateTimeControl : StackPanel
    {
    }
}
