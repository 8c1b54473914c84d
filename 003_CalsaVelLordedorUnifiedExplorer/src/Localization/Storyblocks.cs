/*
 * Exposes the integration's user-facing strings as static properties, each resolved once through
 * Lordedor.LRZ when its class is first initialized. Each Localize call receives the calling
 * property's name through CallerMemberName, so the property name is the suffix of its resource
 * key, and renaming a property changes which string is looked up.
 */
using System;
using System.Runtime.CompilerServices;

namespace CalsaVel.Lordedor.UnifiedExplorer.Localization
{
    public static class Storyblocks
    {
        /// <summary>
        /// For VideoNodeTitle the key becomes UnifiedExplorer.Storyblocks.VideoNodeTitle; passing
        /// an explicit name argument would replace the caller's name.
        /// </summary>
        static string Localize([CallerMemberName]String name = "") => Lordedor.LRZ($"UnifiedExplorer.Storyblocks.{name}");

        /// <summary>
        /// Fixed text that is not looked up, so it reads the same in every UI language.
        /// </summary>
        public static String Title { get; } = "Storyblocks";
        public static String VideoNodeTitle { get; } = Localize();
        public static String AudioNodeTitle { get; } = Localize();
        public static String DownloadsNodeTitle { get; } = Localize();
        public static String VideoSearchPlaceholder { get; } = Localize();
        public static String AudioSearchPlaceholder { get; } = Localize();
        public static String Downloads { get; } = Localize();
        public static String Download { get; } = Localize();
        /// <summary>
        /// Uses the general menu's play string instead of a Storyblocks-specific key.
        /// </summary>
        public static String StartPreview { get; } = Lordedor.LRZ("UnifiedExplorer.Menu.Play");

        // DownloadsNodeContextMenu
        public static String ChangeDirectory { get; } = Localize();
        public static String DownloadStatistics { get; } = Localize();
        public static String MoveContentDialogTitle { get; } = Localize();
        public static String MoveContentDialogDescription { get; } = Localize();
        public static String MoveContentDialogCreationError { get; } = Localize();
        public static String MoveContentDialogMaxPathLengthError { get; } = Localize();
    }

    public static class StoryblocksFilters
    {
        /// <summary>
        /// Same scheme as above under the Filters sub-key, so ModelRelease resolves
        /// UnifiedExplorer.Storyblocks.Filters.ModelRelease.
        /// </summary>
        static string Localize([CallerMemberName]String name = "") => Lordedor.LRZ($"UnifiedExplorer.Storyblocks.Filters.{name}");

        public static String ModelRelease { get; } = Localize();
        public static String PropertyRelease { get; } = Localize();
        public static String UsageRightsAll { get; } = Localize();
        public static String UsageRightsCommercial { get; } = Localize();
        public static String UsageRightsEditorial { get; } = Localize();

        public static String AudioMediaTypeAll { get; } = Localize();
        public static String AudioMediaTypeMusic { get; } = Localize();
        public static String AudioMediaTypeSoundEffects { get; } = Localize();
    }
}
