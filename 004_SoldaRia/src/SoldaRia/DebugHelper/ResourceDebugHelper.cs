/*
 * Debug helper that reports whether an icon is embedded in this assembly by trying to open its
 * manifest resource stream under the SoldaRia.Icons prefix.
 */
using System.Reflection;

namespace SoldaRia.DebugHelper;

    public static class ResourceDebugHelper
    {
        public static void ListEmbeddedResources()
        {
        }
        
        public static bool TestEmbeddedIcon(string iconFileName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = $"SoldaRia.Icons.{iconFileName}";

            using var stream = assembly.GetManifestResourceStream(resourceName);
            return stream != null;
        }
    }
