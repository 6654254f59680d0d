/*
 * Holds a name and a selection flag for one part of a session and raises PropertyChanged whenever
 * either is set, so bound views and the TrulyObservableCollection that BaseProcessVM keeps its
 * parts in both see the change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SharedGUIResources.Viewmodels
{
    /// <summary>
    /// One part of a session (an episode of a single spell session).
    /// </summary>
    public abstract class BaseSubProcessVM : INotifyPropertyChanged
    {
        private string _name;
        private bool _isSelected;

        public string Name
        {
            get { return _name; }
            set { _name = value; NotifyChanged("Name"); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            // The event is raised on every set, even when the value has not changed.
            set { _isSelected = value; NotifyChanged("IsSelected"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Subclasses such as SingleEpisodeVM pass the name explicitly; CallerMemberName fills it
        /// only when the argument is left out.
        /// </summary>
        protected void NotifyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
