/*
 * Keeps a most-recent-first list: the added item moves to the front and the list is cut to the
 * given size.
 */
using System.Collections.ObjectModel;

namespace CalsaVel.Lordedor.RenderDialog {
    public static class CollectionHelper {
        public static void AddToLimitedCollection<T>(ObservableCollection<T> collection, T item, int limit) {
            int index = collection.IndexOf(item);
            if (index > 0)
                collection.Move(index, 0);
            else if (index < 0)
                collection.Insert(0, item);

            while (collection.Count > limit && collection.Count > 0)
                collection.RemoveAt(collection.Count - 1);
        }
    }
}
