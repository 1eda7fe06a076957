// The database tab of the options dialog (009 builds it as an options tab with its context).
using System.Windows;
using Prism.Commands;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Options.Support;

namespace FenraTor.Options.ViewModels;

/// <summary>
/// The connection string of the program's config file, tested and saved as in the connection window;
/// the program's database contexts were built on the old string, so saving asks for a restart and shuts
/// down. Shows the data folder.
/// </summary>
public class DatabaseOptionsViewModel : DbConnectionViewModel, ITabViewModel
{
    private readonly IAppContext _appContext;

    public DatabaseOptionsViewModel(IAppContext appContext) : base(Infrastructure.Services.AppContext.ConfigFilePath)
    {
        _appContext = appContext;
        OpenDataFolderCommand = new DelegateCommand(appContext.OpenAppDataFolderInExplorer);
    }

    public string Header => Rm.GetString("DatabaseUserControl_Title");
    public string DataFolder => _appContext.AppDataFolder;
    public DelegateCommand OpenDataFolderCommand { get; }

    protected override void Save()
    {
        base.Save();
        MessageBox.Show(Rm.GetString("SavedConnection_Message"), Rm.GetString("SavedConnection_Title"), MessageBoxButton.OK);
        Application.Current.Shutdown();
    }
}
