/*
 * Holds the viewer's per-session state: the chosen data file and database, the RDF field mapping,
 * filters to restore, a log and whether file header values are shown. Each settable property
 * raises NotifyChanged with its own name so bindings and command checks on the page see the
 * change.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SharedGUIResources.Resources.Localisation;
using static SharedGUIResources.Tools.InputDataFileViewer;
using SharedGUIResources.Viewmodels;
using ViewerGUI.Properties;

namespace ViewerGUI.Viewmodels
{
    public class ViewerSessionVM : BaseProcessVM
    {
        private FileVM _currentRdf;
        private FileVM _inputDataFilePath;
        private List<ColumnFilter> _filter;
        private DatabaseVM _database;
        /// <summary>
        /// Starts empty rather than null, so RegenerateRdfTable can loop over it before any mapping
        /// is loaded.
        /// </summary>
        private TrulyObservableCollection<RdfFieldDefinition> _rdfFieldMapping = new TrulyObservableCollection<RdfFieldDefinition>();
        /// <summary>
        /// Starts from the saved choice (true unless changed), so file header values are shown
        /// under column names.
        /// </summary>
        private bool _useFileHeader = Settings.Default.UseHeader;

        public ViewerSessionVM()
        {
            // Created here so the log can be bound and appended to from the start.
            Log = new ObservableCollection<string>();
        }

        public bool UseFileHeader
        {
            get { return _useFileHeader; }
            set
            {
                // Only notifies; the page reads this value when it next rebuilds its column
                // headers.
                _useFileHeader = value;
                NotifyChanged("UseFileHeader");
            }
        }

        public override string ProcessMode
        {
            get { return Strings.Viewer_Process_Name; }
        }

        public FileVM CurrentDataFile
        {
            get { return _inputDataFilePath; }
            set
            {
                _inputDataFilePath = value;
                NotifyChanged("CurrentDataFile");
            }
        }

        public DatabaseVM CurrentDatabase
        {
            get { return _database; }
            set
            {
                _database = value;
                NotifyChanged("CurrentDatabase");
            }
        }

        public ObservableCollection<string> Log { get; set; }

        public TrulyObservableCollection<RdfFieldDefinition> RdfFieldMapping
        {
            get { return _rdfFieldMapping; }
            set
            {
                _rdfFieldMapping = value;
                NotifyChanged("RdfFieldMapping");
            }
        }

        /// <summary>
        /// The page treats null and an empty list alike as having no filters to clear.
        /// </summary>
        public List<ColumnFilter> RestoreFilters
        {
            get { return _filter; }
            set
            {
                _filter = value;
                NotifyChanged("RestoreFilters");
            }
        }
    }
}
