/*
 * Builds a map from plugin name to parsed schema by asking the plugin manager for every plugin and
 * keeping only those whose protocol format is JSON and that return a schema.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GrouperCSharpAPI;
using GrouperSchemaReader.SpellEpisode;

namespace GrouperSchemaReader.Tools
{
    // This object's only role is enumerating through
    // the list of known plugins and returning a dictionary
    // of JSON SpellEpisode schemas.
    public static class PluginManagerToSchemaDictionary
    {
        public static Dictionary<string, GrouperSchemaReader.SpellEpisode.Schema> ReadSpellEpisodeSchema(PluginManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentException("PluginManager cannot be null");
            }

            List<PluginManager.PluginElement> plugins = manager.ListPlugins();
            Dictionary<string, GrouperSchemaReader.SpellEpisode.Schema> schemas = new Dictionary<string, SpellEpisode.Schema>();

            foreach (PluginManager.PluginElement plugin in plugins)
            {
                pGrouper grouper = manager.GetPlugin(plugin.Name, plugin.VersionMajor);
                // Plugins whose protocol format is anything other than "JSON" are skipped and get
                // no entry.
                if (grouper.GetProtocolFormat() == "JSON")
                {
                    // Initial capacity of 131072 characters for the schema text.
                    StringBuilder schemaJson = new StringBuilder(131072);
                    // When GetSchema returns false, the plugin is skipped silently.
                    if (grouper.GetSchema(schemaJson))
                    {
                        GrouperSchemaReader.SpellEpisode.Schema schema = Schema.Parse(schemaJson.ToString());
                        // Dictionary.Add throws ArgumentException if two plugins share a Name, for
                        // example two major versions of the same plugin.
                        schemas.Add(plugin.Name, schema);
                    }
                }
            }

            // Returns an empty dictionary when no plugin qualifies.
            return schemas;
        }

    }
}
