/*
 * Narrows a list of render templates to those matching free text typed by the user. The text is
 * split on semicolons into terms, and every term must be found somewhere in the template. A term
 * can match the title, codec or container, or any of many technical values rendered to display
 * strings. An inner Filter wraps the matching method, so activation and evaluation follow the same
 * rules as other filters. Changes to SearchText raise SearchText, HasText and FilterChanged
 * notifications so listeners can re-run evaluation.
 */
using CalsaVel.Lordedor.RenderDialog.Filters;
using CalsaVel.Lordedor.RenderDialog.ValueConverters;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CalsaVel.Lordedor.RenderDialog.RenderTemplateItemFilters
{
    public class SearchTextFilter : IFilter<IRenderTemplateItem>, INotifyPropertyChanged
    {
        /// <summary>
        /// One instance of each converter is shared by all SearchTextFilter instances, because the
        /// converters are only called for their Convert method.
        /// </summary>
        private static readonly ResolutionStringConverter _resolutionConverter = new ResolutionStringConverter();
        private static readonly AspectRatioStringConverter _ratioConverter = new AspectRatioStringConverter();
        private static readonly FormatStringConverter _formatConverter = new FormatStringConverter();
        private static readonly SIPrefixFormatStringConverter _SIFormatConverter = new SIPrefixFormatStringConverter();
        private static readonly VideoFieldOrderToNameStringConverter _fieldOrderConverter = new VideoFieldOrderToNameStringConverter();
        private static readonly ChannelCountToNameStringConverter _channelsConverter = new ChannelCountToNameStringConverter();
        private static readonly HDRModeToNameStringConverter _hdrModeConverter = new HDRModeToNameStringConverter();

        /// <summary>
        /// Owns the activation state. Evaluate passes every item while it is inactive and calls
        /// FilterStringList only when it is active.
        /// </summary>
        private Filter<IRenderTemplateItem> _filter;
        private string _searchText = string.Empty;

        public SearchTextFilter()
        {
            _filter = new Filter<IRenderTemplateItem>(FilterStringList);
            // The inner filter's IsActive notifications are passed on unchanged, so the event's
            // sender is the inner Filter rather than this object. A toggle of IsActive therefore
            // reaches listeners of this class as both PropertyChanged and FilterChanged.
            _filter.PropertyChanged += (sender, args) => PropertyChanged?.Invoke(sender, args);
            _filter.FilterChanged += () => FilterChanged?.Invoke();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action FilterChanged;


        private void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }


        public string SearchText
        {
            get
            {
                return _searchText;
            }
            set
            {
                if (_searchText != value)
                {
                    // True only when the text moves between empty and non-empty, with null
                    // counting as empty. For example, "" to "a" is true, "a" to "ab" is false, and
                    // "ab" to "" is true. This keeps HasText notifications to the moments when its
                    // value can change.
                    bool hasSwitched = String.IsNullOrEmpty(_searchText) ^ String.IsNullOrEmpty(value);
                    _searchText = value;
                    NotifyPropertyChanged();
                    // Raised on every text change, even while the filter is inactive. The inner
                    // filter's FilterChanged, by contrast, fires only on activation changes.
                    FilterChanged?.Invoke();

                    if (hasSwitched)
                    {
                        NotifyPropertyChanged(nameof(HasText));
                    }
                }
            }
        }

        public bool HasText
        {
            get
            {
                return !String.IsNullOrEmpty(SearchText);
            }
        }

        /// <summary>
        /// Terms are combined with AND, and each term may match any property (OR). For "h264; 1920"
        /// the item needs some field containing "h264" and some field containing "1920". Empty
        /// text, or text made only of semicolons, yields no terms and lets every item pass.
        /// </summary>
        private bool FilterStringList(IRenderTemplateItem templateItem)
        {
            foreach (var text in SearchText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // RemoveEmptyEntries keeps a whitespace-only term such as " ", and trimming turns
                // it into an empty string. IndexOf of an empty string returns 0, so that term
                // matches every item.
                var searchText = text.Trim();
                {
                    if (!FilterAnyProperty(searchText, templateItem))
                    {
                        // if one search text fails all search texts from the list fail
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Short-circuits at the first property that contains the term. The order of the checks
        /// affects only how much formatting work is done, not the result.
        /// </summary>
        private static bool FilterAnyProperty(string text, IRenderTemplateItem templateItem)
        {
            return FilterTitle(text, templateItem) || FilterCodec(text, templateItem)
                || FilterContainer(text, templateItem) || FilterResolution(text, templateItem)
                || FilterRatio(text, templateItem) || FilterFrameRate(text, templateItem)
                || FilterColorDepth(text, templateItem) || FilterFieldOrder(text, templateItem)
                || FilterAudioBitDepth(text, templateItem) || FilterSampleRate(text, templateItem)
                || FilterChannels(text, templateItem) || FilterHDRMode(text, templateItem)
                || FilterColorSpace(text, templateItem) || FilterAudioCodec(text, templateItem)
                || FilterPixelAspect(text, templateItem) || FilterVideobps(text, templateItem)
                || FilterAudiobps(text, templateItem);
        }

        private static bool FilterTitle(string text, IRenderTemplateItem templateItem)
        {
            // A null Title gives -1 through the null-conditional and coalesce, so it never
            // matches. The codec, container, color space and audio codec checks follow the same
            // pattern.
            return (templateItem.Title?.IndexOf(text, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
        }

        private static bool FilterCodec(string text, IRenderTemplateItem templateItem)
        {
            return (templateItem.Codec?.IndexOf(text, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
        }

        private static bool FilterContainer(string text, IRenderTemplateItem templateItem)
        {
            return (templateItem.Container?.IndexOf(text, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
        }

        private static bool FilterResolution(string text, IRenderTemplateItem templateItem)
        {
            // Numeric and enum values are searched as display text produced under the current
            // culture, not as raw numbers. A term must therefore match the formatted form.
            var result = (string)_resolutionConverter.Convert(templateItem.Resolution, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture);
            var index = result.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return index >= 0;
        }

        private static bool FilterRatio(string text, IRenderTemplateItem templateItem)
        {
            var result = (string)_ratioConverter.Convert(templateItem.Ratio, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture);
            var index = result.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return index >= 0;
        }

        private static bool FilterFrameRate(string text, IRenderTemplateItem templateItem)
        {
            // The pattern {0:0.###} keeps up to three decimals and drops trailing zeros. With this
            // pattern, 29.97 gives "29.97 fps" and 25 gives "25 fps", so a search for "25 fps"
            // matches.
            var result = (string)_formatConverter.Convert(templateItem.FrameRate, typeof(string), "{0:0.###} fps", System.Globalization.CultureInfo.CurrentCulture);
            var index = result.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return index >= 0;
        }

        private static bool FilterColorDepth(string text, IRenderTemplateItem templateItem)
        {
            // F0 rounds to a whole number, so a depth of 8 gives "8 Bit".
            var result = (string)_formatConverter.Convert(templateItem.ColorDepth, typeof(string), "{0:F0} Bit", System.Globalization.CultureInfo.CurrentCulture);
            var index = result.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return index >= 0;
        }

        private static bool FilterFieldOrder(string text, IRenderTemplateItem templateItem)
        {
            var result = (string)_fieldOrderConverter.Convert(templateItem.FieldOrder, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture);
            var index = result.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return index >= 0;
        }

        private static bool FilterAudioBitDepth(string text, IRenderTemplateItem templateItem)
        {
            var result = (string)_formatConverter.Convert(templateItem.AudioBitDepth, typeof(string), "{0:F0} Bit", System.Globalization.CultureInfo.CurrentCulture);
            var index = result.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return index >= 0;
        }

        private static bool FilterSampleRate(string text, IRenderTemplateItem templateItem)
        {
            // N0 inserts group separators of the current culture. With this pattern, 48000 gives
            // "48,000 Hz" under en-US, so the term "48000" would not be found in that text.
            var result = (string)_formatConverter.Convert(templateItem.SampleRate, typeof(string), "{0:N0} Hz", System.Globalization.CultureInfo.CurrentCulture);
            var index = result.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return index >= 0;
        }

        private static bool FilterChannels(string text, IRenderTemplateItem templateItem)
        {
            // This converter receives the whole template item rather than a single channel
            // property.
            var result = (string)_channelsConverter.Convert(templateItem, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture);
            var index = result.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return index >= 0;
        }

        private static bool FilterHDRMode(string text, IRenderTemplateItem templateItem)
        {
            var result = (string)_hdrModeConverter.Convert(templateItem.HDRMode, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture);
            var index = result.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return index >= 0;
        }

        private static bool FilterColorSpace(string text, IRenderTemplateItem templateItem)
        {
            return (templateItem.ColorSpace?.IndexOf(text, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
        }

        private static bool FilterAudioCodec(string text, IRenderTemplateItem templateItem)
        {
            return (templateItem.AudioCodec?.IndexOf(text, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
        }

        private static bool FilterPixelAspect(string text, IRenderTemplateItem templateItem)
        {
            // F3 always shows three decimals, so a pixel aspect of 1 gives "1.000".
            var result = (string)_formatConverter.Convert(templateItem.PixelAspect, typeof(string), "{0:F3}", System.Globalization.CultureInfo.CurrentCulture);
            var index = result.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return index >= 0;
        }

        private static bool FilterVideobps(string text, IRenderTemplateItem templateItem)
        {
            // The pattern has two placeholders: a number with one decimal, then a prefix placed
            // directly before "b/s".
            var result = (string)_SIFormatConverter.Convert(templateItem.Videobps, typeof(string), "{0:F1} {1}b/s", System.Globalization.CultureInfo.CurrentCulture);
            var index = result.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return index >= 0;
        }

        private static bool FilterAudiobps(string text, IRenderTemplateItem templateItem)
        {
            var result = (string)_SIFormatConverter.Convert(templateItem.Audiobps, typeof(string), "{0:F1} {1}b/s", System.Globalization.CultureInfo.CurrentCulture);
            var index = result.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return index >= 0;
        }

        public bool IsActive
        {
            get
            {
                return _filter.IsActive;
            }
            set
            {
                _filter.IsActive = value;
            }
        }

        /// <summary>
        /// Inactive means every item passes, whatever the search text is.
        /// </summary>
        public bool Evaluate(IRenderTemplateItem c)
        {
            return _filter.Evaluate(c);
        }
    }
}
