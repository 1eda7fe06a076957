/*
 * Subclasses the WPF DocumentViewer, loading its markup in the constructor and adding no logic.
 */
using System.Windows.Controls;

namespace FenraTor.Printing
{
    public partial class FenraTorDocumentViewer : DocumentViewer
    {
        public FenraTorDocumentViewer()
        {
            InitializeComponent();
        }
    }
}
