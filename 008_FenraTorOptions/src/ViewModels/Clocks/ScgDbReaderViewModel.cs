/*
 * Edits the connection string and event id of an SCG database reader. Both properties write
 * directly into the device, so there is no separate copy to save. Each change re-queries the save
 * command.
 */
using System;
using System.Data.Common;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Options.ViewModels.Clocks;
using FenraTor.Port.Concrete.Protocols.PhotoFinish.Scg;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Controls.MessageBox;


namespace FenraTor.Options.ViewModels.Clocks;

public class ScgDbReaderViewModel : BaseClockViewModel<ScgDbReader>
{
    #region Constructors

    public ScgDbReaderViewModel( IDialogService dialogService ) : base( dialogService )
    {
    }
    #endregion Constructors

    #region Properties

    public string ConnectionString
    {
        get => TimingDevice?.ConnectionString;
        set
        {
            if( TimingDevice.ConnectionString == value ) return;
            TimingDevice.ConnectionString = value;
            RaisePropertyChanged( nameof(ConnectionString) );
            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public int ScgEventId
    {
        get => TimingDevice?.EventId ?? 0;
        set
        {
            if( TimingDevice.EventId == value ) return;
            TimingDevice.EventId = value;
            RaisePropertyChanged( nameof(ScgEventId) );
            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    protected override bool CanExecuteSave()
    {
        if( string.IsNullOrEmpty( ConnectionString ) ) return false;
        try
        {
            // Assigning ConnectionString makes DbConnectionStringBuilder parse the key=value pairs
            // and throw ArgumentException on malformed text; the builder itself is discarded.
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            return true;
        }
        catch( ArgumentException )
        {
            // This runs inside the can-execute check, so the notification appears each time the
            // command is re-queried with a malformed string, for instance after every edit.
            DialogService.ShowNotification( "Invalid Connection String", "Notification", MessageBoxImage.Error );
        }

        return false;
    }

    /// <summary>
    /// There is nothing to load, because both properties read from TimingDevice directly.
    /// </summary>
    protected override void LoadClockOptions( ScgDbReader timingDevice )
    {
    }
    #endregion Properties
}
