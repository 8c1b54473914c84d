/*
 * Exposes per-property match results between a template and the project. VideoFilter's sub-filters
 * read the Resolution through ColorDepth flags and keep a template only when the flag for an
 * active check is true.
 */
namespace CalsaVel.Lordedor.RenderDialog
{
    /// <summary>
    /// Matching properties between a RenderTemplateItem and a renderStatus.
    /// A RenderTemplateItem always represents properties that are supported by the encoder.
    /// However, the project's video media may have different properties, such as resolution or framerate. 
    /// If a property does not match, the rendered output needs to be converted.
    /// The render status has a bitmask to know which properties have changed and which conversions are needed. 
    /// </summary>
    public interface IPropertyMatch
    {
        uint MatchDifferenceValue { get; }
        bool FullMatch { get; }
        /// <summary>
        /// Each flag is read on every evaluation of an active sub-filter.
        /// </summary>
        bool Resolution { get; }
        bool FrameRate { get; }
        bool Ratio { get; }
        bool HDRMode { get; }
        bool ColorSpace { get; }
        bool PixelRatio { get; }
        bool FieldOrder { get; }
        bool ColorDepth { get; }
        bool SampleRate { get; }
        bool Channels { get; }
        bool AudioBitDepth { get; }
    }
}
