// Gap filled from the callers (009 builds it as an options tab with its context) and 008's strings: the
// database tab.
using Prism.Commands;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Options.Support;

namespace FenraTor.Options.ViewModels;

/// <summary>
/// The connection string of the program's config file, tested and saved as in the connection window;
/// a saved string also becomes the context's, so new database contexts use it. Shows the data folder.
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
        _appContext.ConnectionString = ConnectionString;
    }
}
