/*
 * Page code-behind for one single spell session. The constructor only stores the shared services.
 * Page_Loaded builds a controller from them, restores the session and applies any row sent from
 * the viewer. The button, selection and command handlers forward to that controller. Page_Unloaded
 * disposes the controller and drops it, and the field last typed into is remembered so that a
 * double-clicked suggestion can fill it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GrouperAutocomplete;
using GrouperCSharpAPI;
using GrouperCSharpAPI.DataFileReader;
using GrouperDescriptions;
using GrouperRdfMappings;
using GrouperSchemaReader.SpellEpisode;
using Microsoft.Win32;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SingleSpellGUI.Controllers;
using SingleSpellGUI.Properties;
using SingleSpellGUI.Viewmodels;

namespace SingleSpellGUI
{
    /// <summary>
    /// Shows one single spell session through a SingleSpellControler, created when the page
    /// loads and disposed when it unloads.
    /// </summary>
    public partial class SingleSpell : Page
    {
        private readonly SingleSpellVM _model;
        private readonly PluginManager _plugins;
        private readonly RdfMapping _mapping;
        private readonly DescriptionManager _descriptionManager;
        private readonly AutoCompleteManager _autoCompleteManager;
        private readonly Dictionary<string, Schema> _schema;
        private readonly IProcessesManager _processesManager;
        /// <summary>
        /// Null before the page loads and after it unloads; each load creates a fresh one over the
        /// same model.
        /// </summary>
        private SingleSpellControler _controller;
        /// <summary>The input last typed in, which a chosen suggestion fills.</summary>
        private SingleSpellFieldVM _activeField;

        public SingleSpell(SingleSpellSessionVM session, PluginManager plugins, RdfMapping mapping, DescriptionManager descriptionManager,
            AutoCompleteManager autoCompleteManager, Dictionary<string, Schema> schema, IProcessesManager processesManager)
        {
            InitializeComponent();
            // The view model wraps the session passed in, so the session's state outlives this
            // page and each of its controllers.
            _model = new SingleSpellVM { Session = session };
            _plugins = plugins;
            _mapping = mapping;
            _descriptionManager = descriptionManager;
            _autoCompleteManager = autoCompleteManager;
            _schema = schema;
            _processesManager = processesManager;
        }

        /// <summary>
        /// The pickers are bound only after the session is restored, so they don't clear the
        /// restored database and RDF while their lists are replaced. Then a row sent from the
        /// viewer picks the database by its algorithm and is pasted into the episode; a session
        /// without episodes otherwise gets the database last used.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // A new controller is created on every load; Page_Unloaded disposes the previous one.
            _controller = new SingleSpellControler(_model, _plugins, _mapping, _descriptionManager, _autoCompleteManager, _schema, _processesManager);
            _controller.Initialised();
            DataContext = _model;
            var session = _model.Session;
            var datapack = session.Datapack;
            // The datapack is cleared at once so that it is pasted only on the first load; a later
            // reload of the same session takes one of the other branches.
            session.Datapack = null;
            if (datapack != null)
            {
                // The first database whose algorithm equals the row's "Rdf" entry; with no match,
                // CurrentDatabase becomes null.
                session.CurrentDatabase = _model.Databases.FirstOrDefault(t => t.Algorithm == datapack["Rdf"]);
                // The names are split on every comma, while the values go through
                // CsvReader.SplitText rather than a plain split.
                _controller.MagicPaste(datapack["Fields"].Split(','), CsvReader.SplitText(datapack["Values"]).ToArray());
            }
            else if (!session.SubProcesses.Any())
            {
                // Plugin and algorithm must both match the values saved in the user settings; with
                // no match, CurrentDatabase is left null.
                session.CurrentDatabase = _model.Databases.FirstOrDefault(t => t.Plugin == Settings.Default.Database_Last_Plugin && t.Algorithm == Settings.Default.Database_Last_Algorithm);
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // The controller is disposed before the reference is dropped; the CanExecute handlers
            // then report false until the next load.
            _controller.Dispose();
            _controller = null;
        }

        private void BrowseRdf_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = Strings.MainWindow_Rdf_Filetypes };
            // ShowDialog returns a nullable bool, so only a confirmed dialog sets the RDF;
            // cancelling leaves it unchanged.
            if (dialog.ShowDialog() == true) _controller.SetRdf(dialog.FileName);
        }

        /// <summary>Shows the chosen episode; a list left with no selection changes nothing.</summary>
        private void Episodes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is 0-based and -1 with no selection, while CurrentEpisodeIndex is
            // 1-based, so the first row gives 1.
            if (Episodes.SelectedIndex >= 0) _model.Session.CurrentEpisodeIndex = Episodes.SelectedIndex + 1;
        }

        private void AddEpisode_Click(object sender, RoutedEventArgs e)
        {
            _controller.AddEpisode();
        }

        private void DeleteEpisode_Click(object sender, RoutedEventArgs e)
        {
            _controller.DeleteEpisode();
        }

        private void ClearEpisode_Click(object sender, RoutedEventArgs e)
        {
            _controller.ClearEpisode();
        }

        /// <summary>Typing in an input lists its autocomplete suggestions with their descriptions.</summary>
        private void Input_TextChanged(object sender, TextChangedEventArgs e)
        {
            var box = (TextBox)sender;
            // Text set by code while the box lacks keyboard focus does not reopen the suggestion
            // list.
            if (!box.IsKeyboardFocused) return;
            // Each input's DataContext is its field; keeping it lets a later double-click fill
            // this field after focus has moved to the list.
            _activeField = (SingleSpellFieldVM)box.DataContext;
            IEnumerable<AutoCompleteWithDescriptionVM> suggestions;
            _controller.LookupAutocompleteWithDescription(_activeField, box.Text, out suggestions);
            Suggestions.ItemsSource = suggestions;
        }

        private void Suggestions_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var suggestion = Suggestions.SelectedItem as AutoCompleteWithDescriptionVM;
            // The value goes through the field's setter, so it is reported with its old value just
            // like typed text.
            if (suggestion != null && _activeField != null) _activeField.Value = suggestion.Item;
        }

        private void Undo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Commands can be queried before Page_Loaded or after Page_Unloaded, when there is no
            // controller; this reports false instead of throwing.
            e.CanExecute = _controller != null && _controller.CanUndo();
        }

        private void Undo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // WPF runs Executed only after CanExecute allowed it, so the controller is set here.
            _controller.Undo();
        }

        private void Redo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _controller != null && _controller.CanRedo();
        }

        private void Redo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            _controller.Redo();
        }

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Filter = Strings.Filter_CsvAll };
            if (dialog.ShowDialog() == true) _controller.Export(dialog.FileName);
        }

        private void ExportHtml_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Filter = Strings.Filter_Html };
            // Same pattern as the CSV export but with the HTML filter; only a confirmed dialog
            // reaches the controller.
            if (dialog.ShowDialog() == true) _controller.ExportHtml(dialog.FileName);
        }

        private void OpenLog_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenLog();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            _controller.Close();
        }
    }
}
