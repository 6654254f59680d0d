/*
 * Sorts a large CSV file by one or more key columns with an external merge sort, and defines the
 * record-definition types that map field names to columns and clean field values. MergeSort.Sort
 * counts the input lines, resolves each sort key to a zero-based column and handles the header.
 * Split then reads the input in chunks of at most the record limit, sorts each chunk in memory and
 * writes it to a numbered temporary file. Merge repeatedly takes the smallest head record across
 * those files and writes it to the output with a new sequence number, reporting progress through
 * one shared args object and tracking peak private memory per phase. RecordDefinition loads its
 * entries from a definition file or a schema, and its CleanLine methods trim, filter and strip
 * characters in mapped columns before sort keys are taken.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Dynamic;
using GrouperRdfMappings.PluginLoader;
using System.IO;
using GrouperCSharpAPI.DataFileReader;
using System.Threading;
using System.Diagnostics;

namespace GrouperBatchApi
{
    /// <summary>
    /// Base event data carrying a message and the time it was raised; the timed and progress
    /// variants below add a duration or counts.
    /// </summary>
    public class BatchProcessorEventArgs : EventArgs
    {
        public string Message { get; set; }
        public DateTime eventTime { get; set; }
    }

    public class BatchProcessorTimedEventArgs : BatchProcessorEventArgs
    {
        public TimeSpan eventDuration { get; set; }
    }

    public class BatchProcessorProgressEventArgs : BatchProcessorEventArgs
    {
        public int Count { get; set; }
        public int Total { get; set; }

        public int Errors { get; set; }

    }

    /// <summary>
    /// Error report carrying a message, the time and an ErrorSeverity value.
    /// </summary>
    public class BatchGrouperErrorArgs : EventArgs
    {
        public string Message { get; set; }
        public DateTime EventTime { get; set; }

        public ErrorSeverity Severity { get; set; }
 
    }

    /// <summary>
    /// Args used for reporting the progress
    /// of a batch job to the client
    /// </summary>
    public class BatchGrouperProgressArgs : EventArgs
    {
        public DateTime EventTime { get; set; }
        public long Processed { get; set; }
        public long Total { get; set; }
        public long Errors { get; set; }
        /// <summary>
        /// MergeSort fills this on a 0 to 100 scale and resets it to 0 at the start of each phase,
        /// so it restarts between the split and the merge.
        /// </summary>
        public double ProcessedPercentage { get; set; }
        public double ErrorsPercentage { get; set; }

        public string JobName { get; set; }

    }

    public class BatchGrouperTimerArgs : EventArgs
    {
        public string Message { get; set; }
        public DateTime EventTime { get; set; }
        public TimeSpan EventDuration { get; set; }
    }

    /// <summary>
    /// External sorter built with the record definition used to clean lines. Each call to Sort
    /// stores its arguments in the instance fields below, which Split, Merge and the line readers
    /// share; readLines and writtenLines are never reset, so a second Sort on the same instance
    /// continues their numbering.
    /// </summary>
    class MergeSort
    {
        RecordDefinition _rdf = null;

        /// <summary>
        /// Maximum records per in-memory chunk; Split replaces 0 with the input record count, so
        /// the whole input then forms one chunk.
        /// </summary>
        long sortSize = 0;
        /// <summary>
        /// Input line count, less one when a header is present; it also serves as the progress
        /// total for both phases.
        /// </summary>
        long inputRecords = 0;

        string outputFile = "";

        /// <summary>
        /// Count of accepted input records; each record takes the current value as its row number,
        /// which breaks ties between equal keys in input order.
        /// </summary>
        long readLines = 0;
        /// <summary>
        /// Sequence number appended to each merged output line, starting at 1.
        /// </summary>
        long writtenLines = 0;

        /// <summary>
        /// Keys in priority order; once Sort has resolved them, column is a zero-based index into
        /// the split fields.
        /// </summary>
        SortKey[] sortKey;

        /// <summary>
        /// Highest key column index; GetNextSortItem drops lines that have no field at this index.
        /// </summary>
        int maxSortCol = 0;
        CancellationToken _cancellationToken;

        /// <summary>
        /// A single args object is mutated across both phases and passed on every callback, so a
        /// handler that keeps the reference sees later values.
        /// </summary>
        BatchGrouperProgressArgs _argsP;
        ProgressHandler _progressHandler;

        bool _stripHeader;

        /// <summary>
        /// Peak private memory in bytes during the split and merge phases, sampled at each progress
        /// report and at the end of each phase.
        /// </summary>
        public long MaxRamSort = 0;
        public long MaxRamMerge = 0;

        /// <summary>
        /// Process caches its values, so Refresh is called before each read of PrivateMemorySize64.
        /// </summary>
        Process currentProc;

        public MergeSort(RecordDefinition rdf)
        {
            _rdf = rdf;
            currentProc = Process.GetCurrentProcess();
        }

        /// <summary>
        /// Returns true when the output was written. Returns false when the input is empty, a key
        /// name cannot be resolved, no key lies beyond index 0, the run is cancelled, or any
        /// exception is raised, which is swallowed. A recordlimit of 0 means one chunk. Key names
        /// resolve against the rdf argument, while cleaning uses the definition given to the
        /// constructor.
        /// </summary>
        public bool Sort(
            string input,
            string output,
            bool hasheader,
            int recordlimit,
            SortKey[] sKey,
            RecordDefinition rdf,
            ProgressHandler progressHandler,
            CancellationToken cancellationToken,
            bool stripHeader
            )
        {
            _progressHandler = progressHandler;
            _argsP = new BatchGrouperProgressArgs();
            _cancellationToken = cancellationToken;
            _stripHeader = stripHeader;

            bool retVal = true;

            this.sortKey = sKey;
            this.sortSize = recordlimit;

            this.outputFile = output;

            // 2.  read input file - how many records
            try
            {
                // This count includes the header line, so it is decremented below when hasheader
                // is set. What is left then is the progress total for both phases.
                inputRecords = GetNumInputRecords(input);

                _argsP.JobName = "Sort - Split";

                // An empty input fails before the output file is created; the later failures leave
                // it created.
                if (inputRecords > 0)
                {
                    using (StreamWriter sw = new StreamWriter(output))
                    {
                        using (StreamReader sr = new StreamReader(input))
                        {
                            // A key with a column below 1 is looked up by name; the definition's
                            // columns are one-based, so r - 1 gives the zero-based index, for
                            // example column 4 gives index 3. A key already at 1 or above keeps
                            // its column as the index.
                            for( int i = 0; i<sortKey.Length; i++) 
                            {
                                SortKey  k = sortKey[i];
                                if (k.column < 1)
                                {
                                    int r = rdf.GetColumnFromName(k.name);
                                    if (r < 1)
                                        return false;

                                    k.column = r - 1;
                                }

                                if (k.column > maxSortCol)
                                    maxSortCol = k.column;
                            }

                            // The sort fails unless at least one key resolves to an index above 0.
                            if (maxSortCol == 0 ) 
                                return false;

                            // The header is consumed here, so Split neither counts nor sorts it;
                            // ProcessHeader decides whether it reaches the output.
                            if (hasheader)
                            {
                                ProcessHeader(sr, sw);
                                inputRecords--;
                            }

                            _argsP.Total = inputRecords;
                            // With a header-only file the total is 0, Split reads nothing, and the
                            // output holds only the header line.
                            retVal = Merge(sr, sw);
                        }
                    }
                }
                else
                {
                    retVal = false;
                }

            }
            catch (Exception)
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Runs Split to produce the sorted temporary files, then does a k-way merge: each file
        /// supplies a head record, and the smallest by key fields and then original row is written
        /// and replaced by the next record from the same file. The minimum is found by a linear
        /// scan, so each output line costs one comparison per active file.
        /// </summary>
        private bool Merge(StreamReader sr, StreamWriter sw)
        {
            bool retval = true;
            long curMem = 0;

            List<MergeFile> files = new List<MergeFile>();

            List<Sorting> mergeItems = new List<Sorting>();

            if (Split(sr, files))
            {

                // Collects the chunk data that Split released before the merge opens its readers.
                GC.Collect();

                // now do the merge
                _argsP.JobName = "Sort - Merge";
                _argsP.ProcessedPercentage = 0;

                // open file streams
                for (int f = 0; f < files.Count; f++)
                {
                    MergeFile t = files[f];

                    StreamReader x = new StreamReader(t.name);
                    t.reader = x;

                    // A file whose first line yields no item contributes nothing, though its
                    // reader stays open until cleanup.
                    if (!x.EndOfStream)
                    {
                        Sorting n = GetNextMergeItem(x);
                        if (n != null)
                        {
                            n.fileno = f;
                            mergeItems.Add(n);
                        }
                    }
                }

                long wrote = 0;

                while (mergeItems.Count > 0)
                {
                    Sorting y = mergeItems[0];
                    // Compares fields in key order, then the original row number, matching the
                    // chunk sort in WritePayload so equal keys keep input order. Example: heads
                    // with equal keys at rows 7 and 2 pick row 2.
                    for (int i = 1; i < mergeItems.Count; i++)
                    {
                        Sorting x = mergeItems[i];
                        int v = 0;
                        for (int sc = y.fields.Count, s = 0; s < sc; s++)
                        {
                            v = y.fields[s].CompareTo(x.fields[s]);
                            if (v != 0)
                                break;
                        }

                        if (v == 0)
                            v = y.row.CompareTo(x.row);

                        if (v > 0)
                            y = x;
                    }

                    // remove entry from list
                    mergeItems.Remove(y);

                    // Each file has at most one head in mergeItems; a line that yields no item
                    // ends that file's contribution, and the loop stops once no heads remain.
                    if (!files[y.fileno].reader.EndOfStream)
                    {
                        Sorting n = GetNextMergeItem(files[y.fileno].reader);
                        if (n != null)
                        {
                            n.fileno = y.fileno;
                            mergeItems.Add(n);
                        }
                    }
                    
                    WriteMergedLine(sw, y);

                    if (_cancellationToken.IsCancellationRequested)
                    {
                        // Leaves the loop so the temporary files are closed and deleted below.
                        retval = false;
                        break;
                    }
                    else
                    {
                        wrote++;
                        // Reports when the percentage has grown by at least one point since the
                        // last report, or on the record that equals the total. Example: with 250
                        // records, records 1 and 2 give 0.4% and 0.8%, and record 3 gives 1.2%,
                        // the first report.
                        double p = (double)(100 * wrote) / _argsP.Total;

                        if (p >= _argsP.ProcessedPercentage + 1 || wrote == _argsP.Total)
                        {
                            currentProc.Refresh();
                            curMem = currentProc.PrivateMemorySize64;
                            if (curMem > MaxRamMerge)
                                MaxRamMerge = curMem;

                            _argsP.ProcessedPercentage = p;
                            _argsP.Processed = wrote;
                            _argsP.EventTime = DateTime.Now;

                            if (_progressHandler != null)
                                _progressHandler.Invoke(this, _argsP);
                        }
                    }
                }

                // A last sample catches memory used after the final progress report.
                currentProc.Refresh();
                curMem = currentProc.PrivateMemorySize64;
                if (curMem > MaxRamMerge)
                    MaxRamMerge = curMem;

                // Readers are closed before their temporary files are deleted.
                foreach (var v in files)
                {
                    v.reader.Close();
                    File.Delete(v.name);
                }

                files.Clear();
            }
            else
            {
                // A cancelled split leaves its temporary files unopened; they are deleted here.
                foreach (var v in files)
                    File.Delete(v.name);
                retval = false;
            }

            return retval;
        }
        /// <summary>
        /// Writes the record's fields, which were cleaned during the split and had the temporary
        /// row number removed, followed by the next sequence number. The last column therefore
        /// matches the RowNo header and counts from 1 in sorted order.
        /// </summary>
        public void WriteMergedLine(StreamWriter sw, Sorting s)
        {
            // re-assemble row
            sw.WriteLine("{0},{1}", s.data, ++writtenLines);
        }

        /// <summary>
        /// Main logic here
        /// 1. we read in the files until we've got enough payload 
        /// 2. sort that payload
        /// 3. write it to a sorted file
        /// 4. do 1-3 until no more input
        /// </summary>
        /// <param name="sr"></param>
        /// <returns></returns>
        private bool Split(StreamReader sr, List<MergeFile> files)
        {
            // Returns false only on cancellation. Chunks already written stay in files for Merge
            // to delete, and the chunk in memory at that point is discarded.
            bool retVal = true;

            long curMem = 0;

            // Transaction at any one time
            List<Sorting> payload = new List<Sorting>();

            // 1. read records until we have sortsize or inputrecords

            if (sortSize == 0)
                sortSize = inputRecords;

            // Reset because the same args object later carries the merge percentage.
            _argsP.ProcessedPercentage = 0;

            currentProc.Refresh();

            while (!sr.EndOfStream)
            {
                // if we havent got enough
                if (payload.Count < inputRecords && payload.Count < sortSize)
                {
                    Sorting s = GetNextSortItem(sr);
                    if (s != null)
                    {
                        s.row = ++readLines;
                        payload.Add(s);

                        if (_cancellationToken.IsCancellationRequested)
                        {
                            return false;
                        }
                        else
                        {
                            // Split reports only when the percentage exceeds the last report by
                            // more than one point, while the merge reports at one point or more.
                            double p = (double)(100 * readLines) / _argsP.Total;
                            if (p > _argsP.ProcessedPercentage + 1 || readLines == _argsP.Total)
                            {
                                currentProc.Refresh();
                                curMem = currentProc.PrivateMemorySize64;
                                if (curMem > MaxRamSort)
                                    MaxRamSort = curMem;

                                _argsP.ProcessedPercentage = p;
                                _argsP.Processed = readLines;
                                _argsP.EventTime = DateTime.Now;

                                if (_progressHandler != null)
                                    _progressHandler.Invoke(this, _argsP);
                            }
                        }
                    }
                }

                // A full chunk is sorted, written out and cleared in the same pass. Example: 100
                // records with a limit of 30 give files .m0 to .m3 holding 30, 30, 30 and 10
                // records, the last one written after the loop.
                if (payload.Count >= inputRecords || payload.Count >= sortSize)
                {
                    currentProc.Refresh();
                    curMem = currentProc.PrivateMemorySize64;
                    if (curMem > MaxRamSort)
                        MaxRamSort = curMem;

                    WritePayload(payload, files);
                }
            }

            currentProc.Refresh();
            curMem = currentProc.PrivateMemorySize64;
            if (curMem > MaxRamSort)
                MaxRamSort = curMem;

            // Writes the remaining partial chunk; an empty list writes nothing, so an input that
            // divides evenly adds no empty file.
            WritePayload(payload, files);

            // A completed split ends on a 100% report even when the last threshold check did not
            // fire.
            _argsP.ProcessedPercentage = 100;
            _argsP.Processed = readLines;
            _argsP.EventTime = DateTime.Now;

            if (_progressHandler != null)
                _progressHandler.Invoke(this, _argsP);

            return retVal;
        }

        /// <summary>
        /// Sorts the chunk in place with the same ordering as the merge, writes it to the next
        /// numbered temporary file beside the output and clears the list. Each line holds the
        /// cleaned fields joined by commas plus the row number as a trailing field, which
        /// GetNextMergeItem later splits off.
        /// </summary>
        private void WritePayload(List<Sorting> payload, List<MergeFile> files)
        {
            if (payload.Count > 0)
            {
                // sort the payload
                payload.Sort((x, y) =>
                {
                    int v = 0;
                    for (int sc = x.fields.Count, s = 0; s < sc; s++)
                    {
                        v = x.fields[s].CompareTo(y.fields[s]);
                        if (v != 0)
                            break;
                    }

                    // Row numbers are unique within a sort, so two different records never compare
                    // as equal.
                    if (v == 0)
                        v = x.row.CompareTo(y.row);

                    return v;
                });
                // write out the temporary file 

                MergeFile mf = new MergeFile();
                // The index is the file count before this file is added, so names run .m0.csv,
                // .m1.csv and so on. Example: output out.csv gives out.csv.m0.csv first.
                mf.name = string.Format(this.outputFile + ".m{0}.csv", files.Count);

                using (StreamWriter sw = new StreamWriter(mf.name))
                {
                    files.Add(mf);
                    foreach (var p in payload)
                    {
                        sw.WriteLine("{0},{1}", String.Join(",", p.cleanedData), p.row);
                    }
                }

                payload.Clear();
            }
        }

        /// <summary>
        /// Temporary-file lines are parsed as sort items without cleaning them again, and their
        /// trailing row-number field is dropped from data and kept as the item's row. The rest is
        /// written to the output.
        /// </summary>
        private Sorting GetNextMergeItem(StreamReader sr)
        {
            Sorting s = GetNextSortItem(sr, false);
            if (s != null)
            {
                string[] sx = CsvReader.SplitText(s.data, ',', '"', true).ToArray();
                string[] sy = new string[sx.Length - 1];
                Array.Copy(sx, sy, sx.Length - 1);
                s.data = String.Join(",", sy);
                s.row = long.Parse(sx[sx.Length - 1]);
            }

            return s;
        }
        /// <summary>
        /// Returns null at end of stream, for an empty line, and for a line with no field at
        /// maxSortCol. With clean set, the split fields are cleaned in place before keys are built,
        /// so keys and cleanedData use cleaned values while data keeps the raw line.
        /// </summary>
        private Sorting GetNextSortItem(StreamReader sr, bool clean = true)
        {
            Sorting ret = null;

            string line = sr.ReadLine();
            if (!String.IsNullOrEmpty(line))
            {
                string[] sa = CsvReader.SplitText(line, ',', '"', true).ToArray();
                // Every key reads sa at its column, so a line must reach index maxSortCol to be
                // kept.
                if (sa.Length > maxSortCol)
                {

                    ret = new Sorting();
                    ret.data = line;
                    if (clean)
                        _rdf.CleanLine(sa);

                    ret.fields = new List<SortItem>();
                    foreach (var s in sortKey)
                    {
                        // A key type other than alpha or numeric adds no field, so that key takes
                        // no part in the ordering.
                        switch (s.type)
                        {
                            case "alpha":
                                ret.fields.Add(new StringSortItem(sa[s.column]));
                                break;
                            // Text that does not parse as a 32-bit integer sorts as 0; for
                            // example, an empty field and 12a both compare equal to 0.
                            case "numeric":
                                int num = 0;
                                Int32.TryParse(sa[s.column], out num);
                                ret.fields.Add(new IntSortItem(num));
                                break;
                            default:
                                break;
                        }
                    }

                    ret.cleanedData = sa;

                }
            }

            return ret;
        }
        /// <summary>
        /// Either drops the header or copies it with a RowNo column appended, matching the sequence
        /// number WriteMergedLine adds to each record.
        /// </summary>
        private void ProcessHeader(StreamReader sr, StreamWriter sw)
        {
            // strip out the header row
            if (_stripHeader)
                sr.ReadLine();
            else
                sw.WriteLine("{0},RowNo", sr.ReadLine());
        }

        /// <summary>
        /// Counts every line, blank ones included, while Split skips blank and short lines; with
        /// such lines the merge's wrote == Total check never matches.
        /// </summary>
        private long GetNumInputRecords(string input)
        {
            int iRecords = 0;
            using (StreamReader sr = new StreamReader(input))
            {
                while (!sr.EndOfStream)
                {
                    sr.ReadLine();
                    iRecords++;
                }
                sr.Close();
            }

            return iRecords;
        }

    }

    /// <summary>
    /// A temporary chunk file: WritePayload sets its name, and Merge sets its reader when it opens
    /// the file.
    /// </summary>
    class MergeFile
    {
        public string name;
        public StreamReader reader;
    }

    /// <summary>
    /// Holds rows as field arrays together with a sort key and the original row number;
    /// CleanLine(Payload) cleans every row it holds.
    /// </summary>
    public class Payload
    {
        public List<string[]> payloads = new List<string[]>();
        public List<SortItem> sortkey = new List<SortItem>();

        public int originalRowNo = 0;

        /// <summary>
        /// Clear the payloads
        /// </summary>
        public void Clear()
        {
            payloads.Clear();
            originalRowNo = 0;
            sortkey.Clear();
        }
    }

    /// <summary>
    /// Maps field names to entries whose Column is a one-based position in a split line, or -1 when
    /// unassigned. Name-to-column lookup and field cleaning both go through it.
    /// </summary>
    class RecordDefinition
    {
        public Dictionary<string, RdfEntry> entries = new Dictionary<string, RdfEntry>();

        /// <summary>
        /// Returns 0 for an unknown name and -1 for schema-loaded entries; Sort treats any result
        /// below 1 as a failed key.
        /// </summary>
        public int GetColumnFromName(string name)
        {
            int column = 0;
            if (entries.ContainsKey(name))
            {
                RdfEntry c = entries[name];

                column = c.Column;
            }

            return column;
        }

        public RdfEntry Entry(string name)
        {
            RdfEntry ret = null;

            if (entries.ContainsKey(name))
            {
                ret = entries[name];
            }

            return ret;
        }

        /// <summary>
        /// True when every field name in compare also exists here. At the first missing name in
        /// enumeration order it reports that name through fieldname and returns false; a null
        /// compare passes with an empty fieldname.
        /// </summary>
        public bool Validate(RecordDefinition compare, out string fieldname)
        {
            bool v = true;
            fieldname = "";

            if (compare != null)
            {
                foreach (var s in compare.entries.Keys)
                {
                    if (!entries.ContainsKey(s))
                    {
                        fieldname = s;
                        v = false;
                        break;
                    }
                }
            }

            return v;
        }

        /// <summary>
        /// Load the record definition from the schema (ignore the field if identified as such)
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="minimum">True if we want minimum (i.e. ignore optional fields)</param>
        /// <returns></returns>
        public bool LoadFromSchema(Schema schema, bool minimum)
        {
            // Returns true unless an exception escapes. Every entry gets Column -1 and an empty
            // Picture and Extract, so CleanLine skips it and GetColumnFromName returns -1 for it.
            bool v = true;
            this.entries.Clear();

            if (minimum)
            {
                // minimum records
                foreach (var t in schema.fields)
                {
                    // Minimum mode keeps only required fields not flagged rdfIgnore, and sizes
                    // arrays by minSize.
                    if (t.rdfIgnore || !t.required)
                        continue;

                    if (t.array != null)
                    {
                        // An array field becomes one entry per index from 1, named by the field's
                        // format applied to the name and index, or by default as name_NN; for
                        // example, Diag at index 3 gives Diag_03. These entries use Add without a
                        // check, so a repeated name throws, while a plain field that is already
                        // present is skipped.
                        for (int i = 1; i <= t.array.minSize; i++)
                        {
                            string s = "";

                            if (!String.IsNullOrEmpty(t.format))
                                s = String.Format(t.format, t.name, i);
                            else
                                s = String.Format("{0}_{1:00}", t.name, i);


                            RdfEntry entry = new RdfEntry();
                            entry.Name = s;
                            entry.Description = s;
                            entry.Column = -1;
                            entry.Picture = "";
                            entry.Extract = "";

                            this.entries.Add(entry.Name, entry);

                        }
                    }
                    else
                    {
                        RdfEntry entry = new RdfEntry();
                        entry.Name = t.name;
                        entry.Description = t.name;
                        entry.Column = -1;
                        entry.Picture = "";
                        entry.Extract = "";

                        if ( !this.entries.ContainsKey(entry.Name))
                            this.entries.Add(entry.Name, entry);

                    }
                }
            }
            else
            {
                foreach (var t in schema.fields)
                {
                    if (t.rdfIgnore)
                        continue;

                    if (t.array != null)
                    {
                        // Full mode keeps every field not flagged rdfIgnore and sizes arrays by
                        // defaultSize, with the same naming as minimum mode.
                        for (int i = 1; i <= t.array.defaultSize; i++)
                        { 
                            string s = "";
                            if (!String.IsNullOrEmpty(t.format))
                                s = String.Format(t.format, t.name, i);
                            else
                                s = String.Format("{0}_{1:00}", t.name, i);

                            RdfEntry entry = new RdfEntry();
                            entry.Name = s;
                            entry.Description = s;
                            entry.Column = -1;
                            entry.Picture = "";
                            entry.Extract = "";

                            this.entries.Add(entry.Name, entry);

                        }
                    }
                    else
                    {
                        RdfEntry entry = new RdfEntry();
                        entry.Name = t.name;
                        entry.Description = t.name;
                        entry.Column = -1;
                        entry.Picture = "";
                        entry.Extract = "";

                        if (!this.entries.ContainsKey(entry.Name))
                            this.entries.Add(entry.Name, entry);
                    }
                }
            }

            return v;
        }

        /// <summary>
        /// Reads one entry per line in the order name, description, column, two ignored fields,
        /// picture, extract, using a plain comma split with no quote handling. Returns false on an
        /// unparsable column, a short line other than the COMMA DELIMITED marker, any exception
        /// such as an unreadable file or a duplicate name, or when no entry loads; entries read
        /// before a problem are kept.
        /// </summary>
        public bool LoadFromFile(string file)
        {
            bool v = true;

            this.entries.Clear();

            FileInfo fi = new FileInfo(file);


            try
            {
                using (StreamReader sr = fi.OpenText())
                {
                    while (!sr.EndOfStream)
                    {
                        string text = sr.ReadLine();

                        string[] ss = text.Split(',');
                        if (ss.Length > 2)
                        {
                            RdfEntry s = new RdfEntry();

                            s.Name = ss[0];
                            s.Description = ss[1];
                            int column = -1;
                            // An empty column field leaves Column at -1; a non-numeric one flags
                            // failure but the entry is still added, with Column 0 from the failed
                            // parse.
                            if (!String.IsNullOrEmpty(ss[2]))
                            {
                                if (!Int32.TryParse(ss[2], out column))
                                    v = false;
                            }
                            s.Column = column;

                            // Picture and Extract stay null on a short line; Clean treats null the
                            // same as empty.
                            if (ss.Length > 5)
                                s.Picture = ss[5];

                            if (ss.Length > 6)
                                s.Extract = ss[6];

                            this.entries.Add(s.Name, s);

                        }
                        else
                        {
                            if (!ss.Any() || ss[0] != "COMMA DELIMITED")
                                v = false;
                        }
                    }
                }
            }
            catch
            {
                v = false;
            }

            if (!this.entries.Any())
                v = false;

            return v;
        }
        /// <summary>
        /// For each entry with a positive Column, cleans that one-based column in place in every
        /// row of p; rows too short for that column are left alone.
        /// </summary>
        public void CleanLine(Payload p)
        {
            foreach (RdfEntry rdfEntry in this.entries.Values)
            {
                if (rdfEntry.Column > 0)
                {
                    foreach (string[] sa in p.payloads)
                    {
                        if (rdfEntry.Column <= sa.Length)
                        {
                            string text = this.Clean(sa[rdfEntry.Column - 1], rdfEntry.Picture, rdfEntry.Extract);
                            sa[rdfEntry.Column - 1] = text;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Single-row form that GetNextSortItem calls; it modifies p in place under the same column
        /// rules.
        /// </summary>
        public void CleanLine(string[] p)
        {
            foreach (RdfEntry rdfEntry in this.entries.Values)
            {
                if (rdfEntry.Column > 0 && rdfEntry.Column <= p.Length)
                {
                    string text = this.Clean(p[rdfEntry.Column - 1], rdfEntry.Picture, rdfEntry.Extract);
                    p[rdfEntry.Column - 1] = text;
                }
            }
        }
        /// <summary>
        /// Trims the value, keeps only the characters at positions where Picture has 'A', stopping
        /// at the end of the shorter string, then removes every occurrence of each character in
        /// Extract. Example: ' AB-12 ' with picture AAXAA gives AB12, and '12/05' with extract '/'
        /// gives 1205. Null or empty input is returned unchanged.
        /// </summary>
        private string Clean(string data, string Picture, string Extract)
        {
            string result = data;
            if (!string.IsNullOrEmpty(result))
            {
                result = data.Trim();

                if (!string.IsNullOrEmpty(result))
                {
                    if (!string.IsNullOrEmpty(Picture))
                    {
                        StringBuilder stringBuilder = new StringBuilder(Picture.Length);
                        for (int i = 0; i < Picture.Length; i++)
                        {
                            if (i >= result.Length)
                            {
                                break;
                            }
                            if (Picture[i] == 'A')
                            {
                                stringBuilder.Append(result[i]);
                            }
                        }
                        result = stringBuilder.ToString();
                    }
                    if (!string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(Extract))
                    {
                        string text = Extract;
                        for (int i = 0; i < text.Length; i++)
                        {
                            char c = text[i];
                            if (string.IsNullOrEmpty(result))
                            {
                                break;
                            }
                            result = result.Replace(string.Format("{0}", c), "");
                        }
                    }
                }
            }
            return result;
        }
    }


    /// <summary>
    /// One definition field: Column is one-based, or -1 when unassigned, and Picture and Extract
    /// are the rules Clean applies to that column.
    /// </summary>
    class RdfEntry
    {
        public string Name { get; set; }
        public string Description { get; set; }

        public int Column { get; set; }

        public string Picture { get; set; }

        public string Extract { get; set; }
    }
}
