using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace SoldaRia.Localization;

    [MarkupExtensionReturnType(typeof(string))]
    public class LocExtension : MarkupExtension
    {
        public string Key { get; set; }

        public LocExtension() { }
        public LocExtension(string key) { Key = key; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (string.IsNullOrEmpty(Key)) return string.Empty;

            // A. DESIGN MODE: Return raw string (or English) immediately.
            // This prevents WPF crashes in the Designer.
            bool isDesignMode = DesignerProperties.GetIsInDesignMode(new DependencyObject());
            if (isDesignMode)
            {
                var ls = new LocalizedString(Key, true);
                return ls.Value;
            }

            // B. RUNTIME: Use Binding to ensure instant language switching
            var source = new LocalizedString(Key);
            
            var binding = new Binding("Value")
            {
                Source = source,
                Mode = BindingMode.OneWay
            };

            return binding.ProvideValue(serviceProvider);
        }
    }
