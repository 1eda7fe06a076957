using System.Configuration;

namespace FenraTor.RaceController.Properties
{
    /// <summary>
    /// User settings of the race views, saved when the window closes (RaceView).
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ShowRaceDetails
        {
            get => (bool)this[nameof(ShowRaceDetails)];
            set => this[nameof(ShowRaceDetails)] = value;
        }
    }
}
