/*
 * Names an HDR mode by its host name (Off, HDR10, HLG). A missing value gives an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CalsaVel.Lordedor.RenderDialog.ValueConverters
{
    public class HDRModeToNameStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is HDRMode mode ? mode.ToString() : String.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
