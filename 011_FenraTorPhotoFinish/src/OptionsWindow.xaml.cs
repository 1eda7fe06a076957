// The options window.
using System.Windows;

namespace FenraTor.PhotoFinish;

internal partial class OptionsWindow : Window
{
    /// <summary>
    /// Loads the XAML; the opener supplies the owner and the DataContext.
    /// </summary>
    public OptionsWindow() => InitializeComponent();
}
