// Stand-in for the Xceed WPF Toolkit's MessageBox: hands the call on to the WPF message box.
using System.Windows;

namespace Xceed.Wpf.Toolkit
{
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button) =>
            System.Windows.MessageBox.Show(messageText, caption, button);
    }
}
