/*
 * Supplies an explorer item's images: a packaged default bitmap, a XAML template, and, when a
 * thumbnail URL is set, a downloaded thumbnail that replaces the default. The large-icon loader
 * reports through its callback up to twice, first with the default and then with the decoded
 * thumbnail. The thumbnail is cached in a field guarded by a lock.
 */
using System;
using System.Windows;
using System.Net.Http;
using System.Windows.Media;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    internal class Icon : IExplorerItemIcon
    {
        private DataTemplate _xamlIcon;
        private string _icon;
        private string _thumbnailUrl;
        /// <summary>
        /// Decode size for downloaded thumbnails: 256 by 144 pixels.
        /// </summary>
        private readonly System.Windows.Media.Imaging.BitmapSizeOptions _thumbnailSize = System.Windows.Media.Imaging.BitmapSizeOptions.FromWidthAndHeight(256, 144);
        private System.Windows.Media.Imaging.BitmapSource _bitmapSource;
        private object _bitmapSourceLock = new object();
        private static readonly HttpClient SharedHttpClient = new HttpClient();

        public Icon(DataTemplate xamlIcon, string icon, string thumbnailUrl)
        {
            _xamlIcon = xamlIcon;
            _icon = icon;
            _thumbnailUrl = thumbnailUrl;
        }

        public void ClearPendingThumbnailJobs()
        {}

        System.Windows.Media.Imaging.BitmapSource IExplorerItemIcon.GetDefaultIconLarge()
        {
            return new System.Windows.Media.Imaging.BitmapImage(new Uri(_icon, UriKind.Relative));
        }

        private Action<System.Windows.Media.Imaging.BitmapSource> CompletedIconLargeLoaded { get; set; }

        /// <summary>
        /// Once a bitmap is cached, the callback runs once with it. Otherwise the default icon is
        /// delivered at once, and if the download and decode succeed the thumbnail follows in a
        /// second call.
        /// </summary>
        async void IExplorerItemIcon.LoadIconLarge(Action<System.Windows.Media.Imaging.BitmapSource> completed)
        {
            bool haveBitmapSource;
            lock (_bitmapSourceLock)
            {
                haveBitmapSource = (_bitmapSource != null);
            }
            if (haveBitmapSource)
            {
                completed(_bitmapSource);
                return;
            }
            // Delivering the default before the awaited download lets the item show an image while
            // the thumbnail is still loading.
            var defaultIcon = ((IExplorerItemIcon)this).GetDefaultIconLarge();
            completed(defaultIcon);

            if (!string.IsNullOrEmpty(_thumbnailUrl))
            {
                // Any failure in the download or decode is swallowed, leaving the default icon as
                // the last image delivered.
                try
                {
                    using (var stream = await SharedHttpClient.GetStreamAsync(_thumbnailUrl))
                    {
                        // The stream is decoded with System.Drawing and converted to a WPF
                        // BitmapSource through a GDI bitmap handle.
                        using (var bitmap = new System.Drawing.Bitmap(stream))
                        {
                            lock(_bitmapSourceLock)
                            {
                                var hBitmap = System.IntPtr.Zero;
                                try
                                {
                                    // GetHbitmap creates a GDI object that is not garbage
                                    // collected, so the finally block releases it with
                                    // DeleteObject even when the conversion throws.
                                    hBitmap = bitmap.GetHbitmap();
                                    _bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                                        hBitmap, System.IntPtr.Zero,
                                        Int32Rect.Empty,
                                        _thumbnailSize);
                                    // Freezing makes the bitmap read-only so it can be used from
                                    // threads other than the one that created it.
                                    _bitmapSource.Freeze();
                                }
                                finally
                                {
                                    if (hBitmap != System.IntPtr.Zero)
                                    {
                                        DeleteObject(hBitmap);
                                    }
                                }
                            }
                        }
                    }
                    completed(_bitmapSource);
                }
                catch
                {}
            }
        }

        private Action<System.Windows.Media.Imaging.BitmapSource> CompletedIconSmallLoaded { get; set; }

        /// <summary>
        /// Always returns the packaged default image; the thumbnail URL plays no part in small
        /// icons.
        /// </summary>
        void IExplorerItemIcon.LoadIconSmall(Action<System.Windows.Media.Imaging.BitmapSource> completed)
        {
            lock (this)
            {
                var bitmapSource = new System.Windows.Media.Imaging.BitmapImage(new Uri(_icon, UriKind.Relative));
                completed(bitmapSource);
            }
        }

        DataTemplate IExplorerItemIcon.GetXamlIcon()
        {
            return _xamlIcon;
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);
    }
}
