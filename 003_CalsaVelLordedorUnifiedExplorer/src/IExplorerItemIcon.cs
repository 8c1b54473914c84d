/*
 * Icon source for an explorer item: a default large bitmap returned at once, large and small
 * bitmaps delivered through callbacks, a XAML template, and cancelling queued thumbnail work.
 */
using System;
using System.Windows;
using CalsaVel.MediaSoftware.FileExplorer;
using CalsaVel.MediaSoftware.MediaInfo;
using System.Windows.Media.Imaging;

namespace CalsaVel.Lordedor.UnifiedExplorer
{
    public interface IExplorerItemIcon
    {
        void ClearPendingThumbnailJobs();
        BitmapSource GetDefaultIconLarge();
        void LoadIconLarge(Action<BitmapSource> completed);
        void LoadIconSmall(Action<BitmapSource> completed);
        DataTemplate GetXamlIcon();
    }
}
