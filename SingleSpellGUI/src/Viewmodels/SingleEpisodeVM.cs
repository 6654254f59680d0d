using System.Collections.ObjectModel;
using SharedGUIResources.Viewmodels;

namespace SingleSpellGUI.Viewmodels
{
    /// <summary>
    /// One episode of a single spell session: its inputs (the spell Id among them) and outputs.
    /// </summary>
    public class SingleEpisodeVM : BaseSubProcessVM
    {
        private int _episodeOrder;

        public SingleEpisodeVM(SingleSpellSessionVM session)
        {
            Session = session;
        }

        public SingleSpellSessionVM Session { get; private set; }

        /// <summary>The 1-based position among the session's episodes.</summary>
        public int EpisodeOrder
        {
            get { return _episodeOrder; }
            set { _episodeOrder = value; NotifyChanged("EpisodeOrder"); }
        }

        public ObservableCollection<SingleSpellFieldVM> InputFields { get; } = new ObservableCollection<SingleSpellFieldVM>();
        public ObservableCollection<SingleSpellFieldVM> OutputEpisodeFields { get; } = new ObservableCollection<SingleSpellFieldVM>();

        public void Select()
        {
            IsSelected = true;
        }
    }
}
