/*
 * Keeps two process-wide lookup tables, filled on first use, that map each IconType to a packaged
 * image path and to a XAML DataTemplate from the explorer window's resources. It hands out Icon
 * objects that combine both with an optional thumbnail URL.
 */
using System.Windows;
using System.Net.Http;
using System.Collections.Generic;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    internal static class Icons
    {
        /// <summary>
        /// Relative image paths per IconType, later loaded as bitmaps by Icon.
        /// </summary>
        private static Dictionary<IconType, string> _iconsLarge = new Dictionary<IconType, string>();
        /// <summary>
        /// Vector icon templates per IconType; a resource key that is not found is stored as null
        /// because of the as cast.
        /// </summary>
        private static Dictionary<IconType, DataTemplate> _xamlIcons = new Dictionary<IconType, DataTemplate>();

        public static void CreateDefaultIcons()
        {
            // A non-empty table means it was already filled, so repeated calls return early
            // instead of throwing on duplicate keys from Add.
            if(_iconsLarge.Count > 0)
            {
                return;
            }
            _iconsLarge.Add(IconType.Root, "Images/thumb_explorer_stock_content.png");
            _iconsLarge.Add(IconType.Video, "Images/thumb_explorer_stock_video.png");
            _iconsLarge.Add(IconType.Audio, "Images/thumb_explorer_stock_audio.png");
            _iconsLarge.Add(IconType.Downloads, "Images/thumb_explorer_stock_downloads.png");
            _iconsLarge.Add(IconType.DownloadsVideo, "Images/thumb_explorer_stock_downloads_video.png");
            _iconsLarge.Add(IconType.DownloadsAudio, "Images/thumb_explorer_stock_downloads_audio.png");
            _iconsLarge.Add(IconType.VideoItem, "Images/thumb_video.png");
            _iconsLarge.Add(IconType.AudioItem, "Images/thumb_audio.png");
        }

        public static void CreateXamlIcons()
        {
            // Same fill-once guard; the explorer window's resources must be reachable by the time
            // the first icon is requested.
            if(_xamlIcons.Count > 0)
            {
                return;
            }
            _xamlIcons.Add(IconType.Root, ExplorerUserControl.Windows.Explorer.Resources["ic_explorer_stock_content"] as DataTemplate);
            _xamlIcons.Add(IconType.Video, ExplorerUserControl.Windows.Explorer.Resources["ic_explorer_stock_video"] as DataTemplate);
            _xamlIcons.Add(IconType.Audio, ExplorerUserControl.Windows.Explorer.Resources["ic_explorer_stock_audio"] as DataTemplate);
            _xamlIcons.Add(IconType.Downloads, ExplorerUserControl.Windows.Explorer.Resources["ic_explorer_stock_downloads"] as DataTemplate);
            _xamlIcons.Add(IconType.DownloadsVideo, ExplorerUserControl.Windows.Explorer.Resources["ic_explorer_stock_downloads_video"] as DataTemplate);
            _xamlIcons.Add(IconType.DownloadsAudio, ExplorerUserControl.Windows.Explorer.Resources["ic_explorer_stock_downloads_audio"] as DataTemplate);
            _xamlIcons.Add(IconType.VideoItem, ExplorerUserControl.Windows.Explorer.Resources["ic_video_type"] as DataTemplate);
            _xamlIcons.Add(IconType.AudioItem, ExplorerUserControl.Windows.Explorer.Resources["ic_audio_type"] as DataTemplate);
		}

        public static System.Windows.Media.ImageSource StoryblocksGreenDark => new System.Windows.Media.Imaging.BitmapImage(
            new System.Uri("pack://application:,,,/CalsaVel.Lordedor.UnifiedExplorer;component/Images/storyblocks_green_dark.png"));

        public static Icon Request(IconType type, string thumbnailUrl = null)
        {
            // Both tables are ensured before the lookup, so callers need no separate setup call;
            // an IconType missing from either table throws KeyNotFoundException.
            CreateDefaultIcons();
            CreateXamlIcons();
            return new Icon(_xamlIcons[type], _iconsLarge[type], thumbnailUrl);
        }
    }
}
