/*
 * Keeps each piece of interface text as a read-only static property, grouped by a screen or topic
 * prefix, so pages take their labels, status lines and log entries from one place.
 */
namespace SharedGUIResources.Resources.Localisation
{
    /// <summary>
    /// The GUI's text, in English. Filetypes and Filter names are file dialog filters.
    /// </summary>
    public static class Strings
    {
        public static string About_About => "About screen";
        public static string About_BatchGUI => "Batch screen";
        public static string About_Database => "Database";
        public static string About_GUIShell => "Main window";
        public static string About_HomeGUI => "Home screen";
        public static string About_Json => "Json.NET";
        public static string About_PackageVersion => "Package version";
        public static string About_Plugin => "Logic module";
        public static string About_Pricing => "Pricing";
        public static string About_RdfGUI => "Record definition screen";
        public static string About_SharedGUIResources => "Shared GUI resources";
        public static string About_SingleGUI => "Single spell screen";
        public static string About_ViewerGUI => "Viewer screen";

        public static string Batch_Rdf_MissingFields => "The record definition lacks fields that every database needs. Open it in the record definition screen?";
        /// <summary>
        /// A filter string alternates description and pattern, separated by '|', so this one offers
        /// two choices: CSV files, then all files.
        /// </summary>
        public static string Filter_CsvAll => "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
        public static string Filter_Html => "HTML files (*.html)|*.html|All files (*.*)|*.*";

        public static string Log_ChangedDatabase => "Changed database";
        public static string Log_ChangedDatafile => "Changed data file";
        public static string Log_ChangedRdf => "Changed record definition";
        /// <summary>
        /// The record definition page shows this text, then ': ' and the file path, when a file's
        /// fields cannot be read.
        /// </summary>
        public static string Log_FailedLoadRdf => "Failed to load record definition";

        public static string MainWindow_About => "About";
        public static string MainWindow_New => "New";
        public static string MainWindow_Open => "Open";
        /// <summary>
        /// Within one pattern, ';' joins extensions, so the first choice matches both .rdf and .csv
        /// files; the record definition page's save dialog uses this filter.
        /// </summary>
        public static string MainWindow_Rdf_Filetypes => "Record definition files (*.rdf;*.csv)|*.rdf;*.csv|All files (*.*)|*.*";
        public static string MainWindow_Viewer_Filetypes => "Data files (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*";

        /// <summary>
        /// ShowValidity puts ': ' and a comma-separated list of the missing field names after this
        /// text; Rdf_ValidForDatabase is shown instead when the fields pass.
        /// </summary>
        public static string Rdf_MissingRequiredFields => "Missing required fields";
        /// <summary>
        /// RdfSessionVM gives this as its ProcessMode, and IProcessesManager.CreateNewProcess names
        /// a process by these *_Process_Name texts, so changing the text changes that name.
        /// </summary>
        public static string Rdf_Process_Name => "Record definition";
        public static string Rdf_ValidForDatabase => "Valid for the selected database";

        public static string Single_DefaultRdf_FriendlyName => "Default (database fields)";
        public static string Single_Episode => "Episode";
        public static string Single_EpisodeOutputField => "Episode output";
        public static string Single_Log_AddEpisode => "Added episode";
        public static string Single_Log_DeleteEpisode => "Deleted episode";
        public static string Single_Log_Export => "Exported";
        public static string Single_Log_Export_Error => "Export failed";
        public static string Single_Log_Grouped => "Grouped";
        public static string Single_Process_Name => "Single spell";

        public static string Viewer_OpenFile_Title => "Open input data file";
        public static string Viewer_Process => "Viewer";
        public static string Viewer_Process_Name => "Input file viewer";
    }
}
