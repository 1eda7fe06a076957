/*
 * A plain WPF window whose content is defined entirely in its XAML.
 */
using System.Windows;

namespace FenraTor.Printing
{
    public partial class SettingsView : Window
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
