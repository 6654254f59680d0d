/*
 * Finds a plugin's mapping file under the plugin data directory, reads its lines through a plain
 * or encrypted reader, and deserializes the joined text as JSON into a Modes tree. Load picks
 * which file to read, and LoadFromFile does the reading. LoadFromFile catches every failure and
 * reports false with null mappings. The classes below mirror the JSON shape: Modes holds Schema
 * entries, and each Schema holds Field and SortKey arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GrouperCSharpAPI.DataFileReader;
using Newtonsoft.Json;

namespace GrouperRdfMappings.PluginLoader
{
    static class RdfMappingLoader
    {
        public static bool Load(string pluginName, string pluginDataDir, out Modes mappings)
        {
            // The key is the plugin name plus a fixed suffix; it is used only when an encrypted
            // file is chosen.
            string key = pluginName + "KEY_SUFFIX_PLACEHOLDER";
            var targetFileDir = Path.Combine(pluginDataDir, pluginName);
            if (Directory.Exists(targetFileDir))
            {
                // The candidate files are tried in order: plain JSON first, then encrypted JSON,
                // then encrypted CSV. The first one that exists is used.
                string targetFile = Path.Combine(targetFileDir, "rdfmappings.json");
                if (!File.Exists(targetFile))
                {
                    targetFile = Path.Combine(targetFileDir, "rdfmappings.json.enc");
                    // An encrypted CSV file is still parsed as JSON by LoadFromFile, because the
                    // file extension affects only which reader is used.
                    if (!File.Exists(targetFile)) targetFile = Path.Combine(targetFileDir, "rdfmappings.csv.enc");
                    if (!File.Exists(targetFile)) targetFile = null;
                }
                if (targetFile != null)
                {
                    return LoadFromFile(targetFile, key, out mappings);
                }
            }

            mappings = null;
            return false;
        }
        private static bool LoadFromFile(string targetFile, string key, out Modes mappings)
        {
            mappings = null;
            try
            {
                // The reader is chosen from the ".enc" extension alone, so rdfmappings.json.enc
                // and rdfmappings.csv.enc both go through EncryptedCsvReader.
                CsvReader readerInterface = targetFile.EndsWith(".enc")
                    ? new EncryptedCsvReader(key)
                    : new CsvReader();
                StringBuilder sb = new StringBuilder();
                foreach (string line in readerInterface.GetFileLines(targetFile, 0))
                {
                    // Lines are appended with no separator between them, which works because line
                    // breaks between JSON tokens are only whitespace.
                    sb.Append(line);
                }
                mappings =
                    JsonConvert.DeserializeObject<Modes>(sb.ToString());
                // An empty file makes DeserializeObject return null, so this path can report true
                // while mappings is null.
                return true;
            } catch (Exception)
            {
            }
            // Any exception ends up here, including a failed read, a failed decryption or invalid
            // JSON; mappings is left null.
            return false;
        }

    }

    public class Modes
    {
        public string majorVersion { get; set; }
        public string minorVersion { get; set; }
        /// <summary>
        /// Newtonsoft.Json fills public fields as well as properties, so schemas is read from JSON
        /// like the properties above it.
        /// </summary>
        public Schema[] schemas;
    }

    public class Schema
    {
        public string name { get; set; }
        public string pluginName { get; set; }
        public Field[] fields;
        public Field[] outputFields;
        public Field[] extraSpellItems;
        public Field[] extraEpisodeItems;
        public SortKey[] sortkey;
        public Field[] nonAlgorithmFields;
    }

    public class SortKey
    {
        public string name { get; set; }
        public string type { get; set; }
        public string order { get; set; }
        public int column { get; set; }
        public bool payload { get; set; }
        public bool nonblank { get; set; }
    }
    public class ArrayInfo
    {
        public int minSize { get; set; }
        public int defaultSize { get; set; }
    }

    public class PluginInfo
    {
        public string name { get; set; }
        public string section { get; set; }
        public string friendlyName { get; set; }
    }

    public class Field
    {
        public string name { get; set; }
        public string format { get; set; }
        public bool required { get; set; }
        public List<int> columns { get; set; }
        public bool rdfIgnore { get; set; }
        public string singleSpellNameOverride { get; set; }
        public PluginInfo plugin;
        public string friendlyName { get; set; }
        public string friendlyName1 { get; set; }
        public string value { get; set; }
        public bool disableAutocomplete { get; set; }
        public ArrayInfo array;
        public int RowNo;
    }
}
