using System.Collections.ObjectModel;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;

namespace RdfGUI.Viewmodels {
	/// <summary>
	/// An RDF session: the file it was opened from or saved to (null for a new one), the database
	/// it is checked against and its fields, kept here so they outlive the page.
	/// </summary>
	public class RdfSessionVM : BaseProcessVM {
		private FileVM _currentRdf;

		public override string ProcessMode {
			get { return Strings.Rdf_Process_Name; }
		}

		public FileVM CurrentRdf {
			get { return _currentRdf; }
			set {
				_currentRdf = value;
				NotifyChanged("CurrentRdf");
			}
		}

		public DatabaseVM CurrentDatabase { get; set; }

		/// <summary>
		/// Empty until the page fills it from the file or the picked database.
		/// </summary>
		public ObservableCollection<RdfFieldDefinition> Fields { get; } = new ObservableCollection<RdfFieldDefinition>();
	}
}
