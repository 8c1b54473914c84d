/*
 * Describes one downloadable audio variant by its format key and format details, titled by the key
 * alone.
 */
using CalsaVel.Lordedor.Storyblocks.Request;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class AudioDownloadInfo : IDownloadInfo
    {
        public AudioDownloadInfo(string formatKey, AudioDownloadFormat audioDownloadFormat)
        {
            FormatKey = formatKey;
            AudioDownloadFormat = audioDownloadFormat;
        }

        public AudioDownloadFormat AudioDownloadFormat { get; }

        /// <summary>
        /// A null format key shows as an empty title.
        /// </summary>
        public string Title => FormatKey ?? "";

        /// <summary>
        /// An unknown size reads as 0.
        /// </summary>
        public long FileSizeBytes => AudioDownloadFormat.FileSizeBytes.GetValueOrDefault();

        public string FormatKey { get; }
    }
}
