/*
 * Scales a number into steps of 1000 and formats it with the parameter, whose second placeholder
 * takes the SI prefix: 8,000,000 with "{0:F1} {1}b/s" gives "8.0 Mb/s". A missing value gives an
 * empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CalsaVel.Lordedor.RenderDialog.ValueConverters
{
    public class SIPrefixFormatStringConverter : IValueConverter
    {
        private static readonly string[] Prefixes = { "", "k", "M", "G", "T" };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return String.Empty;

            double number = System.Convert.ToDouble(value, culture);
            int prefix = 0;
            while (Math.Abs(number) >= 1000 && prefix < Prefixes.Length - 1)
            {
                number /= 1000;
                prefix++;
            }
            return String.Format(culture, parameter as string ?? "{0} {1}", number, Prefixes[prefix]);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
