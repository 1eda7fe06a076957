using System;
using System.Globalization;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Controls.MessageBox;

namespace FenraTor.Infrastructure.Interfaces
{
    /// <summary>
    /// Interface, defining the application context.
    /// </summary>
    public interface IAppContext : System.ComponentModel.INotifyPropertyChanged, IDisposable, IDbContextFactory
    {
        /// <summary>
        /// Gets or sets the selected competitive event.
        /// </summary>
        Event? SelectedEvent { get; set; }
        
        /// <summary>
        /// Gets or sets the selected competition.
        /// </summary>
        Competition? SelectedCompetition { get; set; }
        
        /// <summary>
        /// Gets or sets the database connection string.
        /// </summary>
        string ConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the culture info.
        /// </summary>
        CultureInfo CultureInfo { get; set; }

        /// <summary>
        /// Gets the application data folder.
        /// </summary>
        string AppDataFolder { get; }

        /// <summary>
        /// Gets the app version.
        /// </summary>
        string AppVersion { get; }

        /// <summary>
        /// Gets or sets the lap time precision.
        /// </summary>
        int LapTimePrecision { get; set; }

        /// <summary>
        /// Opens the application data folder in windows explorer.
        /// </summary>
        void OpenAppDataFolderInExplorer();

        /// <summary>
        /// Writes settings that are waiting to be saved at once (e.g. before the application restarts).
        /// </summary>
        void FlushPendingSettings();
    }
}
