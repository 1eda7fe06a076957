using System;
using System.ComponentModel;
using FenraTor.DAL.Abstract;
using FenraTor.Port.Abstract;

namespace FenraTor.Infrastructure.Interfaces
{
    /// <summary>
    /// Adds the skating-specific settings, sound effects, clock and licensing to the timing
    /// context.
    /// </summary>
    public interface IFenraTorContext :ITimingAppContext, IAppContext, INotifyPropertyChanged, IDisposable, IDbContextFactory
    {
        /// <summary>
        /// Holds the last used start numer. Get's updated when a transponder has been detected by a timing device.  
        /// </summary>
        int? LastStartNumber { get; set; }

        /// <summary>
        /// Gets or sets the visual theme of the application.
        /// </summary>
        ApplicationTheme Theme { get; set; }
        
        /// <summary>
        /// Gets or sets the application clock. This clock is used to sync all operational time between the workstations on the network.
        /// Monitoring, connecting and connected transponders for instance.
        /// </summary>
        IApplicationClock ApplicationClock { get; set; }
        
        /// <summary>
        /// Gets or sets the auto switch timer. This is the time (in seconds) from the "Ready Signal" that the Photo Receive shoudl switch to
        /// the Video Screen. When the timer is null, no automatic switch will take place.
        /// </summary>
        int? AutoSwitchTimer { get; set; }

        /// <summary>
        /// Gets or sets the a value that indicates whether the current client is working with the applicationclock.  
        /// </summary>
        bool IsMasterClock { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates whether the pased sound effect is enabled or not.   
        /// </summary>
        Boolean PassingSoundEffect { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates whether the start sound effect is enabled or not.   
        /// </summary>
        Boolean StartSoundEffect { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates whether the final lap sound effect is enabled or not.   
        /// </summary>
        Boolean FinalLapSoundEffect { get; set; }

        /// <summary>
        /// The folder for the event's files.
        /// </summary>
        string EventFolder { get; }
        
        /// <summary>
        /// Gets or sets the output folder for export excel and TSR.
        /// </summary>
        string OutputFolder { get; set; }

        /// <summary>
        /// How long the transponder indicator stays visible.
        /// </summary>
        int TransponderIndicatorTimeOut { get; set; }

        string GemboxDocumentLicense { get; }

        string GemboxSpreadsheetLicense { get; }

        string ScgConnectionString { get; }

        string ApiKey { get; set; }

        string ApiServerHost { get; set; }

        /// <summary>
        /// Tells whether the World Cup licence is present.
        /// </summary>
        bool HasWorldCupLicense { get; }
        
        /// <summary>
        /// Tells whether the API licence is present.
        /// </summary>
        bool HasApiLicense { get; }
    }
}
