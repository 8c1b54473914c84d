/*
 * Chooses the URL loader that matches an item's runtime type, video or audio. Any other type, and
 * null, throws an ArgumentException naming the type, which is blank for null.
 */
using System;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class DownloadUrlLoaderFactory
    {
        public static IDownloadUrlLoader Create(StoryblocksIntegrationConfig config, IStoryblocksItem item)
        {
            switch (item)
            {
                case StoryblocksVideoItem storyblocksVideoItem:
                    return new VideoDownloadUrlLoader(config, storyblocksVideoItem);
                case StoryblocksAudioItem storyblocksAudioItem:
                    return new AudioDownloadUrlLoader(config, storyblocksAudioItem);
                default:
                    throw new ArgumentException(String.Format("Unsupported item type: {0}", item?.GetType()));
            }
        }
    }
}
