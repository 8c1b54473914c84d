/*
 * One renderer and template pair as the dialog's list, filters and settings read it. Properties
 * that do not apply to the template (video values of an audio template and so on) are null.
 */
using System;
using System.ComponentModel;

namespace CalsaVel.Lordedor.RenderDialog {
    public interface IRenderTemplateItem : INotifyPropertyChanged {
        string Type { get; set; }
        Renderer Renderer { get; }
        RenderTemplate RenderTemplate { get; }
        Guid RendererGuid { get; }
        String ID { get; }
        Boolean HasImageOrVideo { get; }
        Boolean HasVideo { get; }
        Boolean HasAudio { get; }
        String Title { get; set; }
        String Codec { get; }
        String Notes { get; }
        int? Width { get; }
        int? Height { get; }
        Resolution Resolution { get; }
        AspectRatio? Ratio { get; }
        double? FrameRate { get; }
        String ColorSpace { get; }
        Double? PixelAspect { get; }
        VideoFieldOrder? FieldOrder { get; }
        uint? SampleRate { get; }
        uint? ColorDepth { get; }
        HDRMode? HDRMode { get; }
        bool IsMultiStreamAudio { get; }
        uint? Channels { get; }
        AudioChannelFlags? ChannelFlags { get; }
        uint? AudioBitDepth { get; }
        String Container { get; }
        String AudioCodec { get; }
        Double? Videobps { get; }
        Double? Audiobps { get; }
        HardwareAccelerationType HardwareAccelerationType { get; }
        System.Windows.DataTemplate XamlIcon { get; }
        String Thumb { get; }
        IPropertyMatch PropertyMatch { get; set; }
        bool IsFavorite { get; set; }
        event Action FavoritesChanged;
        bool IsSelected { get; set; }
        bool IsEnabled { get; set; }
    }
}
