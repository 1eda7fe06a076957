// Gap filled from 011's strings (Options menu, General and Clock tabs): the options window.
using System.Windows;

namespace FenraTor.PhotoFinish;

internal partial class OptionsWindow : Window
{
    public OptionsWindow() => InitializeComponent();
}
