/*
 * Formats a value with the format string given as parameter, for example "{0:0.###} fps". A
 * missing value gives an empty string, so blank cells stay blank.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CalsaVel.Lordedor.RenderDialog.ValueConverters
{
    public class FormatStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return String.Empty;
            return String.Format(culture, parameter as string ?? "{0}", value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
