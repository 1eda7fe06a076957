// The region names the Shell (007) and the options dialog (014) declare.
namespace FenraTor.Infrastructure
{
    public static class RegionNames
    {
        public const string MainMenuRegion = "MainMenuRegion";
        public const string FileMenuRegion = "FileMenuRegion";
        public const string ToolbarRegion = "ToolbarRegion";
        public const string StatusRegion = "StatusRegion";
        /// <summary>The tab control of 014's OptionsView that the options modules (008) fill.</summary>
        public const string OptionsRegion = "OptionsRegion";
        /// <summary>The Shell's area that holds the race controller's pair-race or mass-start content.</summary>
        public const string ContentRegion = "ContentRegion";
    }
}
