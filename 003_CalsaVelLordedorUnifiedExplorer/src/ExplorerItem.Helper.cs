/*
 * Loading progress states for an item, and an event for changed children.
 */
using System;

namespace CalsaVel.Lordedor.UnifiedExplorer
{
    internal enum LoadingState
    {
        None,
        Loading,
        Ready
    }

    internal interface INotifyChildrenChanged
    {
        event EventHandler ChildrenChanged;
    }
}
