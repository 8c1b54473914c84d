/*
 * Builds the local path a downloaded stock item is saved under. The title loses every character
 * not allowed in file names and is cut to 40 characters. It is then joined with the item ID, for
 * video the resolution key, and the lowercased format key, under a Video or Audio subfolder of the
 * configured content folder.
 */
using System;
using System.IO;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class FilenameBuilder
    {
        private StoryblocksIntegrationConfig _config;

        public FilenameBuilder(StoryblocksIntegrationConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Picks the matching overload from the item's runtime type; any other IStoryblocksItem
        /// type throws ArgumentException.
        /// </summary>
        public string GetTargetFilename(IStoryblocksItem item, IDownloadInfo downloadInfo)
        {
            switch(item)
            {
                case StoryblocksVideoItem videoItem: return GetTargetFilenameImpl(videoItem, downloadInfo);
                case StoryblocksAudioItem audioItem: return GetTargetFilenameImpl(audioItem, downloadInfo);
                default: throw new ArgumentException($"Unsupported item type: {item.GetType()}");
            }
        }

        private string TitleToFilename(string title)
        {
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                title = title.Replace(invalid.ToString(), "");
            }
            return title;
        }

        private string ShortenBaseName(string baseName)
        {
            // Example: a 55-character cleaned title keeps only its first 40 characters; a title of
            // 40 or fewer is returned unchanged.
            if(baseName.Length > 40)
            {
                return baseName.Substring(0, 40);
            }
            return baseName;
        }

        private string GetTargetFilenameImpl(StoryblocksVideoItem videoItem, IDownloadInfo downloadInfo)
        {
            // The download info is expected to be a VideoDownloadInfo here. Example: title
            // "Sunset: Beach?", ID 123 and format key "MP4" give {content}\Video\Sunset
            // Beach_123{resolution key}.mp4, with the resolution key written straight after the
            // ID.
            var videoDownloadInfo = downloadInfo as VideoDownloadInfo;
            var baseName = TitleToFilename(videoItem.Name);
            baseName = ShortenBaseName(baseName);

            return $"{_config.LordedorContentDir}\\Video\\{baseName}_{videoItem.ID}{videoDownloadInfo.ResolutionKey}.{videoDownloadInfo.FormatKey.ToLower()}";
        }

        private string GetTargetFilenameImpl(StoryblocksAudioItem audioItem, IDownloadInfo downloadInfo)
        {
            // Follows the video scheme without a resolution part, so format key "WAV" gives
            // {content}\Audio\{title}_{ID}.wav.
            var audioDownloadInfo = downloadInfo as AudioDownloadInfo;
            var baseName = TitleToFilename(audioItem.Name);
            baseName = ShortenBaseName(baseName);

            return $"{_config.LordedorContentDir}\\Audio\\{baseName}_{audioItem.ID}.{audioDownloadInfo.FormatKey.ToLower()}";
        }
    }
}
