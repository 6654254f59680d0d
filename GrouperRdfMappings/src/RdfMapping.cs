/*
 * Keeps the mappings of every plugin whose file loads, keyed by plugin name, and answers queries
 * for a chosen plugin and algorithm, where an algorithm is a schema name. The constructor loads
 * all mappings once through RdfMappingLoader. Every lookup takes the first schema whose name
 * matches. GetRequiredFields feeds IsRdfValidForAlgorithm and GetRdfFitnessForAlgorithm, and
 * DetermineBestAlgorithm uses those two to score each schema against a list of field names.
 */
using System.Collections.Generic;
using System.Linq;
using PluginElement = GrouperCSharpAPI.PluginManager.PluginElement;
using Modes = GrouperRdfMappings.PluginLoader.Modes;
using Field = GrouperRdfMappings.PluginLoader.Field;
using RdfMappingLoader = GrouperRdfMappings.PluginLoader.RdfMappingLoader;

namespace GrouperRdfMappings
{
    public class RdfMapping
    {
        private readonly Dictionary<string, Modes> _maps = new Dictionary<string, Modes>();

        public RdfMapping(IEnumerable<PluginElement> pluginNames, string pluginDataDir)
        {
            foreach (var plugin in pluginNames)
            {
                Modes mapping;
                // A plugin with no file, or whose file fails to load, gets no entry. Later queries
                // for it return null, nothing, or false.
                if (!RdfMappingLoader.Load(plugin.Name, pluginDataDir, out mapping)) continue;
                // Dictionary.Add throws if two plugins have the same name.
                _maps.Add(plugin.Name, mapping);
            }
        }
        /// <summary>
        /// Every required field that is not marked rdfIgnore must appear by exact name. An array
        /// field must appear with "_01" appended, so array field "dx" needs "dx_01". If no fields
        /// are required, the result is true.
        /// </summary>
        public bool IsRdfValidForAlgorithm(IList<string> fieldNames, string selectedPlugin, string selectedAlgorithm)
        {
            bool allFieldsPresent = true;
            foreach (var requiredField in GetRequiredFields(selectedPlugin, selectedAlgorithm).Where(requiredField => !requiredField.rdfIgnore))
            {
                if (requiredField.array == null)
                    allFieldsPresent &= fieldNames.Any(t => t == requiredField.name);
                else allFieldsPresent &= fieldNames.Any(t => t == requiredField.name + "_01");
            }
            return allFieldsPresent;
        }

        /// <summary>
        /// The score goes up by one for each required field that is a prefix of some given name and
        /// down by one otherwise. Example: required a, b and c against the names "a_02" and "b"
        /// gives 1 + 1 - 1 = 1. Because this is a prefix match, "age" also counts "ageBand" as
        /// present.
        /// </summary>
        public int GetRdfFitnessForAlgorithm(IList<string> fieldNames, string selectedPlugin, string selectedAlgorithm)
        {
            int ret = 0;
            foreach (var requiredField in GetRequiredFields(selectedPlugin, selectedAlgorithm).Where(t => !t.rdfIgnore))
            {
                if (fieldNames.Any(t => t.StartsWith(requiredField.name)))
                    ret++;
                else ret--;
            }
            return ret;
        }

        public bool DetermineBestAlgorithm(IList<string> fieldNames, out string bestPlugin, out string bestAlgorithm, bool exactMatch = false)
        {
            int fit = 0;
            bestPlugin = null;
            bestAlgorithm = null;
            foreach (var map in _maps)
            {
                var schemes = map.Value.schemas;
                if (schemes == null) continue;
                foreach (var scheme in schemes)
                {
                    // With exactMatch, the first fully valid scheme sets fit to 1000, and the
                    // break only leaves the current plugin's schemes. Schemes of later plugins
                    // are skipped once fit is 1000, so the first valid one is kept.
                    if (exactMatch)
                    {
                        if (fit >= 1000 || !IsRdfValidForAlgorithm(fieldNames, map.Key, scheme.name)) continue;
                        else
                        {
                            bestPlugin = map.Key;
                            bestAlgorithm = scheme.name;
                            fit = 1000;
                            break;
                        }
                    }
                    // This line runs only without exactMatch, because with exactMatch both
                    // branches above leave the iteration before it.
                    int fitness = GetRdfFitnessForAlgorithm(fieldNames, map.Key, scheme.name);
                    // The test is strictly greater and fit starts at 0, so ties keep the schema
                    // seen first and a score of zero or less is never chosen.
                    if (fitness <= fit) continue;
                    fit = fitness;
                    bestAlgorithm = scheme.name;
                    bestPlugin = map.Key;
                }
            }
            // The result is true after an exact match (fit is 1000) or when some score is
            // positive. Otherwise both outputs stay null.
            return fit > 0;
        }

