/*
 * Exercises the batch pipeline against the DEMO plugin fixture: the merge sort, RDF loading,
 * cleaning and validation, both BatchProcessor entry points, and database version lookup. Each
 * instance gets its own temporary folder, deleted in Dispose, and Write puts files there. Rdf and
 * Input are public so the command-line tests can reuse them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GrouperBatchApi;
using GrouperDatabaseVersionAPI;
using GrouperRdfMappings;
using GrouperRdfMappings.PluginLoader;
using Xunit;

namespace GrouperTests
{
    public class BatchTests : IClassFixture<LoadedPlugins>, IDisposable
    {
        /// <summary>
        /// Each field line gives name, description and 1-based column. The seventh item lists
        /// characters removed when cleaning, here the dots in diagnosis codes.
        /// </summary>
        public const string Rdf = "COMMA DELIMITED\nPROCODET,Provider,1\nSPELL,Spell,2\nEPIORDER,Order,3\nAGE,Age,4\nDIAG_01,Diagnosis,5,,,,.\nDIAG_02,Diagnosis,6,,,,.\n";
        /// <summary>
        /// A header and three rows. S2's episodes come before S1, and out of EPIORDER order, so the
        /// sort has work to do.
        /// </summary>
        public const string Input = "PROCODET,SPELL,EPIORDER,AGE,DIAG_01,DIAG_02\nRX1,S2,2,61,C34.1,\nRX1,S1,1,45,A01.1,B20\nRX1,S2,1,61,B20,\n";

        private readonly LoadedPlugins _plugins;
        /// <summary>
        /// A fresh folder per test instance, so names such as in.csv or out.csv never clash between
        /// tests.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "BatchTests" + Guid.NewGuid().ToString("N"))).FullName;

        public BatchTests(LoadedPlugins plugins)
        {
            _plugins = plugins;
        }

        public void Dispose()
        {
            // The recursive delete removes the sort output and everything else written here.
            Directory.Delete(_dir, true);
        }

        private string Write(string name, string text)
        {
            string file = Path.Combine(_dir, name);
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// Writes the text to test.rdf and loads it, failing the test if loading fails; later calls
        /// overwrite the same file.
        /// </summary>
        private RecordDefinition LoadRdf(string text)
        {
            var rdf = new RecordDefinition();
            Assert.True(rdf.LoadFromFile(Write("test.rdf", text)));
            return rdf;
        }

        [Fact]
        public void MergeSortSortsChunksKeepingInputOrderOfEqualKeys()
        {
            // KEY drops '-' when cleaned, so "B-" sorts as B.
            var rdf = LoadRdf("ID,Id,1\nKEY,Key,2,,,,-\nN,Number,3\n");
            // Six data rows and one blank line; the expected output has six rows, so the blank
            // line is dropped.
            string input = Write("in.csv", "ID,KEY,N\n1,B,2\n2,A,1\n3,B-,2\n4,C,1\n5,A,9\n\n6,A,10\n");
            string output = Path.Combine(_dir, "out.csv");
            var jobs = new List<string>();
            // KEY sorts as text, then N by numeric value, so 9 comes before 10.
            var keys = new[] { new SortKey { name = "KEY", type = "alpha" }, new SortKey { name = "N", type = "numeric" } };

            // The progress handler records each job name, so both phases can be checked
            // afterwards.
            Assert.True(new MergeSort(rdf).Sort(input, output, true, 2, keys, rdf, (s, e) => jobs.Add(e.JobName), CancellationToken.None, false));
            // Cleaned keys (B- is B), numbers by value, equal keys in input order across chunks, a running RowNo.
            Assert.Equal(new[] { "ID,KEY,N,RowNo", "2,A,1,1", "5,A,9,2", "6,A,10,3", "1,B,2,4", "3,B,2,5", "4,C,1,6" }, File.ReadAllLines(output));
            // Only the output remains: no temporary files named after it are left in the folder.
            Assert.Equal(new[] { output }, Directory.GetFiles(_dir, "out*"));
            Assert.Equal(new[] { "Sort - Split", "Sort - Merge" }, jobs.Distinct());

            // A run with 0 and the last flag set still succeeds with the same first row.
            Assert.True(new MergeSort(rdf).Sort(input, output, true, 0, keys, rdf, null, CancellationToken.None, true));
            Assert.Equal("2,A,1,1", File.ReadLines(output).First());
            // These all fail: a sort key naming no RDF field, an empty input with the header flag
            // off, and a token cancelled before starting.
            Assert.False(new MergeSort(rdf).Sort(input, output, true, 2, new[] { new SortKey { name = "NONE", type = "alpha" } }, rdf, null, CancellationToken.None, false));
            Assert.False(new MergeSort(rdf).Sort(Write("empty.csv", ""), output, false, 2, keys, rdf, null, CancellationToken.None, false));
            Assert.False(new MergeSort(rdf).Sort(input, output, true, 2, keys, rdf, null, new CancellationToken(true), false));

            // Cancelled while splitting or merging, the temporary files are still deleted.
            foreach (string job in new[] { "Sort - Split", "Sort - Merge" })
            {
                var cancel = new CancellationTokenSource();
                // Cancels once the named job reports more than two processed records, so each
                // phase is interrupted partway.
                Assert.False(new MergeSort(rdf).Sort(input, output, true, 2, keys, rdf, (s, e) => { if (e.JobName == job && e.Processed > 2) cancel.Cancel(); }, cancel.Token, false));
                Assert.Equal(new[] { output }, Directory.GetFiles(_dir, "out*"));
            }

            // A picture keeps the characters at A positions; merged chunks are not cleaned again.
            var picture = LoadRdf("ID,Id,1\nKEY,Key,2,,,XA,\n");
            // The input has no header. "xB" keeps only its A position, giving B, and RowNo becomes
            // the third column.
            Assert.True(new MergeSort(picture).Sort(Write("pic.csv", "1,xB\n2,xA\n"), output, false, 1, new[] { new SortKey { name = "KEY", type = "alpha" } }, picture, null, CancellationToken.None, false));
            Assert.Equal(new[] { "2,A,1", "1,B,2" }, File.ReadAllLines(output));
        }

        [Fact]
        public void RecordDefinitionLoadsAndCleans()
        {
            // FREE has no column number.
            var rdf = LoadRdf("COMMA DELIMITED\nCODE,Code,2,,,AAXAA,\nDATE,Date,3,,,,/-\nFREE,Free,\n");
            // GetColumnFromName gives the 1-based column. It gives -1 for a field without a column
            // and 0 for an unknown name.
            Assert.Equal(2, rdf.GetColumnFromName("CODE"));
            Assert.Equal(-1, rdf.GetColumnFromName("FREE"));
            Assert.Equal(0, rdf.GetColumnFromName("NONE"));

            // Index 0 is column 1, which has no entry and stays untouched. CODE is trimmed and
            // reduced by its picture AAXAA to the A positions (AB-12 to AB12). DATE drops '/' and
            // '-'.
            var line = new[] { " x ", " AB-12 ", "2024/01-02" };
            rdf.CleanLine(line);
            Assert.Equal(new[] { " x ", "AB12", "20240102" }, line);
            // The Payload overload leaves this row as it was.
            var pay = new Payload();
            pay.payloads.Add(new[] { "", "A" });
            rdf.CleanLine(pay);
            Assert.Equal(new[] { "", "A" }, pay.payloads[0]);

            // These fail to load: a non-numeric column, a line with too few items, a file holding
            // only the delimiter line, and a missing file.
            foreach (string bad in new[] { "A,a,x\n", "A,a,1\nshort\n", "COMMA DELIMITED\n" })
                Assert.False(new RecordDefinition().LoadFromFile(Write("bad.rdf", bad)));
            Assert.False(new RecordDefinition().LoadFromFile(Path.Combine(_dir, "missing.rdf")));
        }

        [Fact]
        public void RecordDefinitionValidatesAgainstTheSchemesRequiredFields()
        {
            // The DEMO mapping is expected to resolve to exactly one schema.
            var plugin = _plugins.Manager.ListPlugins();
            Schema scheme = new RdfMapping(plugin, LoadedPlugins.DataDir).ResolveModes("DEMO").schemas.Single();
            var minimum = new RecordDefinition();
            // With true, only the fields the scheme requires are loaded; with false, all of them,
            // in the scheme's order.
            minimum.LoadFromSchema(scheme, true);
            Assert.Equal(new[] { "PROCODET", "SPELL", "EPIORDER", "AGE", "DIAG_01" }, minimum.entries.Keys);
            var full = new RecordDefinition();
            full.LoadFromSchema(scheme, false);
            Assert.Equal(new[] { "PROCODET", "SPELL", "EPIORDER", "AGE", "DIAG_01", "DIAG_02", "DIAG_03", "OPER_01", "OPER_02", "ADMIDATE" }, full.entries.Keys);

            string missing;
            // Validate passes when every field of the given definition is present; otherwise it
            // puts the missing field's name in missing. A null definition passes.
            Assert.True(LoadRdf(Rdf).Validate(minimum, out missing));
            Assert.False(LoadRdf(Rdf.Replace("AGE,Age,4\n", "")).Validate(minimum, out missing));
            Assert.Equal("AGE", missing);
            Assert.True(minimum.Validate(null, out missing));
        }

        [Fact]
        public void ProcessFromConfigSortsThenStopsAtTheReportStep()
        {
            // Messages are collected from ErrorEvent so the exact text can be checked.
            var errors = new List<string>();
            var bp = new BatchProcessor();
            bp.ErrorEvent += (s, e) => errors.Add(e.Message);
            var config = new BatchGrouperConfig
            {
                InputFile = Write("in.csv", Input), InputHasHeader = true, RecordDefinitionFile = Write("in.rdf", Rdf),
                OutputFile = Path.Combine(_dir, "out.csv"), Logic = ""
            };

            // A blank logic takes the best fit for the record definition.
            Assert.False(bp.Process(_plugins.Manager, _plugins.Manager.ListPlugins().Single(), config, CancellationToken.None));
            Assert.Equal(new[] { "Report definitions of DEMO SPELL could not be loaded." }, errors);
            // The sort still writes out_Sorted.csv beside the output before processing fails at
            // the report step. Its second line is S1, with the dot removed and RowNo 1.
            Assert.Equal("RX1,S1,1,45,A011,B20,1", File.ReadLines(Path.Combine(_dir, "out_Sorted.csv")).ElementAt(1));

            errors.Clear();
            // An unknown logic fails with only its own message.
            config.Logic = "OTHER";
            Assert.False(bp.Process(_plugins.Manager, _plugins.Manager.ListPlugins().Single(), config, CancellationToken.None));
            Assert.Equal(new[] { "Unknown grouping logic OTHER." }, errors);
        }

        [Fact]
        public void SecondRunSortsByItsOwnRecordDefinitionsColumns()
        {
            var bp = new BatchProcessor();
            // Each setter returns success, and Process without arguments uses what was set.
            bp.setPluginManager(_plugins.Manager, LoadedPlugins.DataDir);
            string output = Path.Combine(_dir, "out.csv");
            Assert.True(bp.setInputFile(Write("in.csv", Input), true) && bp.setRecordDefinitionFile(Write("in.rdf", Rdf)) && bp.setOutputFile(output, true) && bp.setLogic("SPELL"));
            Assert.False(bp.Process());

            // SPELL moves to column 3, where the first run read EPIORDER's column for it.
            Assert.True(bp.setInputFile(Write("in2.csv", "PROCODET,EPIORDER,SPELL,AGE,DIAG_01\nRX1,1,S2,61,B20\nRX1,2,S1,45,A01.1\n"), true)
                && bp.setRecordDefinitionFile(Write("in2.rdf", "PROCODET,Provider,1\nEPIORDER,Order,2\nSPELL,Spell,3\nAGE,Age,4\nDIAG_01,Diagnosis,5,,,,.\n")) && bp.setLogic("SPELL"));
            // The same processor is reused. The sorted file must follow the new RDF's columns,
            // putting S1 first.
            Assert.False(bp.Process());
            Assert.Equal("RX1,2,S1,45,A011,1", File.ReadLines(Path.Combine(_dir, "out_Sorted.csv")).ElementAt(1));
        }

        [Fact]
        public void DatabaseVersionsComeFromEachPluginsDataFolder()
        {
            // DEMO has a version but no pricing version; NONE gives null.
            var manager = new DatabaseVersionManager(new[] { "DEMO", "NONE" }, LoadedPlugins.DataDir);
            Assert.Equal("DEMO made-up data 1.0", manager.GetVersion("DEMO"));
            Assert.Null(manager.GetPricingVersion("DEMO"));
            Assert.Null(manager.GetVersion("NONE"));
        }
    }
}
