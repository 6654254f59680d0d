using System.Collections.Generic;
using System.Linq;

namespace GrouperDescriptions
{
    /// <summary>
    /// A simple loader and manager for Grouper code descriptions
    /// </summary>
    public class DescriptionManager
    {
        /// <summary>
        /// Container for the lookup trees.
        /// 
        /// Stored by plugin name.
        ///     Then by variable: "Diagnosis", "OPCS", "HRG", etc.
        ///         Then for each code in the file, its description.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> _pluginTrees = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

        /// <summary>
        /// Constructor - loads the description files
        /// </summary>
        public DescriptionManager(IEnumerable<string> pluginNames, string pluginDataDir)
        {
            // Load and add each codes list
            foreach (string pluginName in pluginNames)
            {
                // A plugin whose code file is missing is skipped entirely, so GetDescription
                // returns null for every lookup under that name.
                if (PluginLoader.CodeDescriptionReader.Load(pluginName, pluginDataDir, out Dictionary<string, Dictionary<string, string>> trees))
                {
                    // Share code lists with the variables that hold the same kind of code.

                    if (trees.ContainsKey("OPCS"))
                        trees.Add("Procedure", trees["OPCS"]);
                    // Dictionary.Add throws on a duplicate key, so a code file that already
                    // defines any alias variable such as "Procedure" makes construction fail.
                    if (trees.ContainsKey("OPCS"))
                        trees.Add("DGVP", trees["OPCS"]);
                    if (trees.ContainsKey("ICD"))
                    {
                        // Every alias references the same inner dictionary, so a change made
                        // through one variable is seen through all of them.
                        trees.Add("Diagnosis", trees["ICD"]);
                        trees.Add("PDiag", trees["ICD"]);
                        trees.Add("SDiag", trees["ICD"]);
                    }
                    if (trees.ContainsKey("HRG7"))
                    {
                        trees.Add("HRG", trees["HRG7"]);
                        trees.Add("PBC", trees["HRG7"]);
                        trees.Add("SSC", trees["HRG7"]);
                        trees.Add("BP", trees["HRG7"]);
                        trees.Add("SpellSSC", trees["HRG7"]);
                        trees.Add("UnbundledHRG", trees["HRG7"]);
                        trees.Add("ALT_HRG", trees["HRG7"]);
                    }
                    // Only this alias checks for an existing variable first; the others rely on
                    // the file never defining them.
                    if (trees.ContainsKey("GrpMeth") && !trees.ContainsKey("GroupingMethodFlag"))
                        trees.Add("GroupingMethodFlag", trees["GrpMeth"]);
                    if (trees.ContainsKey("Org"))
                        trees.Add("PROCODET", trees["Org"]);
                    if (trees.ContainsKey("ServiceLine"))
                    {
                        trees.Add("SpellServiceLine", trees["ServiceLine"]);
                        trees.Add("DominantServiceLine", trees["ServiceLine"]);
                    }
                    if (trees.ContainsKey("NPOC"))
                        trees.Add("DominantNpoc", trees["NPOC"]);

                    // A duplicate plugin name in pluginNames throws here, because Add rejects a
                    // key that is already present.
                    _pluginTrees.Add(pluginName, trees);
                }
            }
        }

        /// <summary>
        /// Determines whether any description file was successfully loaded during construction.
        /// </summary>
        public bool IsLoaded()
        {
            // True once any single plugin loaded, even if other plugins failed.
            return _pluginTrees.Any();
        }

        /// <summary>
        /// Retrieves the description for the given code based on its type, or null if unavailable.
        /// </summary>
        /// <param name="pluginName">The plugin to retrieve the description for.</param>
        /// <param name="variable">The type of code to be described, such as Diagnosis, Procedure, or HRG.</param>
        /// <param name="search">The code you want the description for.</param>
        /// <returns>The description of a code, or null if not retrievable.</returns>
        public string GetDescription(string pluginName, string variable, string search)
        {
            // Empty strings are rejected up front; a null pluginName is not checked and reaches
            // TryGetValue, which throws on a null key.
            if (string.IsNullOrEmpty(variable) || string.IsNullOrEmpty(search))
                return null;

            // Lookups are case-sensitive on plugin, variable and code, because every dictionary
            // uses the default string comparer.
            if (_pluginTrees.TryGetValue(pluginName, out var variableDictionary))
                if (variableDictionary.TryGetValue(variable, out var searchDictionary))
                    if (searchDictionary.TryGetValue(search, out string result))
                        return result;

            return null;
        }
    }
}
