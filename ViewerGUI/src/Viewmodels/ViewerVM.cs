/*
 * Serves as the viewer page's DataContext, holding what the page shows besides the session: input
 * file history, the database list, the current page of sample lines, paging state, a loading flag
 * and the filter being edited. Setters raise PropertyChanged with an explicit name, except
 * InputFileDisplay and Session. IsLogOpen keeps its value in the user setting rather than a field.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Runtime.CompilerServices;
using SharedGUIResources.Viewmodels;

namespace ViewerGUI.Viewmodels
{
    public class ViewerVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Raises no change notification; the page assigns it once in its constructor.
        /// </summary>
        public ViewerSessionVM Session { get; set; }

        private ObservableCollection<FileVM> _inputFileHistory;
        private ObservableCollection<DatabaseVM> _database;
        private ObservableCollection<InputFileLineVM> _sampleLines;
        private Pagination _pagination = new Pagination();
        private bool _isLoading;
        private string _filterInput;
        private int _filterColumn;

        public ViewerVM()
        {
            // Collections start empty so bindings see no null before the controller fills them.
            _inputFileHistory = new ObservableCollection<FileVM>();
            _sampleLines = new ObservableCollection<InputFileLineVM>();
            _database = new ObservableCollection<DatabaseVM>();
        }

        public ObservableCollection<FileVM> InputFileHistory
        {
            get { return _inputFileHistory; }
            set
            {
                _inputFileHistory = value;
                NotifyChanged("InputFileHistory");
            }
        }

        public ObservableCollection<DatabaseVM> Databases
        {
            get { return _database; }
            set
            {
                _database = value;
                NotifyChanged("Databases");
            }
        }

        public ObservableCollection<InputFileLineVM> SampleLines
        {
            get { return _sampleLines; }
            set
            {
                _sampleLines = value;
                NotifyChanged("SampleLines");
            }
        }

        public Pagination Pagination
        {
            get { return _pagination; }
            set { _pagination = value; NotifyChanged("Pagination"); }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                _isLoading = value;
                NotifyChanged("IsLoading");
            }
        }

        public bool IsLogOpen
        {
            // No backing field: the value lives in the user-scoped Log_IsOpen setting, whose
            // default is False.
            get { return Properties.Settings.Default.Log_IsOpen; }
            set
            {
                Properties.Settings.Default.Log_IsOpen = value;
                NotifyChanged("IsLogOpen");
            }
        }

        /// <summary>
        /// The page sets this to null to remove a column's filter before EndEditFilter runs.
        /// </summary>
        public string FilterInput
        {
            get { return _filterInput; }
            set
            {
                _filterInput = value;
                NotifyChanged("FilterInput");
            }
        }

        public int FilterColumn
        {
            get { return _filterColumn; }
            set
            {
                _filterColumn = value;
                NotifyChanged("FilterColumn");
            }
        }

        /// <summary>
        /// Setting this raises no PropertyChanged, so bindings do not see a replaced table.
        /// </summary>
        public DataTable InputFileDisplay { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyChanged([CallerMemberName] string propertyName = "")
        {
            // Callers pass names explicitly; CallerMemberName fills the name only when none is
            // given.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
