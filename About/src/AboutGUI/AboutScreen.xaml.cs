/*
 * Builds the About page's version and algorithm lists and opens links clicked on the page. The
 * constructor fills a fresh view model in a fixed order: the package version, each plugin's
 * database version and pricing version, selected loaded assemblies, and then the plugin versions.
 * Alongside, it adds one algorithm row per schema algorithm, then sets the model as the page's
 * DataContext. The click handler reads the target from the clicked text block's Tag and hands it
 * to explorer.exe.
 */
using About.Viewmodels;
using GrouperCSharpAPI;
using GrouperDatabaseVersionAPI;
using GrouperSchemaReader.SpellEpisode;
using SharedGUIResources.Resources.Localisation;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;

namespace AboutGUI {
   public partial class AboutScreen : Page {
      private AboutScreenVM _model;

      public AboutScreen(AboutSessionVM session, PluginManager plugins, Dictionary<string, Schema> schemas, string applicationPackageVersion) {
         // Acts as both filter and label map: only loaded assemblies whose simple name is a key
         // get a row, shown under the localized text.
         Dictionary<string, string> libraries = new Dictionary<string, string>
         {
            {"About", Strings.About_About },
            {"BatchGUI", Strings.About_BatchGUI },
            {"RdfGUI", Strings.About_RdfGUI },
            {"GUIShell", Strings.About_GUIShell },
            {"SharedGUIResources", Strings.About_SharedGUIResources },
            {"SingleSpellGUI", Strings.About_SingleGUI },
            {"ViewerGUI", Strings.About_ViewerGUI },
            {"HomeGUI", Strings.About_HomeGUI },
            {"Newtonsoft.Json", Strings.About_Json }
         };
         _model = new AboutScreenVM
         {
            Session = session
         };
         InitializeComponent();

         _model.GrouperVersions.Add(new AboutVersionItem { Name = Strings.About_PackageVersion, Value = applicationPackageVersion });
         // One manager is built from all plugin names and the plugin data directory, then queried
         // per plugin below.
         var manager = new DatabaseVersionManager(plugins.ListPlugins().Select(t => t.Name), plugins.GetPluginDataDir());

         foreach (var plugin in plugins.ListPlugins()) {
            _model.GrouperVersions.Add(new AboutVersionItem {Name = $"{Strings.About_Database} ({plugin.Name})", Value = manager.GetVersion(plugin.Name) });
         }

         foreach (var plugin in plugins.ListPlugins()) {
            string ver = manager.GetPricingVersion(plugin.Name);
            // A null pricing version means that plugin gets no pricing row at all.
            if (ver != null) {
               _model.GrouperVersions.Add(new AboutVersionItem { Name = $"{Strings.About_Pricing} ({plugin.Name})", Value = ver });
            }
         }

         // Only assemblies already loaded into the current AppDomain are seen, so a listed library
         // that is not yet loaded gets no row.
         foreach (Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies()) {
            if (libraries.ContainsKey(assembly.GetName().Name)) {
               _model.GrouperVersions.Add(new AboutVersionItem { Name = libraries[assembly.GetName().Name], Value = assembly.GetName().Version.ToString() });
            }
         }

         foreach (var plugin in plugins.ListPlugins()) {
            // The schemas dictionary must have an entry for every plugin name, or the indexer
            // throws.
            foreach (var algorithm in schemas[plugin.Name].Algorithms) {
               _model.GrouperAlgorithms.Add(new AboutVersionItem { Name = plugin.Name + " " + algorithm.Value.Description, Value = plugin.VersionMajor + "." + plugin.VersionMinor});
            }
            _model.GrouperVersions.Add(new AboutVersionItem {Name = $"{Strings.About_Plugin} ({plugin.Name})", Value = $"{plugin.VersionMajor}.{plugin.VersionMinor}.0.0"});
         }

         DataContext = _model;
      }

      private void OpenUrl_Click(object sender, MouseButtonEventArgs e) {
         string navigateUri = ((TextBlock)sender).Tag as string;
         // A Tag like "name@host" becomes "mailto:name@host"; anything without '@' is passed
         // unchanged.
         if (navigateUri.Contains("@")) {
            navigateUri = "mailto:" + navigateUri;
         }
            
         Process.Start("explorer.exe", navigateUri);
      }
   }
}
