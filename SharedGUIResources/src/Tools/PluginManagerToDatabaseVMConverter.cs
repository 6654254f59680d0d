/*
 * Builds the list of databases that the screens offer by pairing each loaded plugin with the
 * algorithms of its schema, looked up by plugin name.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GrouperCSharpAPI;
using GrouperSchemaReader.SpellEpisode;
using SharedGUIResources.Viewmodels;

namespace SharedGUIResources.Tools
{
    public static class PluginManagerToDatabaseVMConverter
    {
        /// <summary>
        /// One database for each algorithm of each loaded plugin, in plugin then schema order;
        /// a plugin without a schema offers none.
        /// </summary>
        public static ObservableCollection<DatabaseVM> Convert(PluginManager pluginManager, Dictionary<string, Schema> schemas)
        {
            var result = new ObservableCollection<DatabaseVM>();
            foreach (var plugin in pluginManager.ListPlugins())
            {
                Schema schema;
                // Schemas are looked up only by loaded plugin names, so a schema entry with no
                // matching plugin is ignored, and a null entry is skipped.
                if (!schemas.TryGetValue(plugin.Name, out schema) || schema == null) continue;
                foreach (var algorithm in schema.Algorithms)
                {
                    // Plugin and Algorithm together identify a database, and the record definition
                    // page matches a session's earlier choice on these two alone.
                    result.Add(new DatabaseVM
                    {
                        Plugin = plugin.Name,
                        Algorithm = algorithm.Key,
                        VersionMjr = plugin.VersionMajor,
                        VersionMnr = plugin.VersionMinor,
                        FullDescription = plugin.Name + " " + algorithm.Value.Description
                    });
                }
            }
            return result;
        }
    }
}
