using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using GrouperAutocomplete;
using GrouperCSharpAPI;
using GrouperDescriptions;
using GrouperRdfMappings;
using GrouperSchemaReader.SpellEpisode;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;
using SingleSpellGUI.Viewmodels;

namespace SingleSpellGUI.Controllers
{
    /// <summary>
    /// Creates, opens (from a viewer row) and closes single spell sessions, numbering them for
    /// display. SetDatabase must be called before SwitchTo so the page gets its plugins and
    /// mappings.
    /// </summary>
    public class SingleSpellProcessController : IProcessController
    {
        private readonly ObservableCollection<BaseProcessVM> _model;
        private readonly DescriptionManager _descriptionManager;
        private readonly AutoCompleteManager _autoCompleteManager;
        private int _batchCount;
        private PluginManager _plugins;
        private RdfMapping _mapping;
        private Dictionary<string, Schema> _schema;
        private IProcessesManager _processesManager;

        public SingleSpellProcessController(ObservableCollection<BaseProcessVM> model, DescriptionManager descriptionManager, AutoCompleteManager autoCompleteManager)
        {
            _model = model;
            _descriptionManager = descriptionManager;
            _autoCompleteManager = autoCompleteManager;
        }

        /// <summary>Numbers restart only when every session is closed.</summary>
        public BaseProcessVM Create()
        {
            var session = new SingleSpellSessionVM { Name = string.Format("{0} {1}", Strings.Single_Process_Name, ++_batchCount) };
            _model.Add(session);
            return session;
        }

        public BaseProcessVM Open(string filePath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A new session holding a viewer row ("Rdf": the algorithm, "Fields" and "Values"), which
        /// its page selects and pastes when it loads.
        /// </summary>
        public BaseProcessVM Open(Dictionary<string, string> datapack)
        {
            var session = (SingleSpellSessionVM)Create();
            session.Datapack = datapack;
            return session;
        }

        public bool Close(BaseProcessVM item)
        {
            _model.Remove(item);
            if (!_model.Any()) _batchCount = 0;
            return true;
        }

        public bool CloseAll()
        {
            _model.Clear();
            _batchCount = 0;
            return true;
        }

        public string GetOpenFileTypes()
        {
            throw new NotSupportedException();
        }

        public string GetSuggestedOpenFolder()
        {
            throw new NotSupportedException();
        }

        /// <summary>Returns null for any process that is not a single spell session.</summary>
        public Page SwitchTo(BaseProcessVM process, BaseSubProcessVM argument, BaseProcessVM switchingFrom)
        {
            var session = process as SingleSpellSessionVM;
            if (session != null)
            {
                return new SingleSpell(session, _plugins, _mapping, _descriptionManager, _autoCompleteManager, _schema, _processesManager);
            }
            return null;
        }

        public void SetDatabase(PluginManager plugins, RdfMapping mapping, Dictionary<string, Schema> schema, IProcessesManager processesManager)
        {
            _plugins = plugins;
            _mapping = mapping;
            _schema = schema;
            _processesManager = processesManager;
        }

        public BaseSubProcessVM CreateNewSubProcess(BaseProcessVM process)
        {
            throw new NotSupportedException();
        }

        public bool CloseSubProcess(BaseSubProcessVM process)
        {
            throw new NotSupportedException();
        }
    }
}
