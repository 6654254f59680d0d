/*
 * Turns item property changes into collection changes. Every insertion, replacement, removal and
 * clear moves the ItemPropertyChanged subscription along with the item. Each item change is then
 * reported as a Replace of the item by itself at its current index.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace SharedGUIResources.Viewmodels
{
    /// <summary>
    /// An ObservableCollection that also raises CollectionChanged (Replace, the item for itself)
    /// when a property of one of its items changes.
    /// </summary>
    public class TrulyObservableCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            if (item != null) item.PropertyChanged += ItemPropertyChanged;
        }

        protected override void SetItem(int index, T item)
        {
            // The outgoing item is unsubscribed before it is overwritten; otherwise its later
            // changes would still be reported, with index -1 because IndexOf no longer finds it.
            if (this[index] != null) this[index].PropertyChanged -= ItemPropertyChanged;
            base.SetItem(index, item);
            if (item != null) item.PropertyChanged += ItemPropertyChanged;
        }

        protected override void RemoveItem(int index)
        {
            if (this[index] != null) this[index].PropertyChanged -= ItemPropertyChanged;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            // The base ClearItems raises one Reset without removing items one by one, so the
            // handlers are detached here first.
            foreach (var item in this)
            {
                if (item != null) item.PropertyChanged -= ItemPropertyChanged;
            }
            base.ClearItems();
        }

        private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // IndexOf returns the first equal item, so an item held twice is reported at its first
            // position.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, sender, sender, IndexOf((T) sender)));
        }
    }
}
