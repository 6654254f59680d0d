/*
 * Holds what the single spell page binds to: the session it shows plus the database and RDF pick
 * lists. Only Databases raises PropertyChanged when it is replaced. Session is set without notice,
 * and RdfFileHistory can only change in place.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using SharedGUIResources.Viewmodels;

namespace SingleSpellGUI.Viewmodels
{
    /// <summary>
    /// DataContext of the single spell page: the session it shows and the page's pick lists.
    /// </summary>
    public class SingleSpellVM : INotifyPropertyChanged
    {
        private ObservableCollection<DatabaseVM> _databases = new ObservableCollection<DatabaseVM>();

        public SingleSpellSessionVM Session { get; set; }

        public ObservableCollection<FileVM> RdfFileHistory { get; } = new ObservableCollection<FileVM>();

        public ObservableCollection<DatabaseVM> Databases
        {
            get { return _databases; }
            set
            {
                _databases = value;
                // The event is raised only when a handler is attached. The name passed must match
                // the property for bindings to refresh.
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Databases"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
