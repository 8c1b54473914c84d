/*
 * Shows a Resolution as text. The parameter holds two parts split by a semicolon: the format for a
 * valid resolution ({0} width, {1} height) and the text for an invalid one. Without a parameter a
 * valid resolution reads "1920x1080" and an invalid one is empty.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CalsaVel.Lordedor.RenderDialog.ValueConverters
{
    public class ResolutionStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string[] formats = (parameter as string ?? "{0}x{1};").Split(';');
            if (value is Resolution resolution && resolution.IsValid)
                return String.Format(culture, formats[0], resolution.Width, resolution.Height);
            return formats.Length > 1 ? formats[1] : String.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
