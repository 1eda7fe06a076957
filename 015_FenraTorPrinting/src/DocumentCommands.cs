/*
 * Defines one static routed UI command whose name and text are both PrintWithOwner.
 */
using System.Windows.Input;

namespace FenraTor.Printing;

public static class DocumentCommands
{
    public static readonly RoutedUICommand PrintWithOwner = new("PrintWithOwner", "PrintWithOwner", typeof(DocumentCommands));
}
