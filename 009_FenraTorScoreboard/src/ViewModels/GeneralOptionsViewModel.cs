/*
 * Exposes general application options on a tab by reading and writing straight through to the
 * shared app context. Each setter changes the live setting immediately and raises a change
 * notification only when the value differs. The interface port setter also disposes and creates
 * the UDP-based ScgSkatingClock held in the context. Lap-time precision is presented as anonymous
 * objects carrying Precision and Name, and the setter reads Precision back dynamically.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Windows.Data;
using Microsoft.Extensions.Logging;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Scg;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.Resources.I18N;

namespace FenraTor.Scoreboard.ViewModels;

public class GeneralOptionsViewModel : ViewModel, ITabViewModel
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly IScoreboardAppContext _appContext;
    private readonly ResourceManager _rm = new(typeof(Strings));

    public GeneralOptionsViewModel(IScoreboardAppContext appContext, ILoggerFactory loggerFactory)
    {
        _appContext = appContext;
        _loggerFactory = loggerFactory;

        // Anonymous types with the same members in one assembly share a type and compare by value.
        // The objects built by the LapTimePrecision getter are therefore Equal to these entries.
        var choices = new[]
        {
            new { Precision = 1, Name = "1/10" },
            new { Precision = 2, Name = "1/100" },
        };
        LapTimePrecisionChoices = CollectionViewSource.GetDefaultView(choices);
    }

    public ICollectionView LapTimePrecisionChoices { get; }

    public CultureInfo? SelectedCultureInfo
    {
        get => _appContext.CultureInfo;
        set
        {
            // Either culture may be null; the static Equals compares them safely.
            if (Equals(_appContext.CultureInfo, value)) return;
            _appContext.CultureInfo = value;
            RaisePropertyChanged(nameof(SelectedCultureInfo));
        }
    }

    public int ShowPassingTime
    {
        get => _appContext.PassingDisplayTime;
        set
        {
            if (_appContext.PassingDisplayTime == value) return;
            _appContext.PassingDisplayTime = value;
            RaisePropertyChanged(nameof(ShowPassingTime));
        }
    }

    public string? ApplicationInterfacePort
    {
        // Reads the local port from the clock's port cast to UdpClientPort, formatted invariantly;
        // with no clock the result is an empty string.
        get => ((UdpClientPort)_appContext.ApplicationClock?.Port)?.LocalPort.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        set
        {
            // Null or empty text turns the interface off by disposing and clearing any existing
            // clock.
            if (string.IsNullOrEmpty(value))
            {
                if (_appContext.ApplicationClock != null)
                {
                    _appContext.ApplicationClock.Dispose();
                    _appContext.ApplicationClock = null;
                }

                return;
            }

            // Text that is not an integer, such as "abc", is ignored and any running clock is
            // kept.
            if (!int.TryParse(value, out var port)) return;
            if (_appContext.ApplicationClock != null)
            {
                // Entering the current port keeps the existing clock. Any other port disposes and
                // clears the old clock before the replacement is created.
                if (((UdpClientPort)_appContext.ApplicationClock.Port).LocalPort == port) return;
                _appContext.ApplicationClock.Dispose();
                _appContext.ApplicationClock = null;
            }

            _appContext.ApplicationClock = new ScgSkatingClock(_loggerFactory, new UdpClientPort(_loggerFactory, port, String.Empty, 0));
        }
    }

    public object? LapTimePrecision
    {
        // Stored precision 1 maps to the 1/10 entry; 2 and every other value map to 1/100.
        get => _appContext.LapTimePrecision switch
        {
            1 => new { Precision = 1, Name = "1/10" },
            2 => new { Precision = 2, Name = "1/100" },
            _ => new { Precision = 2, Name = "1/100" },
        };
        set
        {
            // A null selection leaves the stored precision unchanged, but the notification is
            // still raised so the binding rereads the getter.
            if (value != null)
            {
                // The dynamic access resolves Precision at run time, so the value must carry an
                // int Precision member like the choice objects do.
                _appContext.LapTimePrecision = ((dynamic)value).Precision;
            }
            RaisePropertyChanged(nameof(LapTimePrecision));
        }
    }

    public string Header => _rm.GetString("GeneralOptionsTab_Header")!;
}
