/*
 * Wraps one stock search result as a leaf in the explorer tree. It exposes download and preview
 * commands bound from a XAML button template and passes downloads to the configured download
 * manager. For previews it fetches the clip once into a local previews folder before asking the
 * host application to play it. Tree operations such as rename, delete or copy do nothing beyond
 * reporting completion.
 */
using System;
using System.IO;
using CalsaVel.Lordedor.Storyblocks;
using System.Windows.Controls;
using System.Diagnostics;
using System.Collections.Generic;
using CalsaVel.Lordedor.LordedorControls;
using System.Windows;
using CalsaVel.MediaSoftware.MediaInfo;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class MediaNode : IExplorerItemImpl
    {
        private Icon _icon;
        private IStoryblocksItem _storyblocksItem;
        private StoryblocksIntegrationConfig _config;

        /// <summary>
        /// Resolved on first access, so the resource dictionary is read only when the buttons are
        /// actually shown.
        /// </summary>
        private Lazy<DataTemplate> _buttons;
        /// <summary>
        /// One context menu instance is shared by every MediaNode.
        /// </summary>
        private static StoryblocksItemContextMenu S_ContextMenu = new StoryblocksItemContextMenu();

        public MediaNode(IStoryblocksItem storyblocksItem, StoryblocksIntegrationConfig config)
        {
            _storyblocksItem = storyblocksItem;
            // The item's thumbnail URL is passed on so its icon can replace the default image once
            // downloaded.
            _icon = Icons.Request(_storyblocksItem.IconType, _storyblocksItem.ThumbnailUrl);
            _config = config;
            _buttons = new Lazy<DataTemplate>(delegate()
            {
                return _config.ResourceDictionary["StoryblocksItemButtons"] as DataTemplate;
            });

            // The command parameter is expected to be one of the IDownloadInfo entries from
            // DownloadInfos; any other value reaches OnDownload as null.
            DownloadCommand = new GenericCommand((object param) =>
            {
                OnDownload(param as IDownloadInfo);
            });
            PlayPreviewCommand = new GenericCommand((object param) =>
            {
                OnPlayPreview();
            });
        }
        public GenericCommand DownloadCommand { get; }
        public GenericCommand PlayPreviewCommand { get; }
        public List<IDownloadInfo> DownloadInfos => _storyblocksItem?.DownloadInfos;
        public long? MediaId => _storyblocksItem?.ID;

        /// <summary>
        /// async void runs detached from the command, so failures are caught and written to the
        /// trace output instead of propagating.
        /// </summary>
        private async void OnDownload(IDownloadInfo downloadInfo)
        {
            try
            {
                var downloadHandler = await _config.DownloadManager.Download(_storyblocksItem, downloadInfo);
                await (downloadHandler?.DownloadTask);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        private async void OnPlayPreview()
        {
            try
            {
                var previewUrl = _storyblocksItem.PreviewUrl;
                if (string.IsNullOrEmpty(previewUrl))
                {
                    return;
                }

                var queryIndex = previewUrl.IndexOf('?');
                var extension = Path.GetExtension(queryIndex >= 0 ? previewUrl.Substring(0, queryIndex) : previewUrl);
                var previewFilePath = $"{_config.LordedorContentDir}\\previews\\{_storyblocksItem.ID}{extension}";
                // A preview already on disk is reused without downloading it again; the path
                // depends only on ID and extension.
                if (!File.Exists(previewFilePath))
                {
                    await _config.FileDownloader.BeginDownload(previewUrl, previewFilePath).DownloadTask;
                    // If the download produced no file, the preview is skipped silently.
                    if (!File.Exists(previewFilePath))
                    {
                        return;
                    }
                }
                _config.Lordedor.PreviewStart(previewFilePath);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        string IExplorerItemImpl.PathPartName => _storyblocksItem?.Name ?? "";

        string IExplorerItemImpl.DisplayName => _storyblocksItem?.Name ?? "";

        ExplorerUserControl.FileType IExplorerItemImpl.FileType => ExplorerUserControl.FileType.File;

        string IExplorerItemImpl.TypeName => "";

        bool IExplorerItemImpl.IsRenamable => false;

        bool IExplorerItemImpl.IsDeletable => false;

        bool IExplorerItemImpl.CanCreate => false;

        /// <summary>
        /// No real date is known, so the current time is reported on every read.
        /// </summary>
        DateTime IExplorerItemImpl.Date => DateTime.Now;

        /// <summary>
        /// -1 stands for an unknown size.
        /// </summary>
        long IExplorerItemImpl.FileSize => -1;

        string IExplorerItemImpl.FileFormat => "";

        string IExplorerItemImpl.Location => "";

        MediaInfo IExplorerItemImpl.RequestMediaInfo()
        {
            return null;
        }

        IExplorerItemIcon IExplorerItemImpl.ItemIcon => _icon;

        bool IExplorerItemImpl.IsFavorite => false;

        ContextMenu IExplorerItemImpl.Menu { get { return S_ContextMenu; } }

        DataTemplate IExplorerItemImpl.Buttons => _buttons.Value;

        /// <summary>
        /// Unsupported operations still invoke onFinished right away, so callers waiting for
        /// completion continue.
        /// </summary>
        void IExplorerItemImpl.Upload(Action onFinished)
        {
            onFinished();
        }

        void IExplorerItemImpl.Rename(string value)
        {
        }

        void IExplorerItemImpl.Populate(ExplorerItem item, Action<ExplorerItem> append)
        {
        }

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
            if(item is IStoryblocksItem storyblocksItem)
            {
                // Items match by ID; two items whose IDs are both null also compare equal.
                return storyblocksItem?.ID == _storyblocksItem?.ID;
            }
            return false;
        }

        /// <summary>
        /// Exposes the wrapped search result item.
        /// </summary>
        object IExplorerItemImpl.RawData => _storyblocksItem;
    }
}
