/*
 * Shows a searchable audio folder in the explorer whose children are the results of the last
 * catalogue search. Both the search header and the filter menu start a search. The search manager
 * holds the results and raises an event that this node passes on as ChildrenChanged, after which
 * Populate wraps each result in a media node. The header and the footer are built on the same
 * search manager, so all three share one search state. Most explorer operations do nothing for
 * this virtual folder and only report completion.
 */
using CalsaVel.MediaSoftware.FileExplorer;
using CalsaVel.Lordedor.FileSystem;
using CalsaVel.Lordedor.Storyblocks.Request;
using CalsaVel.Lordedor.Storyblocks.Request.Licensing;
using CalsaVel.Lordedor.LordedorControls;
using CalsaVel.Lordedor.LordedorUtilities;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class AudioNode : IExplorerItemImpl,
        IContentHeaderProvider,
        IContentFooterProvider,
        INotifyChildrenChanged
    {
        #region Properties

        private StoryblocksIntegrationConfig _config;
        private AudioSearchManager _searchManager;
        private CalsaVel.Lordedor.Storyblocks.Request.AudioSearchResponse SearchResults => _searchManager.SearchResults;
        public event EventHandler ChildrenChanged;

        private Icon _icon;
        private SearchHeader _searchHeader;
        private StoryblocksFooter _downloadFooter;

        #endregion

        public AudioNode(StoryblocksIntegrationConfig config)
        {
            _config = config;
            _icon = Icons.Request(IconType.Audio);
            _searchManager = new AudioSearchManager(_config);
            _searchHeader = new SearchHeader(_searchManager);
            _downloadFooter = new StoryblocksFooter(_config, _searchManager);
            // Initialize wires events on the header and the manager, so it runs after both exist;
            // _filterMenu is already set because field initializers run before the constructor
            // body.
            Initialize();
        }

        private void Initialize()
        {
            _searchHeader.SearchPlaceholder = Localization.Storyblocks.AudioSearchPlaceholder;
            _searchHeader.FilterMenu = _filterMenu;
            _filterMenu.FilterChanged += OnSearchTriggered;
            _searchHeader.Accepted += OnSearchTriggered;
            // Turns every change of the stored results into ChildrenChanged with this node as
            // sender, which marks Populate's output as out of date.
            _searchManager.SearchResultsChanged += () => ChildrenChanged?.Invoke(this, EventArgs.Empty);
        }

        private AudioSearchFilterMenu _filterMenu = new AudioSearchFilterMenu();

        /// <summary>
        /// Runs both when a search box entry is accepted and when a filter changes; because it is
        /// async void, whoever raised the event does not wait for the search to finish.
        /// </summary>
        private async void OnSearchTriggered()
        {
            // A filter change while the search box is empty does nothing, because a search needs
            // keywords.
            if (string.IsNullOrEmpty(_searchHeader.SearchText))
            {
                return;
            }

            // Requests up to 250 results, maps the chosen media type filter to the service's
            // content-type name, and asks for download formats to be included with each result.
            await _searchManager.ExecuteSearch(new AudioSearch()
            {
                Keywords = _searchHeader.SearchText,
                ResultsPerPage = 250,
                ContentType = AudioSearch.GetContentTypeNameFor(_filterMenu.Filter.MediaType),
                Extended = SearchExtends.DownloadFormats
            });
        }

        #region IExplorerItemImpl

        string IExplorerItemImpl.PathPartName => Localization.Storyblocks.AudioNodeTitle;
        string IExplorerItemImpl.DisplayName => Localization.Storyblocks.AudioNodeTitle;
        ExplorerUserControl.FileType IExplorerItemImpl.FileType => ExplorerUserControl.FileType.Folder;
        string IExplorerItemImpl.TypeName => "AudioSearch";
        bool IExplorerItemImpl.IsRenamable => false;
        bool IExplorerItemImpl.IsDeletable => false;
        bool IExplorerItemImpl.CanCreate => false;

        /// <summary>
        /// Returns the current time on every read, because the folder has no stored timestamp.
        /// </summary>
        DateTime IExplorerItemImpl.Date => DateTime.Now;
        long IExplorerItemImpl.FileSize => -1;
        string IExplorerItemImpl.FileFormat => "";
        string IExplorerItemImpl.Location => "";
        CalsaVel.MediaSoftware.MediaInfo.MediaInfo IExplorerItemImpl.RequestMediaInfo() => null;
        IExplorerItemIcon IExplorerItemImpl.ItemIcon => _icon;
        bool IExplorerItemImpl.IsFavorite => false;
        ContextMenu IExplorerItemImpl.Menu => null;
        DataTemplate IExplorerItemImpl.Buttons => null;
        FrameworkElement IContentHeaderProvider.ContentHeader => _searchHeader;
        FrameworkElement IContentFooterProvider.ContentFooter => _downloadFooter;

        void IExplorerItemImpl.Rename(string value)
        {
        }

        void IExplorerItemImpl.Populate(ExplorerItem item, Action<ExplorerItem> append)
        {
            // Before the first search, or when a response has no result list, the folder shows no
            // children.
            if (SearchResults?.Results == null)
            {
                return;
            }

            // Each result becomes a StoryblocksAudioItem wrapped in a MediaNode that shares the
            // config, and is appended under the given parent item.
            foreach (var audioItem in SearchResults.Results)
            {
                var storyblocksItem = new StoryblocksAudioItem(audioItem);
                var lordedorItem = new MediaNode(storyblocksItem, _config);
                append(new ExplorerItem(lordedorItem, item));
            }
        }

        /// <summary>
        /// Completes at once, because the children come from results the search manager already
        /// holds and there is nothing to load.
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
        /// Returns true for any AudioNode, not only for this instance.
        /// </summary>
        bool IExplorerItemImpl.Represents(object item)
        {
            return item is AudioNode;
        }

        object IExplorerItemImpl.RawData => this;
        #endregion IExplorerItemImpl
    }
}
