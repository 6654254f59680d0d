using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GrouperBatchApi
{
    partial class ReportingModule
    {
        /// <summary>
        /// Writes one grouped spell: a row per record (or per element of the iterator's first
        /// field) to each report that is neither "summary" nor "Calculated", in the columns
        /// Headers names, and adds the spell to every section's counters.
        /// </summary>
        public void Write(Payload pay, JObject reply, RecordDefinition rdf)
        {
            JArray episodes = reply["Episodes"] as JArray ?? new JArray();
            var builder = new StringBuilder(4 * 1024);
            for (int f = 0, len = _reportSchema.reports.Length; f < len; f++)
            {
                ReportFile report = _reportSchema.reports[f];
                if (report.sections != null)
                    foreach (Section section in report.sections)
                        Count(section, reply, episodes);
                if (report.fields == null || report.reportType == "summary" || (report.reportType ?? "").Contains("Calculated"))
                    continue;

                for (int r = 0; r < pay.payloads.Count; r++)
                {
                    string[] record = pay.payloads[r];
                    JObject episode = r < episodes.Count ? episodes[r] as JObject : null;
                    int rows = report.iterator == null ? 1 : ((Lookup(report.iterator[0], reply, episode) as JArray)?.Count ?? 0);
                    for (int j = 0; j < rows; j++)
                    {
                        builder.Clear();
                        foreach (ReportField field in report.fields.Where(t => !t.hidden))
                        {
                            if (field.name == "ClientData")
                                // The sorted file's last column is its RowNo, which the header leaves out too.
                                Append(builder, record.Take(_schema.sortkey == null ? record.Length : record.Length - 1));
                            else if (field.name == "RowNo")
                                Append(builder, new[] { _schema.sortkey == null ? (pay.originalRowNo + r).ToString() : record[record.Length - 1] });
                            else if (field.fields != null && String.IsNullOrEmpty(field.header))
                            {
                                // A group's subfields are the properties of the group's value, or values of their own.
                                JObject group = Element(Lookup(field, reply, episode), j) as JObject;
                                Append(builder, field.fields.Select(s => Text(group != null ? group[s.name] : Element(Lookup(s, reply, episode), j))));
                            }
                            else if (field.maxFields > 0)
                            {
                                JToken value = Lookup(field, reply, episode);
                                JArray slots = value as JArray ?? new JArray(value);
                                Append(builder, Enumerable.Range(0, field.maxFields).Select(i => i < slots.Count ? Text(slots[i]) : ""));
                            }
                            else if (field.source != "rdfconditional" || rdf.GetColumnFromName(field.name) <= 0)
                                Append(builder, new[] { Text(Element(Lookup(field, reply, episode), j)) });
                        }
                        // Each value came with its comma; the row drops the first one.
                        files[f].WriteLine(builder.Length > 0 ? builder.ToString(1, builder.Length - 1) : "");
                    }
                }
            }
        }

        /// <summary>
        /// Appends each value preceded by its comma, blank or not, so a row keeps its columns.
        /// </summary>
        private static void Append(StringBuilder builder, IEnumerable<string> values)
        {
            foreach (string value in values)
                builder.Append(",").Append(value);
        }

        /// <summary>
        /// A field's value: a placeholder's own value, else the output field it names from the
        /// episode or spell part of the reply, else the reply's value of that name.
        /// </summary>
        private JToken Lookup(ReportField field, JObject spell, JObject episode)
        {
            if (field.placeholder)
                return field.value;
            string name = field.outputField?.name ?? field.name;
            string pluginName;
            if (episode != null && _episodeFieldNames.TryGetValue(name, out pluginName))
                return episode[pluginName];
            if (_spellFieldNames.TryGetValue(name, out pluginName))
                return spell[pluginName];
            return episode?[field.name] ?? spell[field.name];
        }

        /// <summary>
        /// The j-th element of an array (null past its end); any other value as it is.
        /// </summary>
        private static JToken Element(JToken value, int j)
        {
            JArray array = value as JArray;
            return array == null ? value : j < array.Count ? array[j] : null;
        }

        private static string Text(JToken value)
        {
            JValue scalar = value as JValue;
            if (value == null || scalar != null)
                return Convert.ToString(scalar?.Value, CultureInfo.InvariantCulture);
            return value.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// A value counts when it is neither blank, false nor 0.
        /// </summary>
        private static bool Counts(JToken value)
        {
            string text = Text(value);
            return text != "" && text != "0" && !text.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds the spell, or each of its episodes when the target is an episode field, to the
        /// section's counters under its key; a counter counts an item when its own value and its
        /// validation field's value count.
        /// </summary>
        private void Count(Section s, JObject spell, JArray episodes)
        {
            bool episodeLevel = String.Equals(s.target.outputField?.plugin?.section, "episode", StringComparison.OrdinalIgnoreCase);
            foreach (JObject item in episodeLevel ? episodes.OfType<JObject>() : new[] { spell })
            {
                JObject episode = episodeLevel ? item : null;
                if (Text(Lookup(s.target, spell, episode)) == "")
                    continue;
                string key = String.Join(",", s.keys.Select(k => Text(Lookup(k, spell, episode))));
                foreach (ReportField counter in s.counts)
                {
                    if (!Counts(Lookup(counter, spell, episode)) || (counter.validationField != null && !Counts(Lookup(counter.validationField, spell, episode))))
                        continue;
                    Counter n;
                    if (!counter.dvalue.TryGetValue(key, out n))
                        counter.dvalue[key] = n = new Counter();
                    n.count++;
                }
            }
        }

        /// <summary>
        /// The count under key of the section's counter called name, 0 when it never counted that
        /// key; a name that is no counter gives the first counter's count.
        /// </summary>
        private string GetCounterValue(string name, ReportField rField, string key, Section s, long count)
        {
            ReportField counter = s.counts.FirstOrDefault(t => t.name == name);
            Counter n;
            if (counter == null)
                return count.ToString();
            return counter.dvalue.TryGetValue(key, out n) ? n.count.ToString() : "0";
        }

        /// <summary>
        /// Writes one row of a summary report's visible fields, in the order of the header row that
        /// Headers writes; a value is the Summary argument the field names, or a placeholder's own
        /// value.
        /// </summary>
        private void ReportSummaryFields(ReportFile rFile, StringBuilder sb, StreamWriter sw, string BatchVersion, string DBVersion, long episodesProcessed, long episodesErrored, long payloadsProcessed, long payloadsErrored, DateTime BatchEndTime, DateTime BatchStartTime, string inputFile, string outputFile, string rdfFile, string tVersion)
        {
            var values = new Dictionary<string, object>
            {
                { "BatchVersion", BatchVersion }, { "DBVersion", DBVersion }, { "tVersion", tVersion },
                { "episodesProcessed", episodesProcessed }, { "episodesErrored", episodesErrored },
                { "payloadsProcessed", payloadsProcessed }, { "payloadsErrored", payloadsErrored },
                { "BatchStartTime", BatchStartTime }, { "BatchEndTime", BatchEndTime }, { "BatchDuration", BatchEndTime - BatchStartTime },
                { "inputFile", inputFile }, { "outputFile", outputFile }, { "rdfFile", rdfFile }
            };
            if (rFile.fields == null)
                return;
            sb.Clear();
            foreach (ReportField field in rFile.fields.Where(t => !t.hidden))
            {
                object value;
                sb.Append(",").Append(field.placeholder ? field.value : values.TryGetValue(field.name, out value) ? value : "");
            }
            sw.WriteLine(sb.Length > 0 ? sb.ToString(1, sb.Length - 1) : "");
        }
    }
}