        public Modes ResolveModes(string plugin)
        {
            Modes ret = null;
            if (_maps.ContainsKey(plugin))
            {
                ret = _maps[plugin];
            }
            return ret;
        }

        /// <summary>
        /// Searches input or output fields for one whose plugin-side name matches exactly and whose
        /// section matches ignoring case. Fields with no plugin info are skipped.
        /// </summary>
        public Field ResolveToRdfField(string plugin, string algorithm, string section, bool inputField, string name)
        {
            if (_maps.ContainsKey(plugin))
            {
                var scheme = _maps[plugin].schemas.FirstOrDefault(t => t.name == algorithm);
                if (scheme != null)
                    return (inputField ? scheme.fields : scheme.outputFields)
                        .FirstOrDefault(field => field.plugin != null && name == field.plugin.name && string.Equals(section, field.plugin.section, System.StringComparison.OrdinalIgnoreCase));
            }
            return null;
        }

        /// <summary>
        /// Works in the opposite direction from ResolveToRdfField by matching on the RDF name. An
        /// array field matches by prefix, so "dx_03" finds array field "dx". A null section turns
        /// off the section check, and that is the only way a field without plugin info can be
        /// returned.
        /// </summary>
        public Field GetRdfField(string plugin, string algorithm, string section, bool inputField, string rdfName)
        {
            if (_maps.ContainsKey(plugin))
            {
                var scheme = _maps[plugin].schemas.FirstOrDefault(t => t.name == algorithm);
                if (scheme != null)
                    foreach (var field in (inputField ? scheme.fields : scheme.outputFields))
                    {
                        if (rdfName == field.name || (field.array != null && rdfName.StartsWith(field.name)))
                        {
                            if (section == null || (field.plugin != null && string.Equals(section, field.plugin.section, System.StringComparison.OrdinalIgnoreCase))) return field;
                        }
                    }
            }
            return null;
        }

        /// <summary>
        /// This is a lazy iterator, so nothing runs until it is enumerated. A missing plugin,
        /// schema or list yields nothing.
        /// </summary>
        public IEnumerable<Field> GetNonAlgorithmFields(string plugin, string algorithm)
        {
            if (_maps.ContainsKey(plugin))
            {
                var scheme = _maps[plugin].schemas.FirstOrDefault(t => t.name == algorithm);
                if (scheme?.nonAlgorithmFields != null)
                    foreach (var field in scheme.nonAlgorithmFields)
                        yield return field;
                
            }
        }

        public IEnumerable<Field> GetRequiredFields(string plugin, string algorithm)
        {
            if (_maps.ContainsKey(plugin))
            {
                var scheme = _maps[plugin].schemas.FirstOrDefault(t => t.name == algorithm);
                if (scheme == null)
                    yield break;
                foreach (var field in scheme.fields.Where(field => field.required))
                    yield return field;
            }
        }

        public IEnumerable<Field> GetFields(string plugin, string algorithm)
        {
            if (_maps.ContainsKey(plugin))
            {
                var scheme = _maps[plugin].schemas.FirstOrDefault(t => t.name == algorithm);
                if (scheme == null)
                    yield break;
                foreach (var field in scheme.fields)
                    yield return field;
            }
        }

        /// <summary>
        /// The name must equal a sort key's name. For Primary, that key must also have payload set;
        /// otherwise any match is enough. When several keys share a name, ret is never reset, so
        /// one qualifying key is enough to return true.
        /// </summary>
        public bool IsFieldSortable(string plugin, string algorithm, string RDFName, bool Primary)
        {
            var ret = false;
            if (_maps.ContainsKey(plugin))
            {
                var scheme = _maps[plugin].schemas.FirstOrDefault(t => t.name == algorithm);
                if (scheme?.sortkey != null)
                {
                    foreach (var sortKey in scheme.sortkey)
                    {
                        if (sortKey.name == RDFName)
                        {
                            if (Primary)
                            {
                                if (sortKey.payload) ret = true;
                            }
                            else
                            {
                                ret = true;
                            }
                        }
                    }
                }
            }
            return ret;
        }
    }
}
