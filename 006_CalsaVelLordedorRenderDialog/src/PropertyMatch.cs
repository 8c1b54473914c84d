/*
 * Match result kept as a bitmask of the properties that differ from the project; a property matches
 * while its bit is clear.
 */
namespace CalsaVel.Lordedor.RenderDialog
{
    /// <summary>
    /// Reads one unsigned mask fixed at construction; each of the eleven constants names one bit
    /// from 1 to 1024, and each bool property of the same name tests its bit, so whoever builds the
    /// mask must use these same positions.
    /// </summary>
    public class PropertyMatch : IPropertyMatch
    {
        public const uint ResolutionBit = 1 << 0;
        public const uint FrameRateBit = 1 << 1;
        public const uint RatioBit = 1 << 2;
        public const uint HDRModeBit = 1 << 3;
        public const uint ColorSpaceBit = 1 << 4;
        public const uint PixelRatioBit = 1 << 5;
        public const uint FieldOrderBit = 1 << 6;
        public const uint ColorDepthBit = 1 << 7;
        public const uint SampleRateBit = 1 << 8;
        public const uint ChannelsBit = 1 << 9;
        public const uint AudioBitDepthBit = 1 << 10;

        public PropertyMatch(uint matchDifferenceValue)
        {
            MatchDifferenceValue = matchDifferenceValue;
        }

        public uint MatchDifferenceValue { get; }

        /// <summary>
        /// Only a zero mask passes; e.g. 3 (ResolutionBit | FrameRateBit) gives false here, false
        /// for Resolution and FrameRate, and true for the rest.
        /// </summary>
        public bool FullMatch => MatchDifferenceValue == 0;

        /// <summary>
        /// Bits above AudioBitDepthBit match no property here but still make FullMatch false.
        /// </summary>
        private bool Matches(uint bit) => (MatchDifferenceValue & bit) == 0;

        public bool Resolution => Matches(ResolutionBit);
        public bool FrameRate => Matches(FrameRateBit);
        public bool Ratio => Matches(RatioBit);
        public bool HDRMode => Matches(HDRModeBit);
        public bool ColorSpace => Matches(ColorSpaceBit);
        public bool PixelRatio => Matches(PixelRatioBit);
        public bool FieldOrder => Matches(FieldOrderBit);
        public bool ColorDepth => Matches(ColorDepthBit);
        public bool SampleRate => Matches(SampleRateBit);
        public bool Channels => Matches(ChannelsBit);
        public bool AudioBitDepth => Matches(AudioBitDepthBit);
    }
}
