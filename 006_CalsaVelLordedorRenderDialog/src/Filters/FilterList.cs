/*
 * Combines several filters with AND and adds its own on/off switch through an inner Filter.
 * Sub-filter changes flow through SubFilterChanged. This raises FilterChanged only when the list
 * itself is active and always refreshes AreSubFiltersActive. A master switch toggle raises
 * FilterChanged and PropertyChanged for IsActive whatever the sub-filter states.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CalsaVel.Lordedor.RenderDialog.Filters
{
    public class FilterList<C> : IFilter<C>, INotifyPropertyChanged
    {
        private Filter<C> _filter;
        private IEnumerable<IFilter<C>> _filterList;

        public FilterList(IEnumerable<IFilter<C>> filterList)
        {
            _filterList = filterList;
            _filter = new Filter<C>(EvaluateList);
            // Handler order matters: the FilterChanged check runs before the AreSubFiltersActive
            // notification for each sub-filter change.
            SubFilterChanged += OnSubFilterChanged;
            SubFilterChanged += NotifyAreSubFiltersActiveChanged;

            foreach (var filter in _filterList)
            {
                filter.FilterChanged += () => SubFilterChanged?.Invoke();
            }

            _filter.FilterChanged += NotifyFilterChanged;
            _filter.PropertyChanged += (sender, args) => NotifyPropertyChanged(args.PropertyName);
        }

        /// <summary>
        /// Stops at the first sub-filter that rejects the item. Inactive sub-filters pass, so an
        /// empty list or an all-inactive list accepts everything.
        /// </summary>
        private bool EvaluateList(C c)
        {
            foreach (var filter in _filterList)
            {
                if (!filter.Evaluate(c))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Three-state summary of the sub-filters. An empty list gives false, mixed states give
        /// null, and otherwise the value is their shared state. For example, true, false, true
        /// gives null.
        /// </summary>
        public bool? AreSubFiltersActive
        {
            get
            {
                if (_filterList.Count() == 0)
                {
                    return false;
                }

                var firstStatus = _filterList.First().IsActive;

                foreach (var filter in _filterList)
                {
                    if (filter.IsActive != firstStatus)
                    {
                        return null;
                    }
                }

                return firstStatus;
            }
            set
            {
                // Comparing nullable values treats null as equal to null, so setting null while
                // states are already mixed does nothing.
                var currentValue = AreSubFiltersActive;
                if (currentValue != value)
                {
                    // The per-sub-filter notifier is detached during the bulk change, so
                    // AreSubFiltersActive is announced once instead of once per sub-filter.
                    // OnSubFilterChanged stays attached, so FilterChanged can still fire for each
                    // sub-filter that changes.
                    SubFilterChanged -= NotifyAreSubFiltersActiveChanged;
                    foreach (var filter in _filterList)
                    {
                        // Null is applied as true, so a mixed state becomes all active.
                        filter.IsActive = value ?? true;
                    }
                    SubFilterChanged += NotifyAreSubFiltersActiveChanged;

                    NotifyPropertyChanged();
                }
            }
        }

        private void NotifyAreSubFiltersActiveChanged()
        {
            NotifyPropertyChanged(nameof(AreSubFiltersActive));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event Action SubFilterChanged;
        public event Action FilterChanged;

        public bool IsActive
        {
            get
            {
                return _filter.IsActive;
            }
            set
            {
                _filter.IsActive = value;
            }
        }

        public bool Evaluate(C c)
        {
            return _filter.Evaluate(c);
        }

        private void OnSubFilterChanged()
        {
            if (IsActive)
            {
                NotifyFilterChanged();
            }
        }

        private void NotifyFilterChanged()
        {
            FilterChanged?.Invoke();
        }
    }
}
