using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GrouperCSharpAPI;
using GrouperCSharpAPI.DataFileReader;
using GrouperDatabaseVersionAPI;
using GrouperRdfMappings;
using GrouperRdfMappings.PluginLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GrouperBatchApi
{
    /// <summary>
    /// The files and logic of one batch job, as Process(pm, pe, config, ct) takes them.
    /// </summary>
    public class BatchGrouperConfig
    {
        public string InputFile;
        public bool InputHasHeader;
        public string RecordDefinitionFile;
        public string OutputFile;
        public bool OutputHeader = true;
        public string Logic;
        public string PackageVersion;
    }

    /// <summary>
    /// Groups a delimited file: sorts it by the logic's sort keys, gathers the records of each spell,
    /// groups each spell with the logic module and writes the replies through the logic's report
    /// definitions. Each setter checks its value and says why through ErrorEvent when it fails.
    /// </summary>
    public class BatchProcessor
    {
        public event EventHandler<BatchGrouperErrorArgs> ErrorEvent;
        public event EventHandler<BatchGrouperTimerArgs> TimerEvent;
        public event ProgressHandler ProgressEvent;

        /// <summary>
        /// Records in each sorted chunk of the merge sort.
        /// </summary>
        private const int SortChunkSize = 100000;

        private PluginManager _pm;
        private string _dataDir;
        private RdfMapping _mapping;
        private string _input, _output, _rdfFile, _plugin, _packageVersion;
        private bool _inputHeader, _outputHeader = true;
        private RecordDefinition _rdf;
        private Schema _scheme;
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        public void setPluginManager(PluginManager pm, string pluginDataDir)
        {
            _pm = pm;
            _dataDir = pluginDataDir;
            _mapping = new RdfMapping(pm.ListPlugins(), pluginDataDir);
        }

        /// <summary>
        /// The mapping scheme names of the loaded plugins: the logics a job can use.
        /// </summary>
        public List<string> getLogic()
        {
            return _pm.ListPlugins().SelectMany(p => _mapping.ResolveModes(p.Name)?.schemas ?? new Schema[0]).Select(s => s.name).ToList();
        }

        public bool setInputFile(string file, bool hasHeader)
        {
            _input = file;
            _inputHeader = hasHeader;
            return File.Exists(file) || Fail("Input file {0} does not exist.", file);
        }

        public bool setRecordDefinitionFile(string file)
        {
            _rdfFile = file;
            _rdf = new RecordDefinition();
            return _rdf.LoadFromFile(file) || Fail("Record definition file {0} could not be read.", file);
        }

        public bool setOutputFile(string file, bool header)
        {
            _output = Path.GetFullPath(file);
            _outputHeader = header;
            string dir = Path.GetDirectoryName(_output);
            return Directory.Exists(dir) || Fail("Output folder {0} does not exist.", dir);
        }

        /// <summary>
        /// Picks the plugin and scheme of the logic, or for a blank logic the best fit for the record
        /// definition's field names; fails naming the first required field the record definition lacks.
        /// </summary>
        public bool setLogic(string logic)
        {
            return SetLogic(null, logic);
        }

        private bool SetLogic(string plugin, string logic)
        {
            string best = null;
            if (String.IsNullOrEmpty(logic) && !_mapping.DetermineBestAlgorithm(_rdf.entries.Keys.ToList(), out best, out logic))
                return Fail("No grouping logic fits the record definition.");
            _plugin = plugin ?? best ?? _pm.ListPlugins().Select(p => p.Name).FirstOrDefault(p => _mapping.ResolveModes(p)?.schemas?.Any(s => s.name == logic) == true);
            _scheme = _plugin == null ? null : _mapping.ResolveModes(_plugin)?.schemas?.FirstOrDefault(s => s.name == logic);
            if (_scheme == null)
                return Fail("Unknown grouping logic {0}.", logic);
            var required = new RecordDefinition();
            required.LoadFromSchema(_scheme, true);
            string missing;
            return _rdf.Validate(required, out missing) || Fail("Record definition lacks the field {0} that {1} requires.", missing, logic);
        }

        public void setPackageVerison(string version)
        {
            _packageVersion = version;
        }

        /// <summary>
        /// Run from a console, Ctrl+C cancels the job, which then closes its files and fails.
        /// </summary>
        public void SetConsoleBehaviour()
        {
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                _cancel.Cancel();
            };
        }

        /// <summary>
        /// Passes what the reporting writes to Trace on to ErrorEvent.
        /// </summary>
        public void InitialiseErrorHandlers()
        {
            Trace.Listeners.Add(new ErrorListener { Processor = this });
        }

        private class ErrorListener : TraceListener
        {
            public BatchProcessor Processor;

            public override void Write(string message)
            {
                Processor.Raise(message, ErrorSeverity.Warning);
            }

            public override void WriteLine(string message)
            {
                Write(message);
            }
        }

        public bool Process()
        {
            return Run(_cancel.Token);
        }

        /// <summary>
        /// Sets up the job from config for the plugin pe and runs it until ct is cancelled.
        /// </summary>
        public bool Process(PluginManager pm, PluginManager.PluginElement pe, BatchGrouperConfig config, CancellationToken ct)
        {
            setPluginManager(pm, pm.GetPluginDataDir());
            setPackageVerison(config.PackageVersion);
            return setInputFile(config.InputFile, config.InputHasHeader) && setRecordDefinitionFile(config.RecordDefinitionFile)
                && setOutputFile(config.OutputFile, config.OutputHeader) && SetLogic(pe.Name, config.Logic) && Run(ct);
        }

        /// <summary>
        /// Sorts the input into output_Sorted.csv beside the output (with the header and a RowNo
        /// column), loads the reports, then groups spell by spell and writes the summary.
        /// </summary>
        private bool Run(CancellationToken ct)
        {
            DateTime start = DateTime.Now;
            Stopwatch watch = Stopwatch.StartNew();
            bool sort = _scheme.sortkey != null;
            string sorted = sort ? Path.Combine(Path.GetDirectoryName(_output), Path.GetFileNameWithoutExtension(_output) + "_Sorted.csv") : _input;
            // MergeSort stores each key's column in the keys, so each run hands it keys of its own.
            SortKey[] sortKeys = sort ? _scheme.sortkey.Select(k => new SortKey { name = k.name, type = k.type, order = k.order, column = k.column, payload = k.payload, nonblank = k.nonblank }).ToArray() : null;
            if (sort && !new MergeSort(_rdf).Sort(_input, sorted, _inputHeader, SortChunkSize, sortKeys, _rdf, ProgressEvent, ct, false))
                return Fail("Sorting {0} failed.", _input);
            Timed("Sort", watch);

            var reports = new ReportingModule();
            Func<string, Func<Field, string>, Dictionary<string, string>> names = (section, value) => (_scheme.outputFields ?? new Field[0])
                .Where(f => f.plugin != null && String.Equals(f.plugin.section, section, StringComparison.OrdinalIgnoreCase)).ToDictionary(f => f.name, value);
            if (!reports.GetReport(_plugin, _dataDir) || !reports.SetSchema(_scheme.name)
                || !reports.Map(_scheme, names("episode", f => f.plugin.name), names("episode", f => f.plugin.friendlyName), names("spell", f => f.plugin.name), names("spell", f => f.plugin.friendlyName)))
                return Fail("Report definitions of {0} {1} could not be loaded.", _plugin, _scheme.name);

            try
            {
                reports.Start(_output, _input, sorted, _scheme);
                int major, minor;
                _pm.GetPluginVersion(_plugin, out major, out minor);
                pGrouper grouper = _pm.GetPlugin(_plugin, major);
                var reply = new StringBuilder(64 * 1024);
                var progress = new BatchGrouperProgressArgs { JobName = "Grouping", Total = File.ReadLines(sorted).Count() - (_inputHeader ? 1 : 0) };
                long episodes = 0, episodeErrors = 0, spells = 0, spellErrors = 0;
                string header = null;
                var pay = new Payload();
                // Groups one spell's records and writes the reply.
                void Group()
                {
                    if (!sort)
                        _rdf.CleanLine(pay); // sorting has cleaned the sorted records already
                    if (spells == 0 && _outputHeader)
                        reports.Headers(header, pay, _inputHeader, _scheme, _rdf);
                    string payload = BuildPayload(pay);
                    int capacity;
                    while ((capacity = grouper.Group(minor, payload, reply)) > 0)
                        reply = new StringBuilder(capacity);
                    JObject result = JObject.Parse(reply.ToString());
                    reports.Write(pay, result, _rdf);

                    spells++;
                    episodes += pay.payloads.Count;
                    spellErrors += result["Success"]?.Value<bool>() == false ? 1 : 0;
                    episodeErrors += (result["Episodes"] as JArray ?? new JArray()).Count(e => e["Success"]?.Value<bool>() == false);
                    double percent = 100.0 * episodes / progress.Total;
                    if (percent >= progress.ProcessedPercentage + 1 || episodes == progress.Total)
                    {
                        progress.Processed = episodes;
                        progress.Errors = episodeErrors;
                        progress.ProcessedPercentage = percent;
                        progress.ErrorsPercentage = 100.0 * episodeErrors / episodes;
                        progress.EventTime = DateTime.Now;
                        ProgressEvent?.Invoke(this, progress);
                    }
                    pay.Clear();
                }

                using (var reader = new StreamReader(sorted))
                {
                    header = _inputHeader ? reader.ReadLine() : null;
                    for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        if (ct.IsCancellationRequested)
                        {
                            reports.Cancel();
                            return Fail("Processing was cancelled.");
                        }
                        // Consecutive records whose payload sort keys agree are one spell; a record
                        // with a blank nonblank payload key is a spell of its own.
                        string[] record = CsvReader.SplitText(line).ToArray();
                        List<SortItem> keys = Keys(record);
                        bool alone = _scheme.sortkey != null && _scheme.sortkey.Any(k => k.payload && k.nonblank && String.IsNullOrWhiteSpace(Column(record, k.name)));
                        if (pay.payloads.Count > 0 && (keys.Count == 0 || alone || keys.Where((k, i) => k.CompareTo(pay.sortkey[i]) != 0).Any()))
                            Group();
                        if (pay.payloads.Count == 0)
                        {
                            pay.sortkey.AddRange(keys);
                            pay.originalRowNo = (int)episodes + 1;
                        }
                        pay.payloads.Add(record);
                    }
                    if (pay.payloads.Count > 0)
                        Group();
                }
                Timed("Grouping", watch);
                if (spells == 0 && _outputHeader && header != null)
                    reports.Headers(header, pay, _inputHeader, _scheme, _rdf); // no spell wrote them

                var versions = new DatabaseVersionManager(new[] { _plugin }, _dataDir);
                reports.Summary(_packageVersion, versions.GetVersion(_plugin), episodes, episodeErrors, spells, spellErrors, DateTime.Now, start, _input, _output, _rdfFile, versions.GetPricingVersion(_plugin));
                return reports.Finalise() || Fail("The report files could not be closed.");
            }
            catch (Exception ex)
            {
                reports.Cancel();
                return Fail("Processing failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The record's values of the scheme's payload sort keys: the keys that one spell's records share.
        /// </summary>
        private List<SortItem> Keys(string[] record)
        {
            var keys = new List<SortItem>();
            foreach (SortKey key in (_scheme.sortkey ?? new SortKey[0]).Where(k => k.payload))
                keys.Add(new StringSortItem(Column(record, key.name)));
            return keys;
        }

        /// <summary>
        /// The module's payload for one spell, named by the scheme's plugin-side fields: spell
        /// fields from the first record, episode fields from each record, an array field with one
        /// slot per numbered column the record definition has.
        /// </summary>
        private string BuildPayload(Payload pay)
        {
            var spell = new JObject();
            var episodes = new JArray();
            foreach (string[] record in pay.payloads)
            {
                var episode = new JObject();
                foreach (Field field in _scheme.fields.Where(f => f.plugin != null && !f.rdfIgnore))
                {
                    JToken value = Column(record, field.name);
                    if (field.array != null)
                    {
                        var slots = new JArray();
                        for (int i = 1; _rdf.GetColumnFromName(String.Format(String.IsNullOrEmpty(field.format) ? "{0}_{1:00}" : field.format, field.name, i)) > 0; i++)
                            slots.Add(Column(record, String.Format(String.IsNullOrEmpty(field.format) ? "{0}_{1:00}" : field.format, field.name, i)));
                        value = slots;
                    }
                    if (String.Equals(field.plugin.section, "episode", StringComparison.OrdinalIgnoreCase))
                        episode[field.plugin.name] = value;
                    else if (record == pay.payloads[0])
                        spell[field.plugin.name] = value;
                }
                episodes.Add(episode);
            }
            return new JObject { ["Algorithm"] = _scheme.name, ["Spell"] = spell, ["Episodes"] = episodes }.ToString(Formatting.None);
        }

        /// <summary>
        /// The record's value in the record definition's column for name; blank when it has none.
        /// </summary>
        private string Column(string[] record, string name)
        {
            int column = _rdf.GetColumnFromName(name);
            return column > 0 && column <= record.Length ? record[column - 1] : "";
        }

        private void Timed(string message, Stopwatch watch)
        {
            TimerEvent?.Invoke(this, new BatchGrouperTimerArgs { Message = message, EventTime = DateTime.Now, EventDuration = watch.Elapsed });
            watch.Restart();
        }

        private void Raise(string message, ErrorSeverity severity)
        {
            ErrorEvent?.Invoke(this, new BatchGrouperErrorArgs { Message = message, EventTime = DateTime.Now, Severity = severity });
        }

        private bool Fail(string format, params object[] args)
        {
            Raise(String.Format(format, args), ErrorSeverity.Error);
            return false;
        }
    }
}
