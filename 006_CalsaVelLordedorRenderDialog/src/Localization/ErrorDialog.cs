/*
 * Supplies captions and messages for three error cases, using fixed "RenderAs." keys rather than
 * names built from CallerMemberName.
 */
using System.Runtime.CompilerServices;

namespace CalsaVel.Lordedor.RenderDialog.Localization
{
    public static class ErrorDialog
    {
        public static class InvalidFolder
        {
            /// <summary>
            /// Caption and message use parallel keys that differ only in the "Caption" and "Msg"
            /// segment.
            /// </summary>
            public static string Caption { get; } = Lordedor.LRZ("RenderAs.Caption.InvalidFolder", null);
            public static string Message { get; } = Lordedor.LRZ("RenderAs.Msg.InvalidFolder", null);
        }

        public static class FileExists
        {
            public static string Caption { get; } = Lordedor.LRZ("RenderAs.Caption.FileExists", null);
            public static string Message { get; } = Lordedor.LRZ("RenderAs.Msg.FileExists", null);
        }

        public static class DemoRestriction
        {
            public static string Caption { get; } = Lordedor.LRZ("RenderAs.Caption.DemoRestriction", null);
            public static string Message { get; } = Lordedor.LRZ("RenderAs.Msg.DemoRestriction", null);
        }
    }
}
