/*
 * Minimal view model for the options dialog: it supplies a localized title from the Strings
 * resources, lets the dialog close at any time, and raises RequestClose nowhere.
 */
using System;
using System.Resources;
using Prism.Services.Dialogs;
using FenraTor.Toolbar.Resources.I18N;

namespace FenraTor.Toolbar.ViewModels
{
    public class OptionsViewModel : IDialogAware
    {
        private readonly ResourceManager _rm = new(typeof(Strings));


        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
        }

        public event Action<IDialogResult> RequestClose;

        public string Title => _rm.GetString("OptionsView_Title");
    }
}
