/*
 * Tab control for the options pages. The view-model constructor sets DataContext so the XAML
 * bindings resolve against an OptionsViewModel.
 */
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using FenraTor.Scoreboard.Resources.I18N;
using FenraTor.Scoreboard.ViewModels;

namespace FenraTor.Scoreboard.Views;

/// <summary>
/// Interaction logic for OptionsView.xaml
/// </summary>
public partial class OptionsView : TabControl
{
    /// <summary>
    /// Reads localized strings from the Strings resources.
    /// </summary>
    private readonly ResourceManager _rm = new ResourceManager(typeof(Strings));
    public OptionsView()
    {
        InitializeComponent();
    }

    public OptionsView(OptionsViewModel viewmodel)
        :this()
    {
        DataContext = viewmodel;
    }
}
