/*
 * Holds the app-wide UI culture and raises CultureChanged whenever SetCulture installs a different
 * one, so subscribed localized strings can refresh.
 */
using System.Globalization;

namespace SoldaRia.Localization;

    public static class LocalizationManager
    {
        // Default to current OS culture if not set
        private static CultureInfo _currentCulture = CultureInfo.CurrentUICulture;

        public static event EventHandler CultureChanged;

        public static CultureInfo CurrentCulture
        {
            get => _currentCulture;
            private set
            {
                // An equal culture returns early, so re-applying the current one raises no event.
                if (Equals(_currentCulture, value)) return;
                _currentCulture = value;
                
                // Sync .NET culture (optional but good for date/number formatting)
                CultureInfo.CurrentCulture = value;
                // These static setters change the culture of the calling thread and its async
                // flow, not other threads already running.
                CultureInfo.CurrentUICulture = value;
                
                CultureChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        public static void SetCulture(CultureInfo culture)
        {
            if (culture == null) throw new ArgumentNullException(nameof(culture));
            CurrentCulture = culture;
        }
    }
