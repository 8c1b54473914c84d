/*
 * Where downloaded library content goes unless the user chose another folder.
 */
using System;
using System.IO;

namespace CalsaVel.Lordedor.FileSystem
{
    public static class ContentFolder
    {
        public static string Default => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Lordedor Content");
    }
}
