/*
 * The IDs of the templates the user marked as favourite, kept in a text file (one ID a line) in
 * the user's application data so they survive restarts. The file is read on first use and
 * written after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CalsaVel.Lordedor.RenderDialog.Persistence
{
    public static class Favorites
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalsaVel", "RenderDialog", "Favorites.txt");

        private static HashSet<string> _ids;

        private static HashSet<string> Ids
        {
            get
            {
                if (_ids == null)
                    _ids = File.Exists(FilePath) ? new HashSet<string>(File.ReadAllLines(FilePath)) : new HashSet<string>();
                return _ids;
            }
        }

        public static bool Contains(string id)
        {
            return Ids.Contains(id);
        }

        public static void Add(string id)
        {
            if (Ids.Add(id))
                Save();
        }

        public static void Remove(string id)
        {
            if (Ids.Remove(id))
                Save();
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, Ids);
        }
    }
}
