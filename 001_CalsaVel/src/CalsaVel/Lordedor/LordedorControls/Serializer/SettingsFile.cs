/*
 * Keeps a settings object in an XML file: Load gives a new object when the file is missing or
 * unreadable, Save creates the folder and writes the file.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace CalsaVel.Lordedor.LordedorControls.Serializer
{
    public static class SettingsFile
    {
        public static T Load<T>(string path) where T : new()
        {
            try
            {
                if (File.Exists(path))
                {
                    using (var stream = File.OpenRead(path))
                    {
                        return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                    }
                }
            }
            catch (Exception)
            {
                // a damaged file gives the defaults
            }
            return new T();
        }

        public static void Save<T>(string path, T settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, settings);
            }
        }
    }
}
