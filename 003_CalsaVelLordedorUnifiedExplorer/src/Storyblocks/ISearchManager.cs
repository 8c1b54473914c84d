/*
 * Exposes paged search state to a UI, with property-change notifications, a results-changed event
 * and async page navigation.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks;

public interface ISearchManager : INotifyPropertyChanged
{
    event Action SearchResultsChanged;
    bool HasSearchResults { get; }

    /// <summary>
    /// Settable, unlike TotalPages, so callers can jump straight to a page.
    /// </summary>
    int CurrentPage { get; set; }
    int TotalPages { get; }
    bool IsSearching { get; }

    Task NextPage();
    bool HasNextPage { get; }

    Task PreviousPage();
    bool HasPreviousPage { get; }
}
