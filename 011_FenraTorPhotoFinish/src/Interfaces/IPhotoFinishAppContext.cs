// 011's application context.
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.PhotoFinish.Interfaces;

/// <summary>
/// The photo-finish program's context: the timing device, event, competition and lap-time precision of
/// ITimingAppContext (which 008's clock options work on), plus the theme.
/// </summary>
public interface IPhotoFinishAppContext : ITimingAppContext
{
    ApplicationTheme Theme { get; set; }
}
