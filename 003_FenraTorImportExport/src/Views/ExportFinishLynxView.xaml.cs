/*
 * Saves text produced by the FinishLynx export view model to a file the user chooses. The view
 * subscribes to the view model's SaveToFile event; each raise builds a save dialog whose filter
 * and default file name depend on the file type key, then writes the content as ASCII bytes when
 * the user confirms.
 */
namespace FenraTor.ImportExport.Views
{
    using System;
    using System.Resources;
    using System.Windows.Controls;
    using System.Text;
    using Infrastructure.Annotations;
    using Microsoft.Win32;
    using Resources.I18N;
    using ViewModels;

    public partial class ExportFinishLynxView : UserControl
    {
        private readonly ResourceManager _resourceManager = new(typeof(Resources.I18N.Strings));

        /// <summary>
        /// Throws InvalidCastException if DataContext holds another type and returns null when
        /// DataContext is null.
        /// </summary>
        public ExportFinishLynxViewModel ViewModel => (ExportFinishLynxViewModel)DataContext;

        /// <summary>
        /// Leaves DataContext unset and subscribes to nothing; only the other constructor wires up
        /// saving.
        /// </summary>
        public ExportFinishLynxView()
        {
            InitializeComponent();
        }

        public ExportFinishLynxView([NotNull] ExportFinishLynxViewModel viewModel)
            : this()
        {
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));

            // The view model's event now holds a reference to this view.
            viewModel.SaveToFile += OnFileSave;
        }

        private void OnFileSave(string fileType, string content)
        {
            var saveCsvFileDialog = GetSaveCsvFileDialog(fileType);

            // Nothing is written when the user cancels or the content is null, though the dialog
            // is still shown in the null case.
            if (saveCsvFileDialog.ShowDialog().GetValueOrDefault() && content != null)
            {
                // The using declaration closes the stream when the block ends.
                using var stream = saveCsvFileDialog.OpenFile();

                // Encoding.ASCII replaces every character outside the 7-bit range with '?'.
                var bytes = Encoding.ASCII.GetBytes(content);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        private SaveFileDialog GetSaveCsvFileDialog(string fileType)
        {
            var saveCsvFileDialog = new SaveFileDialog()
            {
                Title = _resourceManager.GetString(nameof(Strings.SaveCsvFileDialog_Title)),
            };

            // "people", "events" and "heats" map to .ppl, .evt and .sch with a default name of
            // lynx plus that extension; any other key, null included, gets the CSV filter and no
            // default name.
            switch (fileType)
            {
                case "people":
                    saveCsvFileDialog.Filter = "ppl files|*.ppl";
                    saveCsvFileDialog.FileName = $"lynx.ppl";
                    break;

                case "events":
                    saveCsvFileDialog.Filter = "evt files|*.evt";
                    saveCsvFileDialog.FileName = $"lynx.evt";
                    break;

                case "heats":
                    saveCsvFileDialog.Filter = "sch files|*.sch";
                    saveCsvFileDialog.FileName = $"lynx.sch";
                    break;

                default:
                    saveCsvFileDialog.Filter = $"{_resourceManager.GetString(nameof(Strings.CSVFileDialogFilterName))}|*.csv";
                    break;
            }

            return saveCsvFileDialog;
        }
    }
}
