using System.Windows.Controls;

namespace FenraTor.Infrastructure.Controls.MessageBox
{
    public partial class ConfirmationDialogView : UserControl
    {
        /// <summary>
        /// Loads the XAML layout; the named image, text and buttons exist only after this call.
        /// </summary>
        public ConfirmationDialogView()
        {
            InitializeComponent();
        }
    }
}
