using System.Collections.Generic;
using System.IO;
using GrouperCSharpAPI.DataFileReader;

namespace GrouperDatabaseVersionAPI
{
    /// <summary>
    /// Reads each plugin's data versions from versions.csv in its data folder: one "name,value"
    /// line per version, where "Database" is the data version and "Pricing" the tariff version.
    /// </summary>
    public class DatabaseVersionManager
    {
        private readonly Dictionary<string, Dictionary<string, string>> _versions = new Dictionary<string, Dictionary<string, string>>();

        public DatabaseVersionManager(IEnumerable<string> pluginNames, string pluginDataDir)
        {
            foreach (string pluginName in pluginNames)
            {
                // A plugin without the file has no versions, so both lookups give null for it.
                string file = Path.Combine(pluginDataDir, pluginName, "versions.csv");
                if (!File.Exists(file))
                    continue;
                var versions = new Dictionary<string, string>();
                foreach (var fields in new CsvReader().GetFileFields(file))
                    if (fields.Count > 1)
                        versions[fields[0].Trim()] = fields[1].Trim();
                _versions[pluginName] = versions;
            }
        }

        /// <summary>The plugin's database version, or null when it has none.</summary>
        public string GetVersion(string pluginName)
        {
            return Lookup(pluginName, "Database");
        }

        /// <summary>The plugin's pricing (tariff) version, or null when it has none.</summary>
        public string GetPricingVersion(string pluginName)
        {
            return Lookup(pluginName, "Pricing");
        }

        private string Lookup(string pluginName, string name)
        {
            return _versions.TryGetValue(pluginName, out var versions) && versions.TryGetValue(name, out var value) ? value : null;
        }
    }
}
