using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharedGUIResources.Viewmodels;

namespace SharedGUIResources.Tools
{
    /// <summary>
    /// Reads a record definition file in the layout GrouperBatchApi's RecordDefinition.LoadFromFile
    /// reads: a "name,description,column[,,,picture,extract]" line for each field, and optional
    /// "COMMA DELIMITED" lines.
    /// </summary>
    public static class RdfReader
    {
        /// <summary>
        /// Gives each field's name and 1-based column (-1 when blank) in file order. Fails as
        /// LoadFromFile does: a column that doesn't parse, a short line other than
        /// "COMMA DELIMITED", a repeated name, an unreadable file or no fields.
        /// </summary>
        public static bool LoadRDFDefinition(string path, out List<RdfFieldDefinition> definition)
        {
            definition = new List<RdfFieldDefinition>();
            bool valid = true;
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] ss = line.Split(',');
                    if (ss.Length > 2)
                    {
                        int column = -1;
                        if (!String.IsNullOrEmpty(ss[2]) && !Int32.TryParse(ss[2], out column))
                            valid = false;
                        if (definition.Any(t => t.FieldName == ss[0]))
                            return false;
                        definition.Add(new RdfFieldDefinition { FieldName = ss[0], FieldNumber = column });
                    }
                    else if (ss[0] != "COMMA DELIMITED")
                        valid = false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return valid && definition.Any();
        }
    }
}
