// Access to Strings.resx (the keys the update service, the database-update
// window and the message boxes read).
using System.Globalization;
using System.Resources;

namespace FenraTor.Infrastructure.Resources.I18N
{
    public class Strings
    {
        private static ResourceManager _resourceManager;

        public static ResourceManager ResourceManager =>
            _resourceManager ??= new ResourceManager("FenraTor.Infrastructure.Resources.I18N.Strings", typeof(Strings).Assembly);

        public static CultureInfo Culture { get; set; }
    }
}
