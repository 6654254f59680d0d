using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using About.Controller;
using GrouperAutocomplete;
using GrouperCSharpAPI;
using GrouperDescriptions;
using GrouperRdfMappings;
using GrouperSchemaReader.Tools;
using GUIShell.Properties;
using Microsoft.Win32;
using RdfGUI.Controller;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;
using SingleSpellGUI.Controllers;
using ViewerGUI.Controller;

namespace GUIShell
{
    /// <summary>
    /// Owns the open sessions and one process controller per screen, keyed by the process name the
    /// screens pass to CreateNewProcess; choosing a session shows its controller's page.
    /// </summary>
    public partial class MainWindow : Window, IProcessesManager
    {
        private readonly ObservableCollection<BaseProcessVM> _sessions = new ObservableCollection<BaseProcessVM>();
        private readonly Dictionary<string, IProcessController> _controllers;
        private readonly Dictionary<BaseProcessVM, IProcessController> _owners = new Dictionary<BaseProcessVM, IProcessController>();
        private BaseProcessVM _current;

        public MainWindow(PluginManager plugins, string pluginDataDir)
        {
            InitializeComponent();

            var names = plugins.ListPlugins().Select(t => t.Name).ToList();
            var schemas = PluginManagerToSchemaDictionary.ReadSpellEpisodeSchema(plugins);
            var mapping = new RdfMapping(plugins.ListPlugins(), pluginDataDir);

            _controllers = new Dictionary<string, IProcessController>
            {
                { Strings.Single_Process_Name, new SingleSpellProcessController(_sessions, new DescriptionManager(names, pluginDataDir), new AutoCompleteManager(names, pluginDataDir)) },
                { Strings.Rdf_Process_Name, new RdfProcessController(_sessions) },
                { Strings.Viewer_Process_Name, new ViewerProcessController(_sessions) },
                { Strings.MainWindow_About, new AboutProcessController() }
            };
            foreach (var controller in _controllers.Values)
                controller.SetDatabase(plugins, mapping, schemas, this);

            SessionList.ItemsSource = _sessions;
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            var controller = _controllers[(string)((MenuItem)sender).Tag];
            Show(controller, controller.Create());
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            var controller = _controllers[(string)((MenuItem)sender).Tag];
            var dialog = new OpenFileDialog { Filter = controller.GetOpenFileTypes(), InitialDirectory = controller.GetSuggestedOpenFolder() };
            if (dialog.ShowDialog(this) == true)
                Show(controller, controller.Open(dialog.FileName));
        }

        /// <summary>
        /// Lists the session (the About controller does not add its own) and selects it, which
        /// shows its page.
        /// </summary>
        private void Show(IProcessController controller, BaseProcessVM session)
        {
            _owners[session] = controller;
            if (!_sessions.Contains(session))
                _sessions.Add(session);
            SessionList.SelectedItem = session;
        }

        private void SessionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var session = SessionList.SelectedItem as BaseProcessVM;
            PageFrame.Content = session != null ? _owners[session].SwitchTo(session, null, _current) : null;
            _current = session;
        }

        /// <summary>
        /// The frame keeps no history, so no earlier page (of a closed session too) comes back.
        /// </summary>
        private void PageFrame_Navigated(object sender, NavigationEventArgs e)
        {
            while (PageFrame.RemoveBackEntry() != null) { }
        }

        /// <summary>
        /// Leaves the shown page before the window closes, and lets that through before shutdown
        /// begins, so the page's own saving on leaving (or unloading) runs.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            PageFrame.Content = null;
            Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
            base.OnClosing(e);
        }

        public void CreateNewProcess(string processName, string filePath)
        {
            var controller = _controllers[processName];
            Show(controller, controller.Open(filePath));
        }

        public void CreateNewProcess(string processName, Dictionary<string, string> datapack)
        {
            var controller = _controllers[processName];
            Show(controller, controller.Open(datapack));
        }

        /// <summary>
        /// Asks the owning controller to close the session, then shows the last one left.
        /// </summary>
        public bool CloseForProcess(BaseProcessVM process)
        {
            if (!_owners[process].Close(process))
                return false;
            _owners.Remove(process);
            _sessions.Remove(process);
            SessionList.SelectedItem = _sessions.LastOrDefault();
            return true;
        }

        public string GetPackageVersion()
        {
            return Settings.Default.Application_PackageVersion;
        }
    }
}
