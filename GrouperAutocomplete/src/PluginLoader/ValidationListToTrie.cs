/*
 * Builds the autocomplete tries for one plugin from its validation list file. Load finds the
 * plugin's folder and picks the plain CSV file, or its ".enc" copy if the plain one is missing. It
 * then hands the file to LoadFromValidationLists, which puts the second field of each row into a
 * trie named by the first field. When there is no folder or file, Load returns false with an empty
 * dictionary.
 */
using GrouperAutocomplete.Trie;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GrouperAutocomplete.PluginLoader
{
    public static class ValidationListToTrie
    {
        /// <summary>
        /// Make a new Trie tree from the ValidationLists.csv file of a plugin
        /// </summary>
        /// <param name="pluginName"></param>
        /// <param name="pluginDataDir"></param>
        /// <param name="trees">The collection of trees that were loaded for the Plugin</param>
        /// <returns></returns>
        public static bool Load(string pluginName, string pluginDataDir, out Dictionary<string, TrieTree> trees)
        {
            // The key is built from the plugin name and is used only by the reader for encrypted
            // files.
            var key = pluginName + "<KEY_SUFFIX_PLACEHOLDER>";
            var pluginDir = Path.Combine(pluginDataDir, pluginName);

            if (Directory.Exists(pluginDir))
            {
                var filePath = Path.Combine(pluginDir, "ValidationLists.csv");
                // Try encrypted file format instead
                if (!File.Exists(filePath))
                {
                    // The plain CSV wins, so the encrypted copy is read only when
                    // ValidationLists.csv is missing.
                    if (File.Exists(filePath + ".enc"))
                    {
                        filePath += ".enc";
                    }
                    else
                    {
                        // A null path means neither file exists, so control falls through to the
                        // empty result below.
                        filePath = null;
                    }
                }

                if (filePath != null)
                {
                    return LoadFromValidationLists(filePath, key, out trees);
                }
            }

            trees = new Dictionary<string, TrieTree>();
            return false;
        }

        static bool LoadFromValidationLists(string filename, string key, out Dictionary<string, TrieTree> trees)
        {
            trees = new Dictionary<string, TrieTree>();
            try
            {
                GrouperCSharpAPI.DataFileReader.CsvReader reader = null;
                // The reader is chosen by file extension, so the key matters only for ".enc"
                // files.
                if (filename.EndsWith(".enc"))
                {
                    reader = new GrouperCSharpAPI.DataFileReader.EncryptedCsvReader(key);
                }
                else
                {
                    reader = new GrouperCSharpAPI.DataFileReader.CsvReader();
                }

                // Rows with fewer than two fields are skipped. For example, the row "OPCS,A01"
                // adds the word A01 to the "OPCS" trie and creates that trie the first time the
                // name appears.
                foreach (IList<string> line in reader.GetFileFields(filename, 0))
                {
                    if (line.Count >= 2)
                    {
                        if (!trees.ContainsKey(line[0]))
                        {
                            trees.Add(line[0], new TrieTree());
                        }

                        trees[line[0]].AddWord(line[1]);
                    }
                }

                return true;
            }
            catch
            {
                // Any read failure gives false, and trees keeps whatever rows were added before
                // the error.
                return false;
            }
        }
    }
}
