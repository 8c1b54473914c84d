/*
 * Wraps a request-layer AudioItem as an IStoryblocksItem, passing its ID, title, thumbnail and
 * preview URLs straight through and fixing the icon to the audio type. Its download options are
 * built once, on first read, from the item's DownloadFormats and kept sorted by title.
 */
using CalsaVel.Lordedor.Storyblocks.Request;
using System.Collections.Generic;
namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class StoryblocksAudioItem : IStoryblocksItem
    {
        public StoryblocksAudioItem(AudioItem audioItem)
        {
            AudioItem = audioItem;
        }

        public AudioItem AudioItem { get; }
        public long? ID => AudioItem.ID;
        public string Name => AudioItem.Title;
        public IconType IconType => IconType.AudioItem;
        public string ThumbnailUrl => AudioItem.ThumbnailUrl;

        public string PreviewUrl => AudioItem.PreviewUrl;

        public List<IDownloadInfo> DownloadInfos
        {
            get
            {
                if (_downloadInfos == null)
                {
                    _downloadInfos = ConvertDownloadInfos();
                }
                return _downloadInfos;
            }
        }

        private List<IDownloadInfo> _downloadInfos;
        /// <summary>
        /// Each format entry becomes an AudioDownloadInfo built from its key and value. The list is
        /// then sorted by Title with string.CompareTo, which compares by the current culture.
        /// </summary>
        private List<IDownloadInfo> ConvertDownloadInfos()
        {
            List<IDownloadInfo> infos = new List<IDownloadInfo>();

            foreach (var format in AudioItem.DownloadFormats)
            {
                var key = format.Key;
                infos.Add(new AudioDownloadInfo(key, format.Value));
            }
            infos.Sort((a, b) => a.Title.CompareTo(b.Title));
            return infos;
        }
    }
}
