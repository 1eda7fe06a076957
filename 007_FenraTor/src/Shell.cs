using System.Windows;

namespace FenraTor
{
    /// <summary>
    /// Interaction logic for Shell.xaml
    /// </summary>
    public partial class Shell : Window
    {
        /// <summary>
        /// This is the main window. App.CreateShell resolves it only after the licence and database
        /// connection checks pass.
        /// </summary>
        public Shell()
        {
            InitializeComponent();
        }
    }
}
