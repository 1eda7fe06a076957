/*
 * Builds the tabbed options dialog. The constructor creates one view model per tab in display
 * order, all sharing the same app context, and then selects the first tab. The scoreboard tab is
 * added only when the context's scoreboard controller is a ScoreboardViewModel. The D-Line tab
 * receives the D-Line output service's Refresh method as its callback. The dialog always allows
 * closing, and its title comes from the "title" dialog parameter.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using Prism.Services.Dialogs;
using FenraTor.Infrastructure.Abstract;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Options.ViewModels;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.Services.DLine;
using FenraTor.Scoreboard.Services.Venus;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.ViewModels;

public class OptionsViewModel : BaseTabControlViewModel, IDialogAware
{
    private readonly IScoreboardAppContext _appContext;
    private readonly ILoggerFactory _loggerFactory;

    public OptionsViewModel(IScoreboardAppContext appContext, ILoggerFactory loggerFactory, VenusOutputService venusOutput, DLineOutputService dLineOutput)
    {
        _appContext = appContext;
        _loggerFactory = loggerFactory;
        TabViewModels = new ObservableCollection<ITabViewModel>();
        TabViewModels.Add(new GeneralOptionsViewModel(appContext, _loggerFactory));
        TabViewModels.Add(new DatabaseOptionsViewModel(appContext));

        // Other controller types get no scoreboard tab, so the tab count and positions vary.
        if (_appContext.ScoreboardController is ScoreboardViewModel)
            TabViewModels.Add(new ScoreboardOptionsViewModel(_appContext,
                _appContext.ScoreboardController as ScoreboardViewModel));

        TabViewModels.Add(new VenusOptionsViewModel(appContext, venusOutput));
        // Passes Refresh as a method group, so the D-Line tab triggers a refresh without holding
        // the service itself.
        TabViewModels.Add(new DLineOptionsViewModel(appContext, dLineOutput.Refresh));

        SelectTabViewModel = TabViewModels[0];
    }

    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // Reads the title passed by whoever opened the dialog.
        Title = parameters.GetValue<string>("title");
    }

    public string Title { get; private set; }

    public event Action<IDialogResult> RequestClose;
}
