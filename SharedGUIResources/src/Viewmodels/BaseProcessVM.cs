using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SharedGUIResources.Viewmodels
{
    /// <summary>
    /// One open session of a screen, as listed by the shell; SubProcesses are its parts (the
    /// episodes of a single spell session).
    /// </summary>
    public abstract class BaseProcessVM : INotifyPropertyChanged
    {
        private string _name;
        private bool _isExpanded;
        private bool _unsavedChanges;

        public string Name
        {
            get { return _name; }
            set { _name = value; NotifyChanged("Name"); }
        }

        /// <summary>The kind of session, shown beside its name.</summary>
        public abstract string ProcessMode { get; }

        public TrulyObservableCollection<BaseSubProcessVM> SubProcesses { get; } = new TrulyObservableCollection<BaseSubProcessVM>();

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { _isExpanded = value; NotifyChanged("IsExpanded"); }
        }

        public bool UnsavedChanges
        {
            get { return _unsavedChanges; }
            set { _unsavedChanges = value; NotifyChanged("UnsavedChanges"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
