/*
 * Serves as the top folder of the stock media section in the explorer tree, titled from localized
 * resources. Its only job is to list three fixed child folders for video, audio and downloads,
 * each built with the same shared config. Every editing operation is a no-op that reports
 * completion.
 */
using System;
using System.IO;
using CalsaVel.Lordedor.Storyblocks;
using System.Windows;
using System.Windows.Controls;
using CalsaVel.MediaSoftware.MediaInfo;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class Root : IExplorerItemImpl
    {
        private StoryblocksIntegrationConfig _config;
        private Icon _icon;

        private void Initialize()
        {
        }

        public Root(StoryblocksIntegrationConfig config)
        {
            _config = config;
            // The root has no thumbnail, only its packaged default image and XAML icon.
            _icon = Icons.Request(IconType.Root);
            Initialize();
        }

        string IExplorerItemImpl.PathPartName => Localization.Storyblocks.Title;

        string IExplorerItemImpl.DisplayName => Localization.Storyblocks.Title;

        /// <summary>
        /// Reported as a folder, unlike the file-type MediaNode leaves.
        /// </summary>
        ExplorerUserControl.FileType IExplorerItemImpl.FileType => ExplorerUserControl.FileType.Folder;

        string IExplorerItemImpl.TypeName => "Lordedor Content";

        bool IExplorerItemImpl.IsRenamable => false;

        bool IExplorerItemImpl.IsDeletable => false;

        bool IExplorerItemImpl.CanCreate => false;

        DateTime IExplorerItemImpl.Date => DateTime.Now;

        long IExplorerItemImpl.FileSize => -1;

        string IExplorerItemImpl.FileFormat => "";

        string IExplorerItemImpl.Location => "";

        MediaInfo IExplorerItemImpl.RequestMediaInfo()
        {
            return null;
        }

        IExplorerItemIcon IExplorerItemImpl.ItemIcon => _icon;

        bool IExplorerItemImpl.IsFavorite => false;

        /// <summary>
        /// No context menu and no button template are shown for the root.
        /// </summary>
        ContextMenu IExplorerItemImpl.Menu { get { return null; } }

        DataTemplate IExplorerItemImpl.Buttons => null;

        void IExplorerItemImpl.Upload(Action onFinished)
        {
            onFinished();
        }

        void IExplorerItemImpl.Rename(string value)
        {
        }

        /// <summary>
        /// Children are appended in a fixed order: Video, Audio, Downloads. Each is wrapped in an
        /// ExplorerItem with this item as parent, and a new set of nodes is created on each call.
        /// </summary>
        void IExplorerItemImpl.Populate(ExplorerItem item, Action<ExplorerItem> append)
        {
            append(new ExplorerItem(new VideoNode(_config), item));
            append(new ExplorerItem(new AudioNode(_config), item));
            append(new ExplorerItem(new DownloadsNode(_config), item));
        }

        /// <summary>
        /// Nothing needs loading because the children are fixed, so enumeration completes at once.
        /// </summary>
        void IExplorerItemImpl.EnqueueEnumeration(Action onFinished)
        {
            onFinished();
        }

        void IExplorerItemImpl.Refresh()
        {
        }

        void IExplorerItemImpl.Delete(Action onFinished)
        {
            onFinished();
        }

        void IExplorerItemImpl.Create(string name, Action onFinished)
        {
            onFinished();
        }

        void IExplorerItemImpl.Move(IExplorerItemImpl source, Action onFinished)
        {
            onFinished();
        }

        void IExplorerItemImpl.Copy(IExplorerItemImpl source, Action onFinished)
        {
            onFinished();
        }

        void IExplorerItemImpl.Synchronize(Action onFinished)
        {
            onFinished();
        }

        void IExplorerItemImpl.Properties(Action onFinished)
        {
            onFinished();
        }

        bool IExplorerItemImpl.Represents(object item)
        {
            // Any Root instance counts as the same node, so there is one logical root whatever the
            // instance.
            return item is Root;
        }

        object IExplorerItemImpl.RawData => this;
    }
}
