using System.Windows.Controls;

namespace FenraTor.Dialog.Controls
{
    /// <summary>
    /// Логика взаимодействия для ActionTextBox.xaml
    /// </summary>
    public partial class ActionTextBox : UserControl
    {
        public ActionTextBox()
        {
            // InitializeComponent must run first, because it creates InputTextBox and ActionButton
            // from the XAML.
            InitializeComponent();
        }

    }
}
