using System.Collections.Generic;
using GrouperRdfMappings.PluginLoader;
using Newtonsoft.Json;

namespace GrouperBatchApi
{
    /// <summary>
    /// A logic module's report definitions (reports.csv.enc or reports.json.enc): one set of
    /// report files per grouping logic.
    /// </summary>
    class Reports
    {
        public ReportsSchema[] reports;
    }

    /// <summary>
    /// The report files written for the logic called name.
    /// </summary>
    class ReportsSchema
    {
        public string name;
        public ReportFile[] reports;
    }

    /// <summary>
    /// One output file, written as name_report.csv beside the output file. A "summary" report lists
    /// the batch's totals, a report whose type contains "Calculated" writes its sections'
    /// counters, and any other writes a row for each record, or for each element of its
    /// iterator's first field.
    /// </summary>
    class ReportFile
    {
        public string name;
        public string reportType;
        public ReportField[] fields;
        public ReportField[] iterator;
        public Section[] sections;
    }

    /// <summary>
    /// A column of a report. Its value is the output field of the same name (linked by Map), else
    /// the reply's own value of that name; a placeholder writes value, a group writes its
    /// subfields, maxFields spreads an array over numbered columns. In a section, index picks a
    /// field of the counted key, and a counter keeps its counts in dvalue by key.
    /// </summary>
    class ReportField
    {
        public string name;
        public string header;
        public bool hidden;
        public string source;
        public int maxFields;
        public bool placeholder;
        public string value;
        public int index;
        public ReportField[] fields;
        public ReportField validationField;

        [JsonIgnore]
        public Field outputField;
        [JsonIgnore]
        public Dictionary<string, Counter> dvalue = new Dictionary<string, Counter>();
    }

    /// <summary>
    /// Counts the spells or episodes (the section of target's output field) whose target has a
    /// value, by the comma-joined values of keys; Summary writes one line of outputs per key.
    /// </summary>
    class Section
    {
        public ReportField target;
        public ReportField[] keys;
        public ReportField[] counts;
        public ReportField[] outputs;
    }

    class Counter
    {
        public long count;
    }
}
