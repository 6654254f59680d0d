using GrouperCSharpAPI.DataFileReader;
using System;
using System.Collections.Generic;
using System.IO;

namespace GrouperDescriptions.PluginLoader
{
    /// <summary>
    /// Loads a plugin's code descriptions list, plain or encrypted.
    /// </summary>
    public static class CodeDescriptionReader
    {
        /// <summary>
        /// Loads a code description list from the plugin's code file.
        /// </summary>
        /// <param name="pluginName">The name of the code plugin to read descriptions from.</param>
        /// <param name="pluginDataDir">The directory path of the loaded plugins.</param>
        /// <param name="trees">A reference to a Dictionary that stores the description lists by variable.</param>
        /// <returns>The indication of whether the code description list was loaded.</returns>
        public static bool Load(string pluginName, string pluginDataDir, out Dictionary<string, Dictionary<string, string>> trees)
        {
            // Decide the code file key and the plugin's directory
            string codeFileKey = pluginName + "<CODE_FILE_KEY_SUFFIX>";
            // Each plugin's files live in a subdirectory named after the plugin itself.
            string pluginDir = Path.Combine(pluginDataDir, pluginName);

            if (Directory.Exists(pluginDir))
            {
                // Search for plugin code lists (encrypted or not)
                string codeList = Path.Combine(pluginDir, "Code.csv");
                // A plain Code.csv takes precedence; the ".enc" file is read only when no plain
                // file exists.
                if (!File.Exists(codeList))
                {
                    if (File.Exists(codeList + ".enc")) codeList = codeList + ".enc";
                    else codeList = null;
                }

                // Load the plugin lists if one was found
                if (codeList != null)
                    return LoadFromCodeList(codeList, codeFileKey, out trees);
            }

            // Callers always receive a non-null, empty dictionary on failure, so the out value can
            // be used without a null check.
            trees = new Dictionary<string, Dictionary<string, string>>();
            return false;
        }

        /// <summary>
        /// Attempts to load a code descriptions list from the given CSV file path.
        /// </summary>
        private static bool LoadFromCodeList(string targetFile, string key, out Dictionary<string, Dictionary<string, string>> lookupDictionary)
        {
            lookupDictionary = new Dictionary<string, Dictionary<string, string>>();

            try
            {
                // Open the list
                CsvReader csv = targetFile.EndsWith(".enc")
                    ? new EncryptedCsvReader(key)
                    : new CsvReader();

                // Column 0 is the variable, column 2 the code and column 3 the description; column
                // 1 is never read.
                foreach (var fields in csv.GetFileFields(targetFile, 0))
                {
                    // Rows with fewer than four fields or a blank variable, code or description
                    // are skipped silently.
                    if (fields.Count >= 4 && !string.IsNullOrWhiteSpace(fields[0]) && !string.IsNullOrWhiteSpace(fields[2]) &&
                        !string.IsNullOrWhiteSpace(fields[3]))
                    {
                        if (!lookupDictionary.ContainsKey(fields[0]))
                            lookupDictionary.Add(fields[0], new Dictionary<string, string>());

                        // A code repeated within one variable makes Add throw, which is rethrown
                        // below and aborts loading the whole file.
                        lookupDictionary[fields[0]].Add(fields[2], fields[3]);
                    }
                }

                // Successfully loaded the lists
                return true;
            }
            catch (Exception ex)
            {
                // Every read or parse failure surfaces as a new exception with the inner one
                // attached, so this method never returns false.
                throw new Exception("codes.csv", ex);
            }
        }
    }
}
