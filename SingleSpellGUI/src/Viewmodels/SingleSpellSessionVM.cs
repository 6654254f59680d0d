using System.Collections.Generic;
using System.Collections.ObjectModel;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;

namespace SingleSpellGUI.Viewmodels
{
    /// <summary>
    /// One single spell session: its database and RDF, its episodes (SubProcesses, in
    /// EpisodeOrder), the spell's inputs and the outputs. Outlives the page that shows it.
    /// </summary>
    public class SingleSpellSessionVM : BaseProcessVM
    {
        private SingleEpisodeVM _currentEpisode;
        private int _currentEpisodeIndex;
        private FileVM _currentRdf;
        private DatabaseVM _currentDatabase;
        private bool _showSpell;
        private bool _showTariff;
        private string _episodeOutputFieldTitle;

        public override string ProcessMode
        {
            get { return Strings.Single_Process_Name; }
        }

        public SingleEpisodeVM CurrentEpisode
        {
            get { return _currentEpisode; }
            set { _currentEpisode = value; NotifyChanged("CurrentEpisode"); }
        }

        /// <summary>The 1-based EpisodeOrder of the episode to show.</summary>
        public int CurrentEpisodeIndex
        {
            get { return _currentEpisodeIndex; }
            set { _currentEpisodeIndex = value; NotifyChanged("CurrentEpisodeIndex"); }
        }

        public FileVM CurrentRdf
        {
            get { return _currentRdf; }
            set { _currentRdf = value; NotifyChanged("CurrentRdf"); }
        }

        public DatabaseVM CurrentDatabase
        {
            get { return _currentDatabase; }
            set { _currentDatabase = value; NotifyChanged("CurrentDatabase"); }
        }

        /// <summary>The fields of the loaded RDF, empty for the default entry.</summary>
        public List<RdfFieldDefinition> CurrentRdfFields { get; set; } = new List<RdfFieldDefinition>();

        public ObservableCollection<string> Log { get; } = new ObservableCollection<string>();
        public ObservableCollection<SingleSpellFieldVM> InputSpellFields { get; } = new ObservableCollection<SingleSpellFieldVM>();
        public ObservableCollection<SingleSpellFieldVM> OutputSpellFields { get; } = new ObservableCollection<SingleSpellFieldVM>();
        public ObservableCollection<SingleSpellFieldVM> OutputPaymentFields { get; } = new ObservableCollection<SingleSpellFieldVM>();
        public ObservableCollection<RdfFieldCount> RdfFieldCounts { get; } = new ObservableCollection<RdfFieldCount>();

        public int MaxEpisodes { get; set; }
        /// <summary>Episodes added since the database was chosen; gives new episodes their Id.</summary>
        public int TotalEpisodes { get; set; }
        /// <summary>Selecting an episode by index then neither selects nor expands it.</summary>
        public bool SupressEpisodeEvent { get; set; }

        public bool ShowSpell
        {
            get { return _showSpell; }
            set { _showSpell = value; NotifyChanged("ShowSpell"); }
        }

        public bool ShowTariff
        {
            get { return _showTariff; }
            set { _showTariff = value; NotifyChanged("ShowTariff"); }
        }

        public string EpisodeOutputFieldTitle
        {
            get { return _episodeOutputFieldTitle; }
            set { _episodeOutputFieldTitle = value; NotifyChanged("EpisodeOutputFieldTitle"); }
        }

        /// <summary>
        /// A row sent from the viewer ("Rdf": the algorithm, "Fields" and "Values": comma-joined,
        /// each value quoted), pasted when the page loads.
        /// </summary>
        public Dictionary<string, string> Datapack { get; set; }
    }
}
