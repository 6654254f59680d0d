using System.Collections.Generic;
using System.Windows.Controls;
using GrouperCSharpAPI;
using GrouperRdfMappings;
using GrouperSchemaReader.SpellEpisode;
using SharedGUIResources.Viewmodels;

namespace SharedGUIResources.Controllers
{
    /// <summary>
    /// One kind of screen: creates, opens and closes its sessions and gives the page that shows one.
    /// SetDatabase is called before SwitchTo.
    /// </summary>
    public interface IProcessController
    {
        BaseProcessVM Create();
        BaseProcessVM Open(string filePath);
        BaseProcessVM Open(Dictionary<string, string> datapack);
        bool Close(BaseProcessVM item);
        bool CloseAll();
        /// <summary>The file dialog filter for Open.</summary>
        string GetOpenFileTypes();
        string GetSuggestedOpenFolder();
        /// <summary>The page for the process, or null when it is not this controller's.</summary>
        Page SwitchTo(BaseProcessVM process, BaseSubProcessVM argument, BaseProcessVM switchingFrom);
        void SetDatabase(PluginManager plugins, RdfMapping mapping, Dictionary<string, Schema> schema, IProcessesManager processesManager);
        BaseSubProcessVM CreateNewSubProcess(BaseProcessVM process);
        bool CloseSubProcess(BaseSubProcessVM process);
    }
}
