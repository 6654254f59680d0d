using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GrouperCSharpAPI;
using GrouperRdfMappings;
using GrouperSchemaReader.SpellEpisode;
using Microsoft.Win32;
using RdfGUI.Properties;
using RdfGUI.Viewmodels;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;

namespace RdfGUI {
	/// <summary>
	/// Shows a session's record definition, says whether it is valid for the picked database and
	/// which required fields it lacks, lets each field's column be changed and saves the file.
	/// </summary>
	public partial class Rdf : Page {
		private readonly RdfSessionVM _session;
		private readonly RdfMapping _mapping;
		private readonly IProcessesManager _processesManager;

		public RdfSessionVM Session { get { return _session; } }
		public ObservableCollection<DatabaseVM> Databases { get; }

		/// <summary>
		/// An opened file's fields are read once, when the session has none yet; the session's
		/// database is matched by plugin and algorithm among the freshly listed ones.
		/// </summary>
		public Rdf(RdfSessionVM session, PluginManager plugins, RdfMapping mapping, Dictionary<string, Schema> schema, IProcessesManager processesManager) {
			_session = session;
			_mapping = mapping;
			_processesManager = processesManager;
			Databases = PluginManagerToDatabaseVMConverter.Convert(plugins, schema);

			if (_session.CurrentRdf != null && !_session.Fields.Any()) {
				List<RdfFieldDefinition> definition;
				if (RdfReader.LoadRDFDefinition(_session.CurrentRdf.FilePath, out definition)) {
					definition.ForEach(_session.Fields.Add);
				} else {
					MessageBox.Show(string.Format("{0}: {1}", Strings.Log_FailedLoadRdf, _session.CurrentRdf.FilePath), "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
				}
			}

			if (_session.CurrentDatabase != null) {
				_session.CurrentDatabase = Databases.FirstOrDefault(t => t.Plugin == _session.CurrentDatabase.Plugin && t.Algorithm == _session.CurrentDatabase.Algorithm);
			}

			InitializeComponent();
			DataContext = this;
			DatabaseBox.SelectedItem = _session.CurrentDatabase;
			ShowValidity();
		}

		/// <summary>
		/// A session with no file takes the picked database's fields, numbered from 1 in mapping
		/// order as the viewer numbers them: rdfIgnore fields are left out and an array field gives
		/// defaultSize fields named through its format. An opened file gets each required field it
		/// lacks appended, with a blank column (-1) for the user to give.
		/// </summary>
		private void Database_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			var database = DatabaseBox.SelectedItem as DatabaseVM;
			if (database == _session.CurrentDatabase) return;
			_session.CurrentDatabase = database;

			if (_session.CurrentRdf == null) {
				_session.Fields.Clear();
				var i = 0;
				foreach (var f in _mapping.GetFields(database.Plugin, database.Algorithm)) {
					if (f == null || f.rdfIgnore) continue;
					if (f.array != null) {
						for (var j = 0; j < f.array.defaultSize; j++) {
							_session.Fields.Add(new RdfFieldDefinition { FieldName = string.Format(f.format, f.name, j + 1), FieldNumber = ++i });
						}
					} else {
						_session.Fields.Add(new RdfFieldDefinition { FieldName = f.name, FieldNumber = ++i });
					}
				}
			} else if (database != null) {
				foreach (var name in MissingRequiredFields(database).ToList()) {
					_session.Fields.Add(new RdfFieldDefinition { FieldName = name, FieldNumber = -1 });
				}
			}

			ShowValidity();
		}

		/// <summary>
		/// A required field counts as present as RdfMapping.IsRdfValidForAlgorithm counts it: by its
		/// name, or for an array field by its "_01" name.
		/// </summary>
		private IEnumerable<string> MissingRequiredFields(DatabaseVM database) {
			var names = _session.Fields.Select(t => t.FieldName).ToList();
			return _mapping.GetRequiredFields(database.Plugin, database.Algorithm).Where(t => !t.rdfIgnore)
				.Select(t => t.array == null ? t.name : t.name + "_01").Where(t => !names.Contains(t));
		}

		private void ShowValidity() {
			var database = _session.CurrentDatabase;
			if (database == null) {
				Status.Text = string.Empty;
				return;
			}

			Status.Text = _mapping.IsRdfValidForAlgorithm(_session.Fields.Select(t => t.FieldName).ToList(), database.Plugin, database.Algorithm)
				? Strings.Rdf_ValidForDatabase
				: string.Format("{0}: {1}", Strings.Rdf_MissingRequiredFields, string.Join(", ", MissingRequiredFields(database)));
		}

		/// <summary>
		/// Writes the layout RecordDefinition.LoadFromFile reads, one "name,description,column" line
		/// a field (a blank column for -1). A field read from the session's file keeps that line's
		/// description, picture and extract; a new field's description is its name.
		/// </summary>
		private void Save_Click(object sender, RoutedEventArgs e) {
			var dialog = new SaveFileDialog { Filter = Strings.MainWindow_Rdf_Filetypes, FileName = _session.CurrentRdf?.FilePath };
			if (dialog.ShowDialog() != true) return;

			var kept = new Dictionary<string, string[]>();
			if (_session.CurrentRdf != null && File.Exists(_session.CurrentRdf.FilePath)) {
				foreach (var parts in File.ReadAllLines(_session.CurrentRdf.FilePath).Select(t => t.Split(',')).Where(t => t.Length > 2)) {
					kept[parts[0]] = parts;
				}
			}

			var lines = new List<string> { "COMMA DELIMITED" };
			foreach (var field in _session.Fields) {
				string[] parts;
				if (!kept.TryGetValue(field.FieldName, out parts)) parts = new[] { field.FieldName, field.FieldName, "" };
				parts[2] = field.FieldNumber == -1 ? "" : field.FieldNumber.ToString();
				lines.Add(string.Join(",", parts));
			}
			File.WriteAllLines(dialog.FileName, lines);

			_session.CurrentRdf = new FileVM(dialog.FileName);
			if (Settings.Default.RDF_History == null) {
				Settings.Default.RDF_History = new StringCollection();
			}
			FileHistory.AddOrUpdateHistory(Settings.Default.RDF_History, dialog.FileName);
			Settings.Default.Save();
		}

		private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			_processesManager.CloseForProcess(_session);
		}
	}
}
