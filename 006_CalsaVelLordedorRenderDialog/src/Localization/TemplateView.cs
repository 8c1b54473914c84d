/*
 * Supplies button and field labels for the template detail view. Keys are
 * "RenderDialog.TemplateView." plus the property name, so NotesLabel reads
 * "RenderDialog.TemplateView.NotesLabel". Each lookup runs once during static initialization.
 */
using System.Runtime.CompilerServices;

namespace CalsaVel.Lordedor.RenderDialog.Localization
{
    public static class TemplateView
    {
        static private string Localize([CallerMemberName] string name = "")
        {
            return RenderDialog.Localize("TemplateView." + name);
        }

        public static string CustomizeButton { get; } = Localize();

        public static string ChannelsButton { get; } = Localize();

        public static string NotesLabel { get; } = Localize();

        public static string VideoLabel { get; } = Localize();

        public static string AudioLabel { get; } = Localize();

        public static string FolderLabel { get; } = Localize();

        public static string NameLabel { get; } = Localize();

        public static string DiskSpaceLabel { get; } = Localize();

        public static string FileSizeLabel { get; } = Localize();
    }
}
