/*
 * Presents the API server host and bearer key as a settings tab whose properties read and write
 * straight through to the shared application context instead of keeping their own copies.
 */
namespace FenraTor.Options.ViewModels;
using System;
using System.Resources;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Options.Resources.I18N;
using FenraTor.Infrastructure.Annotations;


public class ApiOptionsViewModel : ViewModel ,ITabViewModel
{
    private readonly IFenraTorContext _appContext;
    private readonly ResourceManager _rm = new ResourceManager(typeof(Strings));

    public ApiOptionsViewModel([NotNull] IFenraTorContext appContext)
    {
        _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
    }

    /// <summary>
    /// The tab title is looked up by key in the localized string resources for the current UI
    /// culture.
    /// </summary>
    public string Header => _rm.GetString("ApiOptionsUserControl_Title")!;
    public string ServerHost
    {
        get => _appContext.ApiServerHost;
        set
        {
            // An equal value returns early, so no change notification fires when nothing changed.
            if (value == _appContext.ApiServerHost) return;
            _appContext.ApiServerHost = value;
            RaisePropertyChanged();
        }
    }
    public string BearerKey
    {
        get => _appContext.ApiKey;
        set
        {
            if (value == _appContext.ApiKey) return;
            _appContext.ApiKey = value;
            RaisePropertyChanged();
        }
    }
}
