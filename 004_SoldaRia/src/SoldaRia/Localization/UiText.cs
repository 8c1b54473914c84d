/*
 * Looks up UI strings from the project resources by key, using the resources' culture when set,
 * else the UI culture, and returns the supplied fallback when the key is missing.
 */
using System.Globalization;

namespace SoldaRia.Localization;

	    internal static class UiText
    {
        public static string Get(string key, string fallback)
        {
            var value = Properties.Resources.ResourceManager.GetString(
                key,
                Properties.Resources.Culture ?? CultureInfo.CurrentUICulture);

            return value ?? fallback;
        }

        public static string Format(string key, string fallback, params object[] args)
        {
            var format = Get(key, fallback);
            // Formats with CurrentCulture; string.Format throws FormatException when the text
            // names a placeholder index beyond the supplied args.
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
    }
