using System.Collections.Generic;
using System.Linq;

namespace GrouperAutocomplete
{
    /// <summary>
    /// Holds one set of prefix trees per plugin, each keyed by variable name; plugins whose
    /// validation list fails to load are left out.
    /// </summary>
    public class AutoCompleteManager
    {
        private Dictionary<string, Dictionary<string, Trie.TrieTree>> _pluginTrees = new Dictionary<string, Dictionary<string, Trie.TrieTree>>();

        /// <summary>
        /// A plugin name repeated in PluginNames makes the second Add throw, because the outer
        /// dictionary does not allow duplicate keys.
        /// </summary>
        public AutoCompleteManager(IEnumerable<string> PluginNames, string PluginDataDir)
        {
            foreach (string pluginName in PluginNames)
            {
                Dictionary<string, Trie.TrieTree> autocompleteTries;
                if (PluginLoader.ValidationListToTrie.Load(pluginName, PluginDataDir, out autocompleteTries))
                {
                    //If a plugin has OPCS Validation list, add it to the OPCS tree to provide plugins with previous autocomplete functionality
                    if (autocompleteTries.ContainsKey("OPCS"))
                    {
                        // The alias shares the same tree object rather than a copy, so "Procedure"
                        // and "OPCS" always return identical suggestions; a list that already has
                        // a "Procedure" variable makes Add throw.
                        autocompleteTries.Add("Procedure", autocompleteTries["OPCS"]);
                    }

                    //Similarly, if a plugin has a ICD Validation list, add it to the Diagnosis tree
                    if (autocompleteTries.ContainsKey("ICD"))
                    {
                        // Same aliasing as above: "Diagnosis" points at the ICD tree, and an
                        // existing "Diagnosis" variable makes Add throw.
                        autocompleteTries.Add("Diagnosis", autocompleteTries["ICD"]);
                    }
                    //Add the completed list for the plugin to the trees dictionary
                    _pluginTrees.Add(pluginName, autocompleteTries);
                }
            }
        }

        /// <summary>
        /// Returns whether at least one Plugin was able to be loaded for this Manager
        /// </summary>
        /// <returns></returns>
        public bool IsLoaded()
        {
            return _pluginTrees.Any();
        }

        /// <summary>
        /// Provides autocomplete suggestions in alphabetical order for a given plugin and variable
        /// </summary>
        /// <param name="pluginName">The name of the plugin the query relates to e.g. OPCS4</param>
        /// <param name="variable">The variable of the query e.g. Procedure</param>
        /// <param name="search">The string to autocomplete for</param>
        /// <param name="matches">The values of the words that match the search</param>
        /// <param name="limit">The maximum number of matches to return (default = 5)</param>
        /// <param name="alphabetical">Return the results using depth first (alphabetical) or breadth first (this.FirstLetter ~ 'Foo%', then this.ElementAt(1).FirstLetter ~ 'F%') iteration (default: false)</param>
        /// <returns>True if AutoComplete was able to be performed, false if AutoComplete was not able to be performed (check pluginName and variable).</returns>
        public bool AutoComplete(string pluginName, string variable, string search, out IEnumerable<string> matches, int limit = 5, bool alphabetical = false)
        {
            Dictionary<string, Trie.TrieTree> autocompleteTrees;
            Trie.TrieTree tree;

            // Both an unknown plugin and an unknown variable end up in the false branch, so
            // callers cannot tell which lookup failed.
            if (_pluginTrees.TryGetValue(pluginName, out autocompleteTrees) && autocompleteTrees.TryGetValue(variable, out tree))
            {
                if (alphabetical)
                {
                    matches = tree.AutoComplete(search, maxReturn: limit);
                }
                else
                {
                    matches = tree.AutoCompleteBreadth(search, maxReturn: limit);
                }

                return true;
            }
            else
            {
                // On failure matches is null, not empty; callers must check the return value
                // before enumerating.
                matches = null;
                return false;
            }
        }
    }
}
