/*
 * Supplies column headers for the template table. Keys are "RenderDialog.TableHeader." plus the
 * property name, so Framerate reads "RenderDialog.TableHeader.Framerate". The key follows the
 * property's exact casing, so renaming a property such as Fieldorder changes which resource is
 * read. Values are fixed once the static initializers run.
 */
using System.Runtime.CompilerServices;

namespace CalsaVel.Lordedor.RenderDialog.Localization
{
    public static class TableHeader
    {
        static private string Localize([CallerMemberName] string name = "")
        {
            return RenderDialog.Localize("TableHeader." + name);
        }

        public static string Match { get; } = Localize();

        public static string Title { get; } = Localize();

        public static string Favorites { get; } = Localize();

        public static string File { get; } = Localize();

        public static string Format { get; } = Localize();

        public static string Resolution { get; } = Localize();

        public static string Framerate { get; } = Localize();

        public static string Ratio { get; } = Localize();

        public static string Fieldorder { get; } = Localize();

        public static string AudioBitDepth { get; } = Localize();

        public static string BitsPerPixel { get; } = Localize();

        public static string Samplerate { get; } = Localize();

        public static string Channels { get; } = Localize();

        public static string Type { get; } = Localize();

        /// <summary>
        /// A literal rather than a lookup, matching the HDR filter label, so this header is not
        /// translated.
        /// </summary>
        public static string HDR { get; } = "HDR";

        public static string ColorSpace { get; } = Localize();

        public static string AudioFormat { get; } = Localize();

        public static string PixelRatio { get; } = Localize();

        public static string VideoBPS { get; } = Localize();

        public static string AudioBPS { get; } = Localize();

        public static string AudioProperties { get; } = Localize();

        public static string VideoProperties { get; } = Localize();
    }
}
