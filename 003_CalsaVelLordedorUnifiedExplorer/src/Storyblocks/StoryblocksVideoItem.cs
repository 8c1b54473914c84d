/*
 * Adapts a video search result to the explorer's item interface. It picks a preview URL and
 * flattens the nested format and resolution table into a sorted list of download options, built
 * once and cached.
 */
using CalsaVel.Lordedor.Storyblocks.Request;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class StoryblocksVideoItem : IStoryblocksItem
    {
        private List<IDownloadInfo> _downloadInfos;

        public StoryblocksVideoItem(VideoItem videoItem)
        {
            VideoItem = videoItem;
        }
        public VideoItem VideoItem { get; }

        public long? ID => VideoItem.ID;

        public string Name => VideoItem.Title;

        public IconType IconType => IconType.VideoItem;

        public string ThumbnailUrl => VideoItem.ThumbnailUrl;

        public string PreviewUrl
        {
            get
            {
                // Picks the second preview URL when there are two or more, the only one when there
                // is one, and null when there are none. Count 0 gives index -1, count 1 gives 0,
                // and count 3 gives 1; the choice follows the collection's enumeration order.
                var previewIndex = Math.Min(1, (VideoItem.PreviewUrls?.Count ?? 0) - 1);
                if (previewIndex < 0)
                {
                    return null;
                }
                return VideoItem.PreviewUrls.ElementAt(previewIndex).Value;
            }
        }

        public List<IDownloadInfo> DownloadInfos
        {
            get
            {
                // Built on first access and then reused, so the same list instance is returned
                // every time.
                if (_downloadInfos == null)
                {
                    _downloadInfos = ConvertDownloadInfos();
                }
                return _downloadInfos;
            }
        }

        private List<IDownloadInfo> ConvertDownloadInfos()
        {
            var databaseDownloads = new List<IDownloadInfo>();
            // DownloadFormats maps a format key to a map of resolution key to format details; each
            // inner entry becomes one VideoDownloadInfo.
            foreach (var formatKeyVideoDownloadFormat in VideoItem.DownloadFormats)
            {
                var formatKey = formatKeyVideoDownloadFormat.Key;
                foreach (var resolutionVideoDownloadFormat in formatKeyVideoDownloadFormat.Value)
                {
                    var resolutionKey = resolutionVideoDownloadFormat.Key;
                    var videoDownloadInfo = resolutionVideoDownloadFormat.Value;
                    databaseDownloads.Add(new VideoDownloadInfo(formatKey, resolutionKey, videoDownloadInfo));
                }
            }

            // Sorted by format key ascending, then by resolution descending through the negated
            // value. Example: (MOV, 1080), (MOV, 720), (MP4, 2160) stays in that order.
            databaseDownloads.Sort((left, right) =>
            {
                var videoA = left as VideoDownloadInfo;
                var videoB = right as VideoDownloadInfo;
                return (videoA.FormatKey, -videoA.VideoDownloadFormat.Resolution).CompareTo(
                        (videoB.FormatKey, -videoB.VideoDownloadFormat.Resolution));
            });

            return databaseDownloads;
        }
    }
}
