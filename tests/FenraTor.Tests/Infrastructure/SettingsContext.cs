using FenraTor.Infrastructure.Services;
using Newtonsoft.Json.Linq;
using AppContext = FenraTor.Infrastructure.Services.AppContext;

namespace FenraTor.Tests.Infrastructure;

/// <summary>An application context without database, with one key of its own, as 007 and 009 add theirs.</summary>
internal sealed class SettingsContext(string settingsFile) : AppContext(null, null, settingsFile)
{
    private string _extra;

    public string Extra
    {
        get => _extra;
        set => SetProperty(ref _extra, value, Save);
    }

    protected override void PreSave(JObject settings) => settings.Add(nameof(Extra), Extra);

    protected override void LoadAppSettings(JToken settings) => _extra = (string)settings[nameof(Extra)];
}
