// 011's application context, built like 009's ScoreboardAppContext on 005's contexts.
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Services;
using FenraTor.PhotoFinish.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Sentry;

namespace FenraTor.PhotoFinish.Services;

/// <summary>
/// Settings (selection, precision, timing device, theme) are kept in the program's settings file.
/// </summary>
public class PhotoFinishContext(IDbContext dbContext, ILoggerFactory loggerFactory, string? settingsFilePath = null)
    : TimingAppContext(dbContext, loggerFactory, settingsFilePath), IPhotoFinishAppContext
{
    private ApplicationTheme _theme;

    public ApplicationTheme Theme
    {
        get => _theme;
        // Save is passed to SetProperty, so a new theme is written to the settings file as soon as
        // it is set.
        set => SetProperty(ref _theme, value, Save);
    }

    protected override void PreSave(JObject settings)
    {
        // The base writes its own settings first, and the theme is then added under its own key as
        // the enum name, e.g. "Light".
        base.PreSave(settings);
        settings.Add(nameof(Theme), Theme.ToString());
    }

    protected override void LoadAppSettings(JToken settings)
    {
        base.LoadAppSettings(settings);
        // The value goes to the field and not the property, so loading does not trigger a save. A
        // missing settings token, a missing key or an unknown name falls back to Light.
        _theme = Enum.TryParse<ApplicationTheme>((string?)settings?[nameof(Theme)], out var theme) ? theme : ApplicationTheme.Light;
    }

    public override void SetSentryContext()
    {
        base.SetSentryContext();
        SentrySdk.ConfigureScope(scope =>
        {
            // No timing device may be chosen, and its extra is then null.
            scope.SetExtra("PhotoFinish.TimingDevice", TimingDevice?.ToString());
            scope.SetExtra("PhotoFinish.Theme", Theme.ToString());
        });
    }
}
