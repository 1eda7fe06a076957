// Enter, test and save the SQL Server connection string (007, 009 and 011 open it when the config file holds
// no usable connection string).
using System.Data.SqlClient;
using System.Resources;
using Prism.Commands;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Support;
using FenraTor.Options.Resources.I18N;

namespace FenraTor.Options.Support;

/// <summary>
/// Edits server, database and login of the connection string CSInitializer keeps in the config file;
/// other keywords of the stored string are kept. Save first opens a connection on the new string and
/// writes it only when that works.
/// </summary>
public class DbConnectionViewModel : ViewModel
{
    private readonly string _configFilePath;
    private readonly SqlConnectionStringBuilder _stored;
    private string _server;
    private string _database;
    private string _userName;
    private string _password;
    private bool _integratedSecurity;
    private string _status;

    public DbConnectionViewModel(string configFilePath)
    {
        _configFilePath = configFilePath;
        try
        {
            _stored = new SqlConnectionStringBuilder(CSInitializer.Load(configFilePath) ?? string.Empty);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or KeyNotFoundException or
                                              System.Xml.XmlException or System.IO.IOException)
        {
            _stored = new SqlConnectionStringBuilder();
        }
        _server = _stored.DataSource;
        _database = _stored.InitialCatalog;
        _userName = _stored.UserID;
        _password = _stored.Password;
        _integratedSecurity = _stored.IntegratedSecurity || string.IsNullOrEmpty(_userName);
        TestCommand = new DelegateCommand(async () => await TestAsync());
        SaveCommand = new DelegateCommand(async () =>
        {
            if (await TestAsync()) Save();
        });
    }

    protected ResourceManager Rm { get; } = new(typeof(Strings));

    public string Title => Rm.GetString("SetDatabaseWindow_Title");
    public string Server { get => _server; set => SetProperty(ref _server, value); }
    public string Database { get => _database; set => SetProperty(ref _database, value); }
    public string UserName { get => _userName; set => SetProperty(ref _userName, value); }
    public string Password { get => _password; set => SetProperty(ref _password, value); }
    public bool IntegratedSecurity { get => _integratedSecurity; set => SetProperty(ref _integratedSecurity, value); }

    /// <summary>The outcome of the last test: Success, or Failure with the server's message.</summary>
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    public DelegateCommand TestCommand { get; }
    public DelegateCommand SaveCommand { get; }

    /// <summary>Raised after the string was written to the config file.</summary>
    public event EventHandler Saved;

    public string ConnectionString
    {
        get
        {
            var builder = new SqlConnectionStringBuilder(_stored.ConnectionString)
            {
                DataSource = Server ?? string.Empty,
                InitialCatalog = Database ?? string.Empty,
                IntegratedSecurity = IntegratedSecurity
            };
            builder.Remove("User ID");
            builder.Remove("Password");
            if (!IntegratedSecurity)
            {
                builder.UserID = UserName ?? string.Empty;
                builder.Password = Password ?? string.Empty;
            }
            return builder.ConnectionString;
        }
    }

    /// <summary>Opens (and closes) a connection on the entered string.</summary>
    public async Task<bool> TestAsync()
    {
        try
        {
            await using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();
            Status = Rm.GetString("Success");
            return true;
        }
        catch (Exception exception) when (exception is SqlException or InvalidOperationException or ArgumentException)
        {
            Status = $"{Rm.GetString("Failure")}: {exception.Message}";
            return false;
        }
    }

    protected virtual void Save()
    {
        CSInitializer.Save(_configFilePath, ConnectionString);
        Saved?.Invoke(this, EventArgs.Empty);
    }
}
