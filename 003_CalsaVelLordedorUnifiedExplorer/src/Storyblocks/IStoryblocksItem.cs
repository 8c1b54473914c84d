/*
 * Defines the icon kinds and the shape of a browsable library item, with its media links and
 * download options.
 */
using System.Collections.Generic;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public enum IconType
    {
        Root,
        Video,
        Audio,
        Downloads,
        DownloadsVideo,
        DownloadsAudio,
        VideoItem,
        AudioItem
    }

    public interface IStoryblocksItem
    {
        /// <summary>
        /// Nullable, so an item may have no ID.
        /// </summary>
        long? ID { get; }
        string Name { get; }
        IconType IconType { get; }

        string ThumbnailUrl { get; }
        string PreviewUrl { get; }

        List<IDownloadInfo> DownloadInfos { get; }
    }
}
