/*
 * Negates a boxed bool for WPF bindings; ConvertBack always throws, so a binding through it cannot
 * write back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CalsaVel.Lordedor.LordedorUtilities
{
    public class BooleanInverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // value must be a boxed bool, or the cast fails.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
