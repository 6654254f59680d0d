using System.Collections.Generic;
using System.Linq;

namespace SharedGUIResources.Tools
{
    public static class ReplaceInList
    {
        /// <summary>
        /// Returns the list's item equal to item, or adds item at the end and returns it, so
        /// callers always hold the instance that is in the list.
        /// </summary>
        public static T AddOrRetrieve<T>(this IList<T> list, IEqualityComparer<T> comparer, T item)
        {
            var existing = list.FirstOrDefault(t => comparer.Equals(t, item));
            if (existing != null) return existing;
            list.Add(item);
            return item;
        }
    }
}
