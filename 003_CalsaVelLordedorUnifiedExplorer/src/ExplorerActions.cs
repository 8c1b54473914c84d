/*
 * Disk actions of the explorer that the file-system library has no call for, and the item that
 * Copy or Cut put aside for the next Paste.
 */
using System.IO;

namespace CalsaVel.Lordedor.UnifiedExplorer
{
    public static class ExplorerActions
    {
        public static ExplorerItem ClipboardItem { get; set; }
        public static bool ClipboardIsMove { get; set; }

        /// <summary>
        /// Copies the folder's files into the target, creating it; with recursive set, its subfolders
        /// too. An existing target file throws.
        /// </summary>
        public static void CopyDirectory(string sourceDir, string targetDir, bool recursive)
        {
            var source = new DirectoryInfo(sourceDir);
            if (!source.Exists)
            {
                throw new DirectoryNotFoundException(sourceDir);
            }

            Directory.CreateDirectory(targetDir);
            foreach (var file in source.GetFiles())
            {
                file.CopyTo(Path.Combine(targetDir, file.Name));
            }

            if (recursive)
            {
                foreach (var subDir in source.GetDirectories())
                {
                    CopyDirectory(subDir.FullName, Path.Combine(targetDir, subDir.Name), true);
                }
            }
        }
    }
}
