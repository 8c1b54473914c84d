/*
 * Explorer folder node that searches stock videos and lists the results as child media nodes. The
 * constructor builds one search manager and shares it with a new search header and download
 * footer. Initialize then wires the filter menu and the header, so that closing a changed filter
 * or accepting the text starts a search. When the manager reports new results the node raises
 * ChildrenChanged, and Populate wraps each result in a MediaNode. Most other explorer operations
 * do nothing and call onFinished at once.
 */
using CalsaVel.Lordedor.LibraryContentProvider;
using CalsaVel.Lordedor.Storyblocks.Request;
using CalsaVel.Lordedor.UnifiedExplorer.Localization;
using System;
using System.Windows;
using System.Windows.Controls;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class VideoNode : IExplorerItemImpl, IContentHeaderProvider, IContentFooterProvider, INotifyChildrenChanged
    {
        private StoryblocksIntegrationConfig _config;
        public event EventHandler ChildrenChanged;
        private Icon _icon;
        private SearchHeader _searchHeader;
        StoryblocksFooter _downloadFooter;

        VideoSearchManager _searchManager;

        private VideoSearchResponse SearchResults => _searchManager.SearchResults;

        /// <summary>
        /// This must run after the header and manager are created, so it is called at the end of
        /// the constructor. _filterMenu is a field initializer, so it is already set by then.
        /// </summary>
        void Initialize()
        {
            _searchHeader.SearchPlaceholder = Localization.Storyblocks.VideoSearchPlaceholder;
            _searchHeader.FilterMenu = _filterMenu;

            _filterMenu.FilterChanged += OnSearchTriggered;
            _searchHeader.Accepted += OnSearchTriggered;

            _searchManager.SearchResultsChanged += () => ChildrenChanged?.Invoke(this, EventArgs.Empty);
        }

        VideoSearchFilterMenu _filterMenu = new VideoSearchFilterMenu();
        public VideoNode(StoryblocksIntegrationConfig config)
        {
            _config = config;
            _icon = Icons.Request(IconType.Video);
            _searchManager = new VideoSearchManager(_config);
            _searchHeader = new SearchHeader(_searchManager);

            _downloadFooter = new StoryblocksFooter(_config, _searchManager);
           
            Initialize();
        }

        /// <summary>
        /// Runs as an event handler, so nothing awaits the search. An empty search text does
        /// nothing, even when only a filter changed.
        /// </summary>
        private async void OnSearchTriggered()
        {
            if (string.IsNullOrEmpty(_searchHeader.SearchText))
            {
                return;
            }

            // Up to 250 results per page are requested. SearchExtends.DownloadFormats is set so
            // that results carry their download formats.
            await _searchManager.ExecuteSearch(new VideoSearch()
            {
                Keywords = _searchHeader.SearchText,
                ResultsPerPage = 250,

                HasModelReleased = _filterMenu.Filter.ModelReleased,
                HasPropertyReleased = _filterMenu.Filter.PropertyReleased,
                IsEditorial = _filterMenu.Filter.UsageRights == Storyblocks.UsageRights.Editorial ? true 
                   : (_filterMenu.Filter.UsageRights == Storyblocks.UsageRights.Commercial ? false
                   : null),
                 
                Extended = SearchExtends.DownloadFormats,
            });
        }

        #region IExplorerItemImpl

        string IExplorerItemImpl.PathPartName => Localization.Storyblocks.VideoNodeTitle;
        string IExplorerItemImpl.DisplayName => Localization.Storyblocks.VideoNodeTitle;

        ExplorerUserControl.FileType IExplorerItemImpl.FileType => ExplorerUserControl.FileType.Folder;
        string IExplorerItemImpl.TypeName => "VideoSearch";
        bool IExplorerItemImpl.IsRenamable => false;
        bool IExplorerItemImpl.IsDeletable => false;
        bool IExplorerItemImpl.CanCreate => false;
        DateTime IExplorerItemImpl.Date => DateTime.Now;

        long IExplorerItemImpl.FileSize => -1;

        string IExplorerItemImpl.FileFormat => "";

        string IExplorerItemImpl.Location => "";

        CalsaVel.MediaSoftware.MediaInfo.MediaInfo IExplorerItemImpl.RequestMediaInfo()
        {
            return null;
        }

        IExplorerItemIcon IExplorerItemImpl.ItemIcon => _icon;
        bool IExplorerItemImpl.IsFavorite => false;
        System.Windows.Controls.ContextMenu IExplorerItemImpl.Menu => null;
        DataTemplate IExplorerItemImpl.Buttons => null;
        FrameworkElement IContentHeaderProvider.ContentHeader => _searchHeader;
        FrameworkElement IContentFooterProvider.ContentFooter => _downloadFooter;
        void IExplorerItemImpl.Rename(string value)
        {
        }

        /// <summary>
        /// Adds nothing until a search has produced results. Each result is wrapped in a
        /// StoryblocksVideoItem and a MediaNode, parented to the given explorer item.
        /// </summary>
        void IExplorerItemImpl.Populate(ExplorerItem item, Action<ExplorerItem> append)
        {
            if (SearchResults?.Results == null)
            {
                return;
            }

            foreach (var item2 in SearchResults.Results)
            {
                var svitem = new StoryblocksVideoItem(item2);
                append(new ExplorerItem(new MediaNode(svitem, _config), item));
            }
        }

        /// <summary>
        /// Results already sit in the search manager, so there is nothing to enumerate and
        /// completion is signalled at once.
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

        void IExplorerItemImpl.Upload(Action onFinished)
        {
            onFinished();
        }

        /// <summary>
        /// Any VideoNode counts as represented, not only this instance.
        /// </summary>
        bool IExplorerItemImpl.Represents(object item)
        {
            return item is VideoNode;
        }

        object IExplorerItemImpl.RawData => this;
        #endregion
    }
}
