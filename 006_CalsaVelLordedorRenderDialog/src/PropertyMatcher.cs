/*
 * Compares a template with the project's video and audio settings. A value the template does not
 * define counts as a match. The project holds no HDR mode, colour space or colour depth, so those
 * always match.
 */
using System;
using CalsaVel.Lordedor.RenderDialog.LordedorWrapper;

namespace CalsaVel.Lordedor.RenderDialog
{
    public static class PropertyMatcher
    {
        private const double Tolerance = 0.001;

        public static IPropertyMatch Evaluate(IProject project, IRenderTemplateItem item)
        {
            ProjectVideoProperties video = project.Video;
            ProjectAudioProperties audio = project.Audio;
            uint difference = 0;

            if (item.Resolution.IsValid && item.Resolution != new Resolution(video.Width, video.Height))
                difference |= PropertyMatch.ResolutionBit;
            if (item.FrameRate != null && Math.Abs(item.FrameRate.Value - video.FrameRate) > Tolerance)
                difference |= PropertyMatch.FrameRateBit;
            if (item.Ratio != null && item.Ratio != new AspectRatio(video.Width, video.Height, video.PixelAspectRatio))
                difference |= PropertyMatch.RatioBit;
            if (item.PixelAspect != null && Math.Abs(item.PixelAspect.Value - video.PixelAspectRatio) > Tolerance)
                difference |= PropertyMatch.PixelRatioBit;
            if (item.FieldOrder != null && item.FieldOrder != video.FieldOrder)
                difference |= PropertyMatch.FieldOrderBit;

            if (item.SampleRate != null && item.SampleRate != audio.SampleRate)
                difference |= PropertyMatch.SampleRateBit;
            if (item.Channels != null && item.Channels != audio.ChannelCount)
                difference |= PropertyMatch.ChannelsBit;
            if (item.AudioBitDepth != null && item.AudioBitDepth != audio.BitDepth)
                difference |= PropertyMatch.AudioBitDepthBit;

            return new PropertyMatch(difference);
        }
    }
}
