/*
 * Runs paged searches against the stock media API and keeps the paging state a WPF view binds to.
 * A generic base holds the current request, page, total page count, results and a busy flag, and
 * raises PropertyChanged for each. It turns those notifications into updates for the derived flags
 * HasNextPage, HasPreviousPage and HasSearchResults. Page navigation edits the stored request and
 * reruns it; the video and audio subclasses differ only in request and response types.
 */
using System;
using CalsaVel.Lordedor.Storyblocks;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Threading;
using CalsaVel.Lordedor;
using CalsaVel.Lordedor.Storyblocks.Request;
using CalsaVel.Lordedor.LordedorUtilities;
using System.Collections.Generic;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public abstract class SearchManager<SearchRequest, SearchResponse> : ISearchManager, INotifyPropertyChanged
        where SearchRequest : BaseSearch
        where SearchResponse : BaseSearchResponse
    {
        protected StoryblocksIntegrationConfig _config;
        /// <summary>
        /// The last executed request, kept so NextPage and PreviousPage can change its Page and
        /// send it again; null until the first search.
        /// </summary>
        protected SearchRequest _currentSearch;
        /// <summary>
        /// Pages are 1-based.
        /// </summary>
        private int _currentPage = 1;
        private int _totalPages;
        private SearchResponse _searchResults;
        private bool _isSearching;

        protected abstract Task<SearchResponse> ExecuteSearchImpl(SearchRequest request);

        public SearchManager(StoryblocksIntegrationConfig config)
        {
            _config = config;

            // The manager listens to its own notifications, so each derived flag is raised
            // whenever a property it depends on changes. Changing SearchResults also fires
            // SearchResultsChanged.
            PropertyChanged += (sender, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(SearchResults):
                    {
                        NotifyPropertyChanged(nameof(HasSearchResults));
                        SearchResultsChanged?.Invoke();
                        break;
                    }
                    case nameof(CurrentPage):
                    {
                        NotifyPropertyChanged(nameof(HasNextPage));
                        NotifyPropertyChanged(nameof(HasPreviousPage));
                        break;
                    }
                    case nameof(TotalPages):
                    {
                        NotifyPropertyChanged(nameof(HasNextPage));
                        break;
                    }
                    default: break;
                }
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action SearchResultsChanged;

        private void NotifyPropertyChanged([CallerMemberName] string memberName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
        }

        /// <summary>
        /// Only a real change assigns and notifies, so setting the same value twice raises nothing.
        /// </summary>
        private void SetAndNotifyProptery<T>(ref T prop, T value, [CallerMemberName] string propertyName = "")
        {
            if (!EqualityComparer<T>.Default.Equals(prop, value))
            {
                prop = value;
                NotifyPropertyChanged(propertyName);
            }
        }

        public int CurrentPage
        {
            get { return _currentPage; }
            set { SetAndNotifyProptery(ref _currentPage, value); }
        }

        public int TotalPages
        {
            get { return _totalPages; }
            private set { SetAndNotifyProptery(ref _totalPages, value); }
        }

        public SearchResponse SearchResults
        {
            get { return _searchResults; }
            protected set { SetAndNotifyProptery(ref _searchResults, value); }
        }

        public bool IsSearching
        {
            get { return _isSearching; }
            protected set { SetAndNotifyProptery(ref _isSearching, value); }
        }

        /// <summary>
        /// Example: CurrentPage 3 with TotalPages 3 gives false; with no results TotalPages is 0,
        /// so this is false.
        /// </summary>
        public bool HasNextPage => CurrentPage < TotalPages;

        public bool HasPreviousPage => CurrentPage > 1;

        public bool HasSearchResults => SearchResults != null && SearchResults.TotalResults > 0;

        /// <summary>
        /// Order matters: results are set before CurrentPage and TotalPages, so
        /// SearchResultsChanged handlers still see the old page numbers. IsSearching brackets the
        /// whole call.
        /// </summary>
        public async Task ExecuteSearch(SearchRequest request)
        {
            IsSearching = true;
            SearchResults = await ExecuteSearchImpl(request);
            CurrentPage = request.Page.GetValueOrDefault(1);
            // Example: 45 total results at 20 per page gives ceiling(2.25) = 3 pages; a null
            // response counts as 0 results and gives 0 pages. An unset page defaults to 1 and an
            // unset page size to 20.
            TotalPages = (int)Math.Ceiling(((double)(SearchResults?.TotalResults ?? 0) / request.ResultsPerPage.GetValueOrDefault(20)));
            _currentSearch = request;
            IsSearching = false;
        }

        public async Task NextPage()
        {
            if (_currentSearch == null)
            {
                return;
            }
            if (HasNextPage)
            {
                // CurrentPage is raised first and copied into the request; ExecuteSearch then sets
                // CurrentPage from request.Page, which holds the same value.
                CurrentPage++;
                _currentSearch.Page = CurrentPage;
                await ExecuteSearch(_currentSearch);
            }
        }

        public async Task PreviousPage()
        {
            if (_currentSearch == null)
            {
                return;
            }
            if (HasPreviousPage)
            {
                CurrentPage--;
                _currentSearch.Page = CurrentPage;
                await ExecuteSearch(_currentSearch);
            }
        }
    }

    public class VideoSearchManager : SearchManager<VideoSearch, VideoSearchResponse>
    {
        public VideoSearchManager(StoryblocksIntegrationConfig config) : base(config)
        {}

        /// <summary>
        /// Subscribes to the response handler's events, then awaits Evaluate. result holds the
        /// response only if OnSuccess ran by then and stays null after an error, which the base
        /// class treats as zero results; the error's message is shown to the user.
        /// </summary>
        protected override async Task<VideoSearchResponse> ExecuteSearchImpl(VideoSearch request)
        {
            VideoSearchResponse result = null;
            var responseHandler = _config.API.ExecuteRequest<VideoSearchResponse>(request);
            responseHandler.OnSuccess += delegate(VideoSearchResponse response)
            {
                _config.Dispatcher.InvokeAsync(delegate()
                {
                    // Nothing to do here
                });
                result = response;
            };
            responseHandler.OnError += delegate(ErrorResponse response)
            {
                _config.Dispatcher.InvokeAsync(delegate()
                {
                    InformationDialog.ShowDialogOk(Localization.Storyblocks.Title, response.Message);
                });
            };
            await responseHandler.Evaluate();
            return result;
        }
    }

    public class AudioSearchManager : SearchManager<AudioSearch, AudioSearchResponse>
    {
        public AudioSearchManager(StoryblocksIntegrationConfig config) : base(config)
        {}

        /// <summary>
        /// Same flow as the video search, with audio request and response types.
        /// </summary>
        protected override async Task<AudioSearchResponse> ExecuteSearchImpl(AudioSearch request)
        {
            AudioSearchResponse result = null;
            var responseHandler = _config.API.ExecuteRequest<AudioSearchResponse>(request);
            responseHandler.OnSuccess += delegate(AudioSearchResponse response)
            {
                _config.Dispatcher.InvokeAsync(delegate()
                {
                    // Nothing to do here
                });
                result = response;
            };
            responseHandler.OnError += delegate(ErrorResponse response)
            {
                _config.Dispatcher.InvokeAsync(delegate()
                {
                    InformationDialog.ShowDialogOk(Localization.Storyblocks.Title, response.Message);
                });
            };
            await responseHandler.Evaluate();
            return result;
        }
    }
}
