/*
 * Names the audio channel layout of a template item: Mono, Stereo, 5.1, 7.1, several streams, or
 * the count followed by the channels text. An item without audio gives an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Strings = CalsaVel.Lordedor.RenderDialog.Localization.RenderDialog.Strings;

namespace CalsaVel.Lordedor.RenderDialog.ValueConverters
{
    public class ChannelCountToNameStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IRenderTemplateItem item = value as IRenderTemplateItem;
            if (item?.Channels == null)
                return String.Empty;
            if (item.IsMultiStreamAudio)
                return Strings.Multiple;

            switch (item.Channels.Value)
            {
                case 1:
                    return Strings.Mono;
                case 2:
                    return Strings.Stereo;
                case 6:
                    return Strings.Surround51;
                case 8:
                    return Strings.Surround71;
                default:
                    return String.Format(culture, "{0} {1}", item.Channels.Value, Strings.Channels);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
