/*
 * Reads the target path of a Windows shortcut (.lnk) through the shell's scripting object.
 */
using System;

namespace CalsaVel.Lordedor.UnifiedExplorer
{
    public static class LinkHelper
    {
        public static string ResolveShortcut(string shortcutPath)
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            return (string)shortcut.TargetPath;
        }
    }
}
