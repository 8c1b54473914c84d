/*
 * Provides text for the render dialog by passing resource keys to Lordedor.LRZ. Keys are built from
 * the property name through CallerMemberName, prefixed with "RenderDialog." and, in nested or
 * sibling classes, with a section name. A few properties use fixed "RenderAs." keys instead. Each
 * value is computed once by a static property initializer and kept for the life of the process.
 */
using System.Runtime.CompilerServices;

namespace CalsaVel.Lordedor.RenderDialog.Localization
{
    public static class RenderDialog
    {
        /// <summary>
        /// Called without an argument from a property initializer, CallerMemberName supplies the
        /// property name. Title therefore looks up "RenderDialog.Title".
        /// </summary>
        static internal string Localize([CallerMemberName] string name = "")
        {
            return Lordedor.LRZ("RenderDialog." + name, null);
        }

        public static class Strings
        {
            /// <summary>
            /// Builds the key in two steps. Mono becomes "Strings.Mono" here and then
            /// "RenderDialog.Strings.Mono". The outer call passes the name explicitly, so its
            /// CallerMemberName default is not used.
            /// </summary>
            static private string Localize([CallerMemberName] string name = "")
            {
                return RenderDialog.Localize("Strings." + name);
            }

            public static string Unspecified { get; } = Localize();

            public static string Channels { get; } = Localize();
            public static string Mono { get; } = Localize();
            public static string Stereo { get; } = Localize();
            public static string Surround51 { get; } = Localize();
            public static string Surround71 { get; } = Localize();
            public static string Multiple { get; } = Localize();


            public static string Progressive { get; } = Localize();
            public static string UpperFieldFirst { get; } = Localize();
            public static string LowerFieldFirst { get; } = Localize();


        }

        /// <summary>
        /// These keys are passed verbatim and do not get the "RenderDialog." prefix.
        /// </summary>
        public static string UntitledProjectName { get; } = Lordedor.LRZ("RenderAs.UntitledProjectName", null);


        public static string SwapProxyTitle { get; } = Lordedor.LRZ("RenderAs.SwapProxy.title", null);

        public static string Title { get; } = Localize();

        public static string TitleToNewTrack { get; } = Lordedor.LRZ("RenderAs.Window.Title.RenderToNewTrack", null);
        public static string TitleToNewTake { get; } = Lordedor.LRZ("RenderAs.Window.Title.RenderToNewTake", null);
        public static string TitlePrerender { get; } = Lordedor.LRZ("RenderAs.Window.Title.SelectivePrerender", null);

        public static string SearchTabPlaceholder { get; } = Localize();

        public static string VideoTabTitle { get; } = Localize();

        public static string AudioTabTitle { get; } = Localize();

        public static string FavoritesTabTitle { get; } = Localize();

        public static string RecentTabTitle { get; } = Localize();

        public static string UsecaseTabTitle { get; } = Localize();

        public static string SelectButtonText { get; } = Lordedor.LRZ("RenderAs.Button.Select", null);

        public static string RenderButtonText { get; } = Localize();

        public static string CancelButtonText { get; } = Localize();

        public static string ProjectResolutionFormat { get; } = Localize();

        public static string DisabledRendererToolTip { get; } = Localize();

        public static string DisabledRenderTemplateToolTip { get; } = Localize();
    }
}
