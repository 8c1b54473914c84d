/*
 * Supplies labels for the render option settings. Keys are "RenderDialog.RenderOptions." plus the
 * property name, so UseLoopRegion looks up "RenderDialog.RenderOptions.UseLoopRegion". Each value
 * is read once by its static initializer, so renaming a property changes the key it reads.
 */
using System.Runtime.CompilerServices;

namespace CalsaVel.Lordedor.RenderDialog.Localization
{
    public static class RenderOptions
    {
        static private string Localize([CallerMemberName] string name = "")
        {
            return RenderDialog.Localize("RenderOptions." + name);
        }

        public static string UseLoopRegion { get; } = Localize();
        public static string StretchToFill { get; } = Localize();
        public static string UseProjectRotation { get; } = Localize();
        public static string UseChannelMapping { get; } = Localize();
        public static string IncludeMarkers { get; } = Localize();
        public static string SaveProjectPathLink { get; } = Localize();
        public static string GenerateLoudnessLog { get; } = Localize();
        public static string SwapFiles { get; } = Localize();
        public static string UseAutoReframe { get; } = Localize();
    }
}
