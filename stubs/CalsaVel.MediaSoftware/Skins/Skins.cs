/*
 * Stand-in for the maker's shared skin library: the colours of the host's current (dark) skin that
 * the dialogs and controls paint themselves with.
 */
using System.Drawing;

namespace CalsaVel.MediaSoftware.Skins
{
    public static class Skins
    {
        public static class Colors
        {
            public static Color ControlLightLight { get; } = Color.FromArgb(0x5A, 0x5A, 0x5A);
            public static Color ControlLight { get; } = Color.FromArgb(0x48, 0x48, 0x48);
            public static Color ControlDark { get; } = Color.FromArgb(0x33, 0x33, 0x33);
            public static Color ControlDarkDark { get; } = Color.FromArgb(0x26, 0x26, 0x26);
            public static Color WindowText { get; } = Color.FromArgb(0xE6, 0xE6, 0xE6);
            public static Color Highlight { get; } = Color.FromArgb(0x3D, 0x8E, 0xD8);
            public static Color GrayText { get; } = Color.FromArgb(0x9A, 0x9A, 0x9A);
            public static Color ButtonShadow { get; } = Color.FromArgb(0x6E, 0x6E, 0x6E);
        }
    }
}
