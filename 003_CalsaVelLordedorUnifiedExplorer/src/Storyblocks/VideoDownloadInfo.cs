/*
 * Describes one downloadable video variant, a format key plus a resolution key with its size
 * details, and gives it a display title.
 */
using CalsaVel.Lordedor.Storyblocks.Request;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class VideoDownloadInfo : IDownloadInfo
    {
        public VideoDownloadInfo(string formatKey, string resolutionKey, VideoDownloadFormat videoDownloadFormat)
        {
            FormatKey = formatKey;
            ResolutionKey = resolutionKey;
            VideoDownloadFormat = videoDownloadFormat;
        }

        /// <summary>
        /// Example: format key MP4 at resolution 1080 shows as "MP4 (1080p)".
        /// </summary>
        public string Title => $"{FormatKey} ({VideoDownloadFormat.Resolution}p)";

        /// <summary>
        /// An unknown size reads as 0.
        /// </summary>
        public long FileSizeBytes => VideoDownloadFormat.FileSizeBytes.GetValueOrDefault();

        public string FormatKey { get; }

        public string ResolutionKey { get; }

        public VideoDownloadFormat VideoDownloadFormat { get; }
    }
}
