using System.Collections.Generic;
using SharedGUIResources.Viewmodels;

namespace SharedGUIResources.Controllers
{
    /// <summary>
    /// The shell that owns the open sessions, as the screens see it.
    /// </summary>
    public interface IProcessesManager
    {
        /// <summary>Opens the file in a new session of the named process (its Strings *_Process_Name).</summary>
        void CreateNewProcess(string processName, string filePath);
        /// <summary>Opens the data in a new session of the named process (its Strings *_Process_Name).</summary>
        void CreateNewProcess(string processName, Dictionary<string, string> datapack);
        /// <summary>Closes the session through its controller; false when it was not closed.</summary>
        bool CloseForProcess(BaseProcessVM process);
        string GetPackageVersion();
    }
}
