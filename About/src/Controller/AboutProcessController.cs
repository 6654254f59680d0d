/*
 * Controller for the About process. Create returns a session view model, and SetDatabase stores
 * the plugins, schemas and package version. SwitchTo then builds a new AboutScreen from those
 * stored values each time it is called. SetDatabase has to run before SwitchTo, or the screen gets
 * null plugin data.
 */
using About.Viewmodels;
using AboutGUI;
using GrouperCSharpAPI;
using GrouperRdfMappings;
using GrouperSchemaReader.SpellEpisode;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace About.Controller {
   public class AboutProcessController : IProcessController {
      /// <summary>
      /// These three fields are set only by SetDatabase and read by SwitchTo.
      /// </summary>
      private PluginManager _pluginManager;
      private Dictionary<string, Schema> _schemas;
      private string _applicationPackageVersion;

      public BaseProcessVM Create() {
         return new AboutSessionVM { Name = Strings.MainWindow_About };
      }

      public BaseProcessVM Open(string path) {
         throw new NotImplementedException();
      }

      public BaseProcessVM Open(Dictionary<string, string> datapack) {
         throw new NotImplementedException();
      }

      /// <summary>
      /// Closing is never refused for this process.
      /// </summary>
      public bool Close(BaseProcessVM item) {
         return true;
      }

      public bool CloseAll() {
         return true;
      }

      public string GetOpenFileTypes() {
         throw new NotImplementedException();
      }

      public Page SwitchTo(BaseProcessVM process, BaseSubProcessVM argument, BaseProcessVM switchingFrom) {
         // Any other view model type yields null instead of a page.
         if (process is AboutSessionVM curSession)
            return new AboutScreen(curSession, _pluginManager, _schemas, _applicationPackageVersion);

         return null;
      }

      public void SetDatabase(PluginManager plugins, RdfMapping mapping, Dictionary<string, Schema> schemas, IProcessesManager processesManager) {
         _pluginManager = plugins;
         _schemas = schemas;
         // The package version is read once here, not each time a screen is built.
         _applicationPackageVersion = processesManager.GetPackageVersion();
      }

      public BaseSubProcessVM CreateNewSubProcess(BaseProcessVM process) {
         throw new NotImplementedException();
      }

      public bool CloseSubProcess(BaseSubProcessVM process) {
         throw new NotImplementedException();
      }

      public string GetSuggestedOpenFolder() {
         throw new NotImplementedException();
      }
   }
}
