/*
 * Manages the RDF sessions held in a shared observable collection. Creating or opening a session
 * adds a numbered RdfSessionVM to it, and closing removes it. Opening a file also records its path
 * in the saved RDF history, which then decides the suggested open folder. SetDatabase stores the
 * plugins, mapping, schema and processes manager, and SwitchTo passes them to a new Rdf page for
 * the chosen session.
 */
using RdfGUI.Viewmodels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;
using System.Linq;
using System.IO;
using SharedGUIResources.Controllers;
using SharedGUIResources.Tools;
using System.Collections.Specialized;

namespace RdfGUI.Controller {
	public class RdfProcessController : IProcessController {
		private readonly ObservableCollection<BaseProcessVM> _model;

		/// <summary>
		/// Pre-incremented on each create or open, so names start at 1; it is reset to 0 once no
		/// sessions remain.
		/// </summary>
		private int _sessionCount = 0;
		private GrouperCSharpAPI.PluginManager _plugins;
		private GrouperRdfMappings.RdfMapping _mapping;
		private Dictionary<string, GrouperSchemaReader.SpellEpisode.Schema> _schema;
		private IProcessesManager _processesManager;

		public RdfProcessController(ObservableCollection<BaseProcessVM> model) {
			_model = model;
		}

		#region Implementation of IProcessController

		/// <summary>
		/// Starts from the personal documents folder and switches to the directory of history entry
		/// 0 only when the RDF history has entries.
		/// </summary>
		public string GetSuggestedOpenFolder() {
			string folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			if (Properties.Settings.Default.RDF_History != null && Properties.Settings.Default.RDF_History.Count > 0) {
				folder = System.IO.Path.GetDirectoryName(Properties.Settings.Default.RDF_History[0]);
			}

			return folder;
		}

		public BaseProcessVM Create() {
			// Two Creates in a row give the names "<Rdf_Process_Name> 1" and "<Rdf_Process_Name>
			// 2".
			RdfSessionVM rsvm = new RdfSessionVM() { Name = string.Format("{0} {1}", Strings.Rdf_Process_Name, ++_sessionCount) };
			_model.Add(rsvm);
			return rsvm;
		}

		public string GetOpenFileTypes() {
			return Strings.MainWindow_Rdf_Filetypes;
		}

		public BaseProcessVM Open(string filePath) {
			RdfSessionVM rsvm = new RdfSessionVM() { Name = string.Format("{0} {1}", Strings.Rdf_Process_Name, ++_sessionCount), CurrentRdf = new FileVM(filePath) };
			rsvm.CurrentRdf = new FileVM(filePath);


			// The setting can be null when no history exists, so a collection is created before
			// AddOrUpdateHistory needs one.
			if(Properties.Settings.Default.RDF_History == null) {
				Properties.Settings.Default.RDF_History = new System.Collections.Specialized.StringCollection();
            }

			FileHistory.AddOrUpdateHistory(Properties.Settings.Default.RDF_History, filePath);
			// Saving keeps the updated history, which GetSuggestedOpenFolder reads later.
			Properties.Settings.Default.Save();

			_model.Add(rsvm);
			return rsvm;
		}

		public BaseProcessVM Open(Dictionary<string, string> datapack) {
			throw new NotImplementedException();
		}

		public bool Close(BaseProcessVM item) {
			_model.Remove(item);

			// Numbering restarts only after the last session closes, so open sessions never share
			// a number.
			if (_model.Count() == 0) {
				_sessionCount = 0;
			}

			return true;
		}

		public bool CloseAll() {
			_model.Clear();

			_sessionCount = 0;
			return true;
		}

		/// <summary>
		/// Only an RdfSessionVM gets a page; any other process returns null. The page receives
		/// whatever SetDatabase last stored.
		/// </summary>
		public Page SwitchTo(BaseProcessVM process, BaseSubProcessVM argument, BaseProcessVM switchingFrom) {
			if (process is RdfSessionVM) {
				return new Rdf((RdfSessionVM)process, _plugins, _mapping, _schema, _processesManager);
			}

			return null;
		}
		#endregion


		public void SetDatabase(GrouperCSharpAPI.PluginManager plugins, GrouperRdfMappings.RdfMapping mapping, Dictionary<string, GrouperSchemaReader.SpellEpisode.Schema> schema, IProcessesManager processesManager) {
			_plugins = plugins;
			_mapping = mapping;
			_schema = schema;
			_processesManager = processesManager;
		}

		public BaseSubProcessVM CreateNewSubProcess(BaseProcessVM process) {
			throw new NotImplementedException();
		}

		public bool CloseSubProcess(BaseSubProcessVM process) {
			throw new NotImplementedException();
		}
	}
}
