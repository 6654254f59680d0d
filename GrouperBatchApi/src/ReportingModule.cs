/*
 * Loads an encrypted report configuration, picks one named report layout from it, binds that
 * layout's fields to the grouper's output schema and writes one CSV file per report. The calls
 * follow an order: GetReport fills _pluginReports, SetSchema picks _reportSchema from it, Map
 * resolves each ReportField's outputField by name, Start opens the report writers and Headers
 * writes their first line. The writer list is shared state whose positions match
 * _reportSchema.reports, which is how Headers pairs each report with its file. Flush, Finalise and
 * Cancel act on every open writer, while Reset drops state without closing anything.
 */
using System;
using GrouperCSharpAPI.DataFileReader;
using System.IO;
using GrouperRdfMappings.PluginLoader;
using Newtonsoft.Json;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace GrouperBatchApi
{
    partial class ReportingModule
    {
        /// <summary>
        /// The layout chosen by SetSchema; Map, Start and Headers all read its reports array and
        /// need it to be set.
        /// </summary>
        ReportsSchema _reportSchema;
        /// <summary>
        /// The whole configuration parsed by GetReport; SetSchema searches it, so SetSchema fails
        /// with a null reference if GetReport has not succeeded.
        /// </summary>
        Reports _pluginReports;
        /// <summary>
        /// One open writer per report, added by Start in the order of _reportSchema.reports, so
        /// files[i] belongs to reports[i].
        /// </summary>
        List<StreamWriter> files = new List<StreamWriter>();

        /// <summary>
        /// Stored by both Map and Start; the caller's schema instance is kept, not copied.
        /// </summary>
        Schema _schema;
        /// <summary>
        /// These four name maps are stored by Map and set back to null by Reset.
        /// </summary>
        Dictionary<string, string> _episodeFieldNames;
        Dictionary<string, string> _episodeFriendlyNames;
        Dictionary<string, string> _spellFieldNames;
        Dictionary<string, string> _spellFriendlyNames;

        /// <summary>
        /// Only forgets references; the writers are removed from the list unclosed, so Finalise or
        /// Cancel must run first if their output matters.
        /// </summary>
        public bool Reset()
        {
            bool ret = true;

            _reportSchema = null;
            _pluginReports = null;
            _schema = null;
            _episodeFieldNames = null;
            _episodeFriendlyNames = null;
            _spellFieldNames = null;
            _spellFriendlyNames = null;
            files.Clear();

            return ret;
        }

        /// <summary>
        /// Closes every writer and ignores any failure, so it always returns true.
        /// </summary>
        public bool Cancel()
        {
            bool ret = true;

            foreach (var file in files)
            {
                try
                {
                    file.Close();
                }
                catch
                {
                }
            }

            return ret;
        }

        /// <summary>
        /// Keeps closing the remaining writers after a failure, and returns false if any single
        /// close threw.
        /// </summary>
        public bool Finalise()
        {
            bool ret = true;

            foreach (var file in files)
            {
                try
                {
                    file.Close();
                }
                catch (Exception)
                {
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// An exception from one writer stops the loop, so the writers after it are not flushed.
        /// </summary>
        public void Flush()
        {
            foreach (var file in files)
            {
                file.Flush();
            }
        }

        /// <summary>
        /// The name maps are stored even when no layout is selected, and the method then returns
        /// false without mapping anything.
        /// </summary>
        public bool Map(Schema schema, Dictionary<string, string> episodeFieldNames, Dictionary<string, string> episodeFriendlyNames, Dictionary<string, string> spellFieldNames, Dictionary<string, string> spellFriendlyNames)
        {
            bool ret = true;

            _schema = schema;
            _episodeFieldNames = episodeFieldNames;
            _episodeFriendlyNames = episodeFriendlyNames;
            _spellFieldNames = spellFieldNames;
            _spellFriendlyNames = spellFriendlyNames;

            if (_reportSchema == null)
                return false;

            // Only entries whose outputField is still null are looked up, so calling Map again
            // keeps earlier bindings, and names with no match in schema.outputFields stay null.
            for (int i = 0, len = _reportSchema.reports.Length; i < len; i++)
            {
                ReportFile report = _reportSchema.reports[i];

                // Map field
                if (report.fields != null)
                {
                    foreach (ReportField field in report.fields )
                    {
                        // Map output
                        if (field.outputField == null)
                        {
                            // The match is an exact, case-sensitive name comparison, and the first
                            // output field with that name wins.
                            foreach (Field outputFields in schema.outputFields)
                            {
                                if (outputFields.name == field.name)
                                {
                                    field.outputField = outputFields;
                                    break;
                                }
                            }
                        }

                        // Map fields
                        if (field.fields != null)
                        {
                            // Subfields are resolved one level deep only; fields nested inside a
                            // subfield are not visited.
                            foreach (ReportField subfield in field.fields)
                            {
                                // Map output
                                if (subfield.outputField == null)
                                {
                                    foreach (Field outputFields in schema.outputFields)
                                    {
                                        if (outputFields.name == subfield.name)
                                        {
                                            subfield.outputField = outputFields;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Map iterator
                    if (report.iterator != null)
                    {
                        // This sits inside the fields check, so iterator entries are resolved only
                        // when the report also has a fields list.
                        foreach (ReportField field in report.iterator)
                        {
                            // Map output
                            if (field.outputField == null)
                            {
                                foreach (Field outputFields in schema.outputFields)
                                {
                                    if (outputFields.name == field.name)
                                    {
                                        field.outputField = outputFields;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Map sections
                if (report.sections != null)
                {
                    // Each section's target, keys and counts are read without null checks, so
                    // every section must supply all three.
                    foreach (Section section in report.sections)
                    {
                        // Map section target
                        if (section.target.outputField == null )
                        {
                            foreach (Field outputFields in schema.outputFields)
                            {
                                if (outputFields.name == section.target.name)
                                {
                                    section.target.outputField = outputFields;
                                    break;
                                }
                            }
                        }

                        // Map section keys
                        foreach (ReportField field in section.keys)
                        {
                            // Map output
                            if (field.outputField == null)
                            {
                                // Keys resolve against output fields by name in the same way as
                                // report fields.
                                foreach (Field outputFields in schema.outputFields)
                                {
                                    if (outputFields.name == field.name)
                                    {
                                        field.outputField = outputFields;
                                        break;
                                    }
                                }
                            }
                        }

                        // Map section counts
                        foreach (ReportField field in section.counts)
                        {
                            // Map output
                            if (field.outputField == null)
                            {
                                // Count fields are resolved first, then their optional validation
                                // field is bound independently.
                                foreach (Field outputFields in schema.outputFields)
                                {
                                    if (outputFields.name == field.name)
                                    {
                                        field.outputField = outputFields;
                                        break;
                                    }
                                }
                            }

                            // Map validation
                            if (field.validationField != null && field.validationField.outputField == null)
                            {
                                // The validation field is only looked up when one is present and
                                // not yet bound.
                                foreach (Field outputFields in schema.outputFields)
                                {
                                    if (outputFields.name == field.validationField.name)
                                    {
                                        field.validationField.outputField = outputFields;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns false and leaves _pluginReports null when no file is found or reading or parsing
        /// throws; the error is only written to Trace.
        /// </summary>
        public bool GetReport(string Name, string Directory)
        {
            bool ret = true;

            // Cleared first so a failed load never leaves a configuration from an earlier call
            // behind.
            _pluginReports = null;

            try
            {
                // The reader's key is derived from the configuration name joined to a fixed
                // suffix.
                var reader = new EncryptedCsvReader(Name + "REPORT_KEY_SUFFIX");

                // For Directory "/cfg" and Name "A" this gives "/cfg/A/reports.csv.enc".
                string file = Directory + Path.DirectorySeparatorChar + Name + Path.DirectorySeparatorChar + "reports.csv.enc";

                if (!File.Exists(file))
                {
                    // The .json.enc file is only tried when the .csv.enc file is missing.
                    file = Directory + Path.DirectorySeparatorChar + Name + Path.DirectorySeparatorChar + "reports.json.enc";

                    if (!File.Exists(file)) { 
                    file = null;
                    }
                }

                if (file != null)
                {
                    var lines = reader.GetFileLines(file, 0);

                    // Both file kinds are decrypted into lines and parsed as JSON, whatever the
                    // extension.
                    string jsonString = string.Join("\n", lines);

                    _pluginReports = JsonConvert.DeserializeObject<Reports>(jsonString);
                }
                else
                {
                    Trace.WriteLine("Could not find report configuration file");
                    ret = false;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("GetReport: " + ex.ToString());
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Needs GetReport to have succeeded first; with no exact name match, false is returned and
        /// the previous _reportSchema stays in place.
        /// </summary>
        public bool SetSchema(string Logic)
        {
            bool ret = false;

            foreach (ReportsSchema schema in _pluginReports.reports)
            {
                if (schema.name == Logic)
                {
                    _reportSchema = schema;
                    ret = true;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Needs SetSchema to have picked a layout first, and writes no headers itself.
        /// </summary>
        public bool Start(string outputFile, string inputfile, string inputfilesort, Schema schema)
        {
            _schema = schema;

            string dir = Path.GetDirectoryName(outputFile);
            // For outputFile "out/run.txt", dir is "out" and fileName is "run", so a report named
            // "main" goes to "out/run_main.csv".
            string fileName = Path.GetFileNameWithoutExtension(outputFile);

            bool ret = true;

            string reportFileName = "";
            StreamWriter reportWriter = null;
            // FileMode.Create truncates any existing file, and FileShare.None keeps other
            // processes from opening it while it is written.
            using (var stream = new FileStream(outputFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using (StreamWriter sw1 = new StreamWriter(stream))
                {
                    // The sorted input file is listed first only when the schema has a sort key.
                    if (schema.sortkey != null)
                        sw1.WriteLine("Output file: {0}", inputfilesort);

                    foreach (var report in _reportSchema.reports)
                    {
                        reportFileName = Path.Combine(dir, fileName + "_" + report.name + ".csv");

                        // These writers stay open after Start returns; they are closed later
                        // through Finalise or Cancel, not by the using blocks.
                        reportWriter = new StreamWriter(new FileStream(reportFileName, FileMode.Create, FileAccess.Write, FileShare.None));

                        if (reportWriter != null)
                        {
                            files.Add(reportWriter);
                        }

                        // The main output file ends up as a list of every file produced, one per
                        // line.
                        sw1.WriteLine("Output file: {0}", reportFileName);
                    }

                    sw1.Close();
                }
            }

            return ret;
        }

        /// <summary>
        /// Writes one header line per report that has a fields list; reports without fields get no
        /// header line at all.
        /// </summary>
        public bool Headers(string header, Payload pay, bool inputFileHeader, Schema mySchema, RecordDefinition rdf)
        {
            bool ret = true;

            var builder = new StringBuilder(32 * 1024);

            for (int i = 0, len = _reportSchema.reports.Length; i < len; i++)
            {
                ReportFile report = _reportSchema.reports[i];
                // Depends on Start having filled files in the same order as the reports.
                StreamWriter file = files[i];

                if (report.fields != null)
                {
                    // Cleared for each report because one builder is reused across all reports.
                    builder.Clear();

                    foreach (ReportField field in report.fields)
                    {
                        // Hidden fields add no header column.
                        if (!field.hidden)
                        {
                            // Subfields are expanded into their own names only when the parent has
                            // no header of its own.
                            if (field.fields != null && String.IsNullOrEmpty(field.header))
                            {
                                foreach (ReportField subfield in field.fields)
                                {
                                    if (builder.Length > 0)
                                        builder.Append(",");
                                    builder.Append(subfield.name);
                                }
                            }
                            else
                            {
                                if (field.name == "ClientData")
                                {
                                    if (inputFileHeader)
                                    {
                                        // The input header is split on commas, with double quotes
                                        // treated as quoting.
                                        var headers = CsvReader.SplitText(header, ',', '"', true).ToArray();

                                        for (int j = 0, lenj = headers.Length; j < lenj; j++)
                                        {
                                            // When the schema has a sort key, the last input
                                            // column is left out of the header.
                                            if (j != (lenj - 1) ||
                                                mySchema.sortkey == null)
                                            {
                                                if (builder.Length > 0)
                                                    builder.Append(",");
                                                builder.Append(headers[j]);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Only the first payload's length sets the number of
                                        // columns.
                                        int payloadLength = pay.payloads[0].Length;
                                        bool isfirst = true;

                                        for (int j = 0; j < payloadLength; j++)
                                        {
                                            if (j != (payloadLength - 1) ||
                                                mySchema.sortkey == null)
                                            {
                                                // Only separators are written, so each client column
                                                // gets an empty name; with three columns, no sort
                                                // key and an empty builder, j=0 adds nothing and j=1
                                                // and j=2 add commas, giving ",," for three blank
                                                // headers.
                                                if (builder.Length > 0 || !isfirst)
                                                    builder.Append(",");
                                                isfirst = false;
                                            }
                                        }
                                    }
                                }
                                else if (field.name == "RowNo")
                                {
                                    if (builder.Length > 0)
                                        builder.Append(",");

                                    if (!String.IsNullOrWhiteSpace(field.header))
                                        builder.Append(field.header);
                                    else
                                        builder.Append("RowNo");
                                }
                                else if (field.maxFields > 0)
                                {
                                    // Repeated columns are numbered from 1; header "Dx" with
                                    // maxFields 3 gives "Dx1,Dx2,Dx3".
                                    for (int j = 0; j < field.maxFields; j++)
                                    {
                                        if (builder.Length > 0)
                                            builder.Append(",");

                                        if (!String.IsNullOrWhiteSpace(field.header))
                                        {
                                            builder.Append(String.Format(field.header + "{0}", (j + 1)));
                                        }
                                        else if (!String.IsNullOrWhiteSpace(field.name))
                                        {
                                            // When both header and name are blank, only the
                                            // separators are written for these columns.
                                            builder.Append(String.Format(field.name + "{0}", (j + 1)));
                                        }
                                    }
                                }
                                else
                                {
                                    bool addIt = true;

                                    // An rdfconditional field is left out when the record
                                    // definition returns a column number above zero for its name.
                                    if (!String.IsNullOrEmpty(field.source) &&
                                        field.source == "rdfconditional" &&
                                        rdf.GetColumnFromName(field.name) > 0)
                                    {
                                        addIt = false;
                                    }

                                    if( addIt )
                                    {
                                        if (builder.Length > 0)
                                            builder.Append(",");

                                        if (!String.IsNullOrWhiteSpace(field.header))
                                            builder.Append(field.header);
                                        else
                                            builder.Append(field.name);
                                    }
                                }
                            }
                        }
                    }

                    // Every header line goes through the report's own writer and stays buffered
                    // until Flush or Finalise.
                    file.WriteLine(builder.ToString());
                }
            }

            return ret;
        }
    }
}
