/*
 * Supplies toolbar captions for view modes and sorting. Keys are "RenderDialog.Toolbar." plus the
 * property name, so SortBy reads "RenderDialog.Toolbar.SortBy". Each value is fixed once
 * initialized.
 */
using System.Runtime.CompilerServices;

namespace CalsaVel.Lordedor.RenderDialog.Localization
{
    public static class Toolbar
    {
        static private string Localize([CallerMemberName] string name = "")
        {
            return RenderDialog.Localize("Toolbar." + name);
        }

        public static string ProjectLabel { get; } = Localize();

        public static string ListViewHeader { get; } = Localize();

        public static string DetailsViewHeader { get; } = Localize();

        public static string ThumbnailsViewHeader { get; } = Localize();

        public static string ShowAll { get; } = Localize();

        public static string SortBy { get; } = Localize();

        public static string Ascending { get; } = Localize();

        public static string Descending { get; } = Localize();
    }
}
