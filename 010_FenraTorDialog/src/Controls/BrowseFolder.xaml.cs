/*
 * Lets the user pick a folder with a Windows Forms folder browser and writes the chosen path into
 * the control's text box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace FenraTor.Dialog.Controls
{
    /// <summary>
    /// Логика взаимодействия для BrowseFolder.xaml
    /// </summary>
    public partial class BrowseFolder : System.Windows.Controls.UserControl
    {
        public BrowseFolder()
        {
            InitializeComponent();
            // One dialog lives as long as the control, so its SelectedPath carries over as the
            // starting folder on the next browse.
            Dialog = new FolderBrowserDialog();
        }

        public FolderBrowserDialog Dialog { get; }

        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            // On cancel or close the text box keeps its previous value.
            if (Dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                FolderPathTextBox.Text = Dialog.SelectedPath;
            }
        }
    }
}
