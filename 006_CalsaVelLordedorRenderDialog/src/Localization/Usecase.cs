/*
 * Supplies names and descriptions for the use-case groups. Keys are "RenderDialog.Usecase." plus
 * the property name, and values are read once during static initialization.
 */
using System.Runtime.CompilerServices;

namespace CalsaVel.Lordedor.RenderDialog.Localization
{
    public static class Usecase
    {
        static private string Localize([CallerMemberName] string name = "")
        {
            return RenderDialog.Localize("Usecase." + name);
        }

        /// <summary>
        /// Names and descriptions come in pairs. Each description property repeats the name with a
        /// "Description" suffix, so Podcast and PodcastDescription read
        /// "RenderDialog.Usecase.Podcast" and "RenderDialog.Usecase.PodcastDescription".
        /// </summary>
        public static string DVDBluRay { get; } = Localize();
        public static string DVDBluRayDescription { get; } = Localize();
        public static string SocialMedia { get; } = Localize();
        public static string SocialMediaDescription { get; } = Localize();
        public static string VideoVFX { get; } = Localize();
        public static string VideoVFXDescription { get; } = Localize();
        public static string WebStreaming { get; } = Localize();
        public static string WebStreamingDescription { get; } = Localize();
        public static string Youtube { get; } = Localize();
        public static string YoutubeDescription { get; } = Localize();
        public static string ImageCompositing { get; } = Localize();
        public static string ImageCompositingDescription { get; } = Localize();
        public static string AudioMix { get; } = Localize();
        public static string AudioMixDescription { get; } = Localize();
        public static string Podcast { get; } = Localize();
        public static string PodcastDescription { get; } = Localize();
    }
}
