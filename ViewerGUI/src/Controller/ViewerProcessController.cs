/*
 * Keeps viewer sessions in a shared observable collection and builds a Viewer page for a session
 * when it is switched to. Session names carry a running number that resets to zero once the
 * collection empties. SetDatabase supplies the plugins, schema, mapping and process manager that
 * SwitchTo passes to each new page; until it is called they are null. Opening a file also records
 * its path in the persisted input history, which GetSuggestedOpenFolder reads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls;
using GrouperCSharpAPI;
using ViewerGUI.Properties;
using GrouperRdfMappings;
using GrouperSchemaReader.SpellEpisode;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using ViewerGUI.Viewmodels;

namespace ViewerGUI.Controller
{
    public class ViewerProcessController : IProcessController
    {
        private readonly ObservableCollection<BaseProcessVM> _model;
	    /// <summary>
	    /// Running number used in session names; it only resets when every session is closed.
	    /// Example: open sessions 1 and 2, close 1, and the next is 3.
	    /// </summary>
	    private int _sessionCount;
		private PluginManager _plugins;
	    private IProcessesManager _processesManager;
		private Dictionary<string, Schema> _pluginSchema;

        private RdfMapping _rdfMapping;

        public ViewerProcessController(ObservableCollection<BaseProcessVM> model)
        {
            _model = model;
        }

        public BaseProcessVM Create()
	    {
	        var session = new ViewerSessionVM
	        {
	            Name = string.Format("{0} {1}", Strings.Viewer_Process, ++_sessionCount)
	        };
            _model.Add(session);
	        return session;
	    }


	    public string GetOpenFileTypes()
	    {
	        return Strings.MainWindow_Viewer_Filetypes;
	    }

	    public BaseProcessVM Open(string filePath)
	    {
	        var session = new ViewerSessionVM
	        {
	            Name = string.Format("{0} {1}", Strings.Viewer_Process, ++_sessionCount)
	        };

            // The file is preset on the session and its path is added to the persisted history,
            // which is created on first use.
            session.CurrentDataFile = new FileVM(filePath);
	        if (Settings.Default.Input_History == null) Settings.Default.Input_History = new StringCollection();
	        FileHistory.AddOrUpdateHistory(Settings.Default.Input_History, filePath);
            _model.Add(session);
            return session;
        }

	    /// <summary>
	    /// Viewer sessions cannot be opened from a data pack, so this always throws.
	    /// </summary>
	    public BaseProcessVM Open(Dictionary<string, string> datapack)
	    {
	        throw new NotSupportedException();
	    }

        /// <summary>
        /// Always reports success; removing the last session restarts numbering at 1.
        /// </summary>
        public bool Close(BaseProcessVM item)
	    {
	        _model.Remove(item);
	        if(!_model.Any())
	            _sessionCount = 0;
	        return true;
	    }

        public bool CloseAll()
	    {
	        _model.Clear();
	        _sessionCount = 0;

            return true;
	    }

	    /// <summary>
	    /// Builds a new Viewer page on every switch, and returns null for any process that is not a
	    /// viewer session.
	    /// </summary>
	    public Page SwitchTo(BaseProcessVM process, BaseSubProcessVM argument, BaseProcessVM switchingFrom)
	    {
	        var session = process as ViewerSessionVM;

	        if (session != null)
	        {
	            return new Viewer(_processesManager, session, _plugins, _pluginSchema, _rdfMapping);
	        }
	        return null;
	    }

	    public void SetDatabase(PluginManager plugins, RdfMapping mapping, Dictionary<string, Schema> schema, IProcessesManager processesManager)
	    {
	        _plugins = plugins;
	        _processesManager = processesManager;
	        _rdfMapping = mapping;
	        _pluginSchema = schema;
        }

	    /// <summary>
	    /// Viewer sessions have no sub-processes, so both sub-process operations throw.
	    /// </summary>
	    public BaseSubProcessVM CreateNewSubProcess(BaseProcessVM process)
	    {
	        throw new NotSupportedException();
	    }

	    public bool CloseSubProcess(BaseSubProcessVM process)
	    {
	        throw new NotSupportedException();
	    }

	    /// <summary>
	    /// Suggests the folder of the first history entry, falling back to the user's Personal
	    /// folder when there is no history.
	    /// </summary>
	    public string GetSuggestedOpenFolder()
	    {
	        var result = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
	        if (Settings.Default.Input_History != null && Settings.Default.Input_History.Count > 0)
	        {
	            result = System.IO.Path.GetDirectoryName(Settings.Default.Input_History[0]);
            }
	        
	        return result;
	    }
	}
}
