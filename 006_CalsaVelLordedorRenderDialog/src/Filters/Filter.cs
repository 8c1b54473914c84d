/*
 * Wraps a predicate with an on/off switch: while off, every item passes; while on, the predicate
 * decides. Turning the switch raises PropertyChanged for IsActive and then FilterChanged, so
 * listeners can rebuild filtered views.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalsaVel.Lordedor.RenderDialog.Filters
{
    public class Filter<C> : IFilter<C>, INotifyPropertyChanged
    {
        private Func<C, bool> _filter;
        private bool _isActive;

        public Filter(Func<C, bool> filter)
        {
            _filter = filter;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action FilterChanged;

        private void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            set
            {
                // Setting the same value again raises nothing, so repeated toggles to the current
                // state cause no re-filtering.
                if (_isActive != value)
                {
                    _isActive = value;
                    NotifyPropertyChanged();
                    FilterChanged?.Invoke();
                }
            }
        }

        public bool Evaluate(C c)
        {
            // The predicate is never called while inactive.
            return !IsActive || _filter.Invoke(c);
        }
    }
}
