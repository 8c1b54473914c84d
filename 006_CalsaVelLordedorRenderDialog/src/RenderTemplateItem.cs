/*
 * Presents one renderer and template pair as a list row: names, video and audio properties, file
 * extension, thumbnail path, and favorite, selected and enabled state. Getters read the template
 * on each call. They go through small helpers that return null when a property does not apply, so
 * missing streams show blank cells. Image or video properties need a video-capable renderer.
 * Video-only properties also exclude one renderer class. Audio properties need at least one audio
 * stream in the template.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalsaVel.Lordedor.RenderDialog {
    public class RenderTemplateItem : IRenderTemplateItem, INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] String name = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Type { get; set; } = "TBD (Type)";
        
        public RenderTemplateItem(Renderer renderer, RenderTemplate renderTemplate) {
            Renderer = renderer;
            RenderTemplate = renderTemplate;
        }

        /// <summary>
        /// The getter is never invoked when the renderer has no video; null is returned instead.
        /// </summary>
        private Nullable<T> GetImageOrVideoProperty<T>(Func<T> getter) where T : struct {
            return HasImageOrVideo ? getter() : (T?) null;
        }

        /// <summary>
        /// Same check for getters that already return a nullable value.
        /// </summary>
        private Nullable<T> GetImageOrVideoProperty<T>(Func<Nullable<T>> getter) where T : struct {
            return HasImageOrVideo ? getter() : null;
        }

        private Nullable<T> GetVideoOnlyProperty<T>(Func<T> getter) where T : struct {
            return HasVideo ? getter() : (T?) null;
        }

        private Nullable<T> GetAudioProperty<T>(Func<T> getter) where T : struct {
            // Keys on the template's stream count rather than HasAudio. So an audio renderer whose
            // template has no streams reports no audio properties.
            return RenderTemplate.AudioStreamCount != 0 ? getter() : (T?) null;
        }

        public Renderer Renderer { get; }

        public RenderTemplate RenderTemplate { get; }

        public Guid RendererGuid {
            get { return Renderer.ClassID; }
        }

        public String ID {
            get {
                // The lowercase renderer class ID and template GUID are joined by a dot, and this
                // string is the key in Persistence.Favorites.
                return String.Format("{0}.{1}",
                    Renderer.ClassID.ToString().ToLower(),
                    RenderTemplate.TemplateGuid.ToString().ToLower());
            }
        }

        public Boolean HasImageOrVideo {
            get { return Renderer.SupportsVideo; }
        }

        public Boolean HasVideo {
            // Same as HasImageOrVideo except for the renderer whose class ID is
            // CLSID_CSfWICRenderFileClass. For that renderer, frame rate, field order, bitrate and
            // hardware acceleration come back empty.
            get { return Renderer.SupportsVideo && Renderer.ClassID != Renderer.CLSID_CSfWICRenderFileClass; }
        }

        public Boolean HasAudio {
            get { return Renderer.SupportsAudio; }
        }

        public String Title {
            get { return RenderTemplate.Name; }
            // Assignments are ignored; the name always comes from the template.
            set {
            }
        }

        public String Codec {
            get { return Renderer.Name; }
        }

        public String Notes {
            get { return RenderTemplate.Notes; }
        }

        public int? Width {
            get {
                return GetImageOrVideoProperty(() => RenderTemplate.VideoWidth);
            }
        }

        public int? Height {
            get {
                return GetImageOrVideoProperty(() => RenderTemplate.VideoHeight);
            }
        }

        public Resolution Resolution {
            get {
                // Either size missing gives Resolution.Invalid, which is 0×0.
                if (Width == null || Height == null)
                    return Resolution.Invalid;
                return new Resolution(Width.Value, Height.Value);
            }
        }

        public AspectRatio? Ratio {
            get {
                return GetImageOrVideoProperty(
                    () => new AspectRatio(Width ?? 1, Height ?? 1, PixelAspect ?? 1.0));
            }
        }

        public double? FrameRate {
            get { return GetVideoOnlyProperty(() => RenderTemplate.VideoFrameRate); }
        }

        public String ColorSpace {
            get {
                if (!String.IsNullOrEmpty(RenderTemplate.ColorSpace))
                    return RenderTemplate.ColorSpace;
                // An empty template colour space shows as the localized Unspecified text for video
                // renderers and as an empty string otherwise.
                return Renderer.SupportsVideo ? Localization.RenderDialog.Strings.Unspecified : String.Empty;
            }
        }

        public Double? PixelAspect {
            get { return GetImageOrVideoProperty(() => RenderTemplate.VideoPixelAspectRatio); }
        }

        public VideoFieldOrder? FieldOrder {
            get { return GetVideoOnlyProperty(() => RenderTemplate.VideoFieldOrder); }
        }

        public uint? SampleRate {
            get { return GetAudioProperty(() => RenderTemplate.AudioSampleRate); }
        }

        public uint? ColorDepth {
            get { return GetImageOrVideoProperty(() => (uint) RenderTemplate.ColorDepth); }
        }

        public HDRMode? HDRMode {
            get { return GetImageOrVideoProperty(() => RenderTemplate.HDRMode); }
        }

        public bool IsMultiStreamAudio {
            get {
                int streamCount = GetAudioProperty(() => RenderTemplate.AudioStreamCount) ?? 0;
                // AudioStreamCount.Various is compared as an int against the raw count, so a
                // template marked with various streams also counts as multi-stream.
                return streamCount > 1 || streamCount == (int) AudioStreamCount.Various;
            }
        }

        public uint? Channels {
            get { return GetAudioProperty(() => (uint) RenderTemplate.AudioChannelCount); }
        }

        public AudioChannelFlags? ChannelFlags {
            get { return GetAudioProperty(() => RenderTemplate.AudioChannelFlags); }
        }

        public uint? AudioBitDepth {
            get { return GetAudioProperty(() => (uint) RenderTemplate.AudioBitsPerSample); }
        }

        private String DefaultFileExtension {
            // Takes the first listed extension, strips leading asterisks and dots and lowercases
            // it, so *.MP4 becomes mp4. The list needs at least one entry.
            get { return RenderTemplate.FileExtensions[0].TrimStart('*', '.').ToLower(); }
        }

        public String Container {
            get { return DefaultFileExtension; }
        }

        public String AudioCodec {
            get {
                try {
                    // Any exception while reading the codec yields null.
                    return RenderTemplate.AudioCodec;
                }
                catch {
                    return null;
                }
            }
        }

        public Double? Videobps {
            get {
                long? bps = GetVideoOnlyProperty(() => RenderTemplate.VideoBitrate);
                // Widened from long to double for the size estimate in RenderSettings.FileSize.
                return bps == null ? (double?) null : bps.Value;
            }
        }

        public Double? Audiobps {
            get {
                long? bps = GetAudioProperty(() => RenderTemplate.AudioBitrate);
                return bps == null ? (double?) null : bps.Value;
            }
        }

        public HardwareAccelerationType HardwareAccelerationType {
            get {
                return
                    (GetVideoOnlyProperty(() => RenderTemplate.HardwareAccelerationType)
                     ?? HardwareAccelerationType.Unknown);
            }
        }

        /// <summary>
        /// One static icon set is shared by every item.
        /// </summary>
        private static TabIcons iconSet = new TabIcons();

        public System.Windows.DataTemplate XamlIcon {
            get {
                return iconSet.VideoFile;
            }
        }

        public String Thumb {
            // Example: extension mp4 gives Images/thumb_render_file_mp4.png.
            get { return String.Format("Images/thumb_render_file_{0}.png", DefaultFileExtension); }
        }

        /// <summary>
        /// Set by RenderTemplateItemCache when the item is created.
        /// </summary>
        public IPropertyMatch PropertyMatch { get; set;  }

        // Favorites

        public bool IsFavorite {
            get { return Persistence.Favorites.Contains(ID); }
            set {
                // Persistence.Favorites is updated before the notices. Both PropertyChanged and
                // FavoritesChanged fire only on a real change.
                if (IsFavorite != value) {
                    if (value)
                        Persistence.Favorites.Add(ID);
                    else
                        Persistence.Favorites.Remove(ID);
                    NotifyPropertyChanged();

                    FavoritesChanged?.Invoke();
                }
            }
        }

        public event Action FavoritesChanged;

        // IsSelected

        private bool _isSelected;

        public bool IsSelected {
            get { return _isSelected; }
            set {
                if (_isSelected != value) {
                    _isSelected = value;
                    NotifyPropertyChanged();
                }
            }
        }

        // IsEnabled

        private bool _isEnabled;

        public bool IsEnabled {
            get { return _isEnabled; }
            set {
                if (_isEnabled != value) {
                    _isEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }
    }
}
