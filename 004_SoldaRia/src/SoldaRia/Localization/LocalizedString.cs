/*
 * Resolves one resource key to display text and keeps Value current. The runtime constructor reads
 * the current culture and subscribes a weak listener to LocalizationManager.CultureChanged. Each
 * later culture switch then re-reads the key and raises PropertyChanged for Value. The design-mode
 * path reads English once and never subscribes.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;

namespace SoldaRia.Localization;

    /// <summary>
    /// Represents a localized string that updates when the culture changes.
    /// </summary>
    public class LocalizedString : INotifyPropertyChanged
    {
        private readonly string _key;
        private readonly ResourceManager _rm;

        public string Value { get; private set; } = string.Empty;

        public LocalizedString(string key, bool isDesign = false)
        {
            _key = key ?? string.Empty;
            _rm = new ResourceManager("SoldaRia.Properties.Resources", typeof(LocalizedString).Assembly);

            if (isDesign)
            {
                // Design mode: force "en" culture so we see English text, not raw keys
                string val = _rm.GetString(_key, new CultureInfo("en"));
                // A key missing from the resources is shown as the key itself.
                Value = val ?? _key; 
                return;
            }

            // In Runtime: Initialize with current culture
            UpdateValue(LocalizationManager.CurrentCulture ?? CultureInfo.CurrentUICulture);
            // The static event holds only the listener, which holds this string weakly, so an
            // otherwise unreferenced string can still be garbage collected.
            LocalizationManager.CultureChanged += new CultureListener(this).OnCultureChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnCultureChanged(object sender, EventArgs e)
        {
            UpdateValue(LocalizationManager.CurrentCulture ?? CultureInfo.CurrentUICulture);
        }

        private void UpdateValue(CultureInfo culture)
        {
            try 
            {
                // Lookup order is requested culture, then the thread's UI culture, then invariant.
                // ResourceManager itself also falls back through parent cultures to the neutral
                // resources.
                var val = _rm.GetString(_key, culture) 
                          ?? _rm.GetString(_key, CultureInfo.CurrentUICulture) // Fallback to UI culture
                          ?? _rm.GetString(_key, CultureInfo.InvariantCulture); // Fallback to invariant

                Value = val ?? _key;
            }
            catch 
            {
                // Any failed lookup shows the raw key instead of letting the exception reach the
                // binding.
                Value = _key;
            }
            // Raised after every update, even when the text did not change.
            OnPropertyChanged(nameof(Value));
        }

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Forwards culture changes to a weakly held string so it can be collected.
        /// </summary>
        private sealed class CultureListener
        {
            private readonly WeakReference<LocalizedString> _target;

            public CultureListener(LocalizedString target)
            {
                _target = new WeakReference<LocalizedString>(target);
            }

            public void OnCultureChanged(object sender, EventArgs e)
            {
                if (_target.TryGetTarget(out var target))
                {
                    target.OnCultureChanged(sender, e);
                }
                else
                {
                    // Cleanup is lazy: a listener whose string was collected is removed only when
                    // the next culture change reaches it.
                    LocalizationManager.CultureChanged -= OnCultureChanged;
                }
            }
        }
    }
