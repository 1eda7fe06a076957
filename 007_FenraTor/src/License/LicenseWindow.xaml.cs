/*
 * Code-behind for the license window; the second constructor binds the given view model as
 * DataContext.
 */
using System.Windows;

namespace FenraTor.License
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();
        }

        public LicenseWindow(LicenseViewModel viewModel) : this()
        {
            DataContext = viewModel;
        }
    }
}
