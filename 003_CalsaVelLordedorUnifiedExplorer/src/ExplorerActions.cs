/*
 * Disk actions of the explorer that the file-system library has no call for, and the item that
 * Copy or Cut put aside for the next Paste, and the way a failed disk action is told to the user.
 */
using System.IO;

namespace CalsaVel.Lordedor.UnifiedExplorer
{
    public static class ExplorerActions
    {
        public static ExplorerItem ClipboardItem { get; set; }
        public static bool ClipboardIsMove { get; set; }
        public static System.Action<string> ShowError { get; set; } = message => System.Windows.MessageBox.Show(message);

        /// <summary>
        /// Copies the folder's files into the target, creating it; with recursive set, its subfolders
        /// too. What it copies is listed before anything is made, so a target inside the folder is
        /// copied once. An existing target file throws.
        /// </summary>
        public static void CopyDirectory(string sourceDir, string targetDir, bool recursive)
        {
            var source = new DirectoryInfo(sourceDir);
            if (!source.Exists)
            {
                throw new DirectoryNotFoundException(sourceDir);
            }

            var depth = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var folders = recursive ? source.GetDirectories("*", depth) : new DirectoryInfo[0];
            var files = source.GetFiles("*", depth);

            Directory.CreateDirectory(targetDir);
            foreach (var folder in folders)
            {
                Directory.CreateDirectory(Path.Combine(targetDir, Path.GetRelativePath(source.FullName, folder.FullName)));
            }

            foreach (var file in files)
            {
                file.CopyTo(Path.Combine(targetDir, Path.GetRelativePath(source.FullName, file.FullName)));
            }
        }
    }
}
