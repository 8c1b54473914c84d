/*
 * Supplies labels for the template filter options. Keys are formed as "RenderDialog.Filter." plus
 * the property name, so MatchResolution looks up "RenderDialog.Filter.MatchResolution". Values are
 * fixed once the static initializers run.
 */
using System.Runtime.CompilerServices;

namespace CalsaVel.Lordedor.RenderDialog.Localization
{
    public static class Filter
    {
        static private string Localize([CallerMemberName] string name = "")
        {
            return RenderDialog.Localize("Filter." + name);
        }

        public static string MatchProjectVideo { get; } = Localize();
        public static string MatchProjectAudio { get; } = Localize();
        public static string MatchResolution { get; } = Localize();
        public static string MatchFrameRate { get; } = Localize();
        public static string MatchRatio { get; } = Localize();
        public static string MatchFieldOrder { get; } = Localize();
        public static string MatchColorDepth { get; } = Localize();
        /// <summary>
        /// A literal rather than a lookup, so this label is the same in every language.
        /// </summary>
        public static string MatchHDRMode { get; } = "HDR";
        public static string MatchColorSpace { get; } = Localize();
        public static string MatchPixelRatio { get; } = Localize();
        public static string MatchSampleRate { get; } = Localize();
        public static string MatchChannels { get; } = Localize();
        public static string MatchAudioBitDepth { get; } = Localize();
        public static string HideAdditionalFormats { get; } = Localize();
        public static string HideDisabledFormats { get; } = Localize();
    }
}
