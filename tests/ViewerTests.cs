/*
 * Tests the file viewer. ViewerFunctionControler lists each plugin algorithm as a database, maps
 * its RDF fields to file columns, and hands a chosen row to the single spell process through an
 * IProcessesManager. InputDataFileViewer pages a CSV file and filters rows with wildcard patterns
 * per column, and a new session's header choice follows the saved settings. FileHistory keeps
 * recent files newest first. The fixture's manager and schemas feed the controller, and each data
 * file is written to its own temp folder.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GrouperCSharpAPI.DataFileReader;
using GrouperRdfMappings;
using GrouperSchemaReader.Tools;
using SharedGUIResources.Controllers;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using SharedGUIResources.Viewmodels.Pagination;
using ViewerGUI.Controller;
using ViewerGUI.Viewmodels;
using Xunit;

namespace GrouperTests
{
    public class ViewerTests : IClassFixture<LoadedPlugins>
    {
        private readonly LoadedPlugins _plugins;

        public ViewerTests(LoadedPlugins plugins)
        {
            _plugins = plugins;
        }

        /// <summary>
        /// Records the name and data pack of the last process created from a data pack, so the test
        /// can see what the controller sent; the other members do nothing.
        /// </summary>
        private class Shell : IProcessesManager
        {
            public string Name;
            public Dictionary<string, string> Data;
            public void CreateNewProcess(string processName, string filePath) { }
            public void CreateNewProcess(string processName, Dictionary<string, string> datapack) { Name = processName; Data = datapack; }
            public bool CloseForProcess(BaseProcessVM process) { return true; }
            public string GetPackageVersion() { return null; }
        }

        /// <summary>A header line, then record i (1-based) of 8 columns: "Pi,Si,i,4i,A0i,B0i,C0i,D0i".</summary>
        private static string WriteFile(int records)
        {
            var path = Path.Combine(LoadedPlugins.TempDir(), "input.csv");
            // Record 7, for example, is "P7,S7,7,47,A07,B07,C07,D07"; column 2 holds the record
            // number, which later checks use to see which records a page returned.
            File.WriteAllLines(path, new[] { "PRO,SPELL,EPI,AGE,D1,D2,D3,O1" }.Concat(Enumerable.Range(1, records)
                .Select(i => string.Format("P{0},S{0},{0},4{0},A0{0},B0{0},C0{0},D0{0}", i))));
            return path;
        }

        /// <summary>
        /// Under Mono the controller runs without a data file: loading one JIT-compiles its
        /// MessageBox calls, which need WPF. The file paging is tested on the reader below.
        /// </summary>
        [Fact]
        public void MapsColumnsToDatabaseAndSendsRowToSingleSpell()
        {
            var shell = new Shell();
            var model = new ViewerVM { Session = new ViewerSessionVM() };
            var schemas = PluginManagerToSchemaDictionary.ReadSpellEpisodeSchema(_plugins.Manager);
            // No data file is loaded here; only database and mapping logic runs.
            var controller = new ViewerFunctionControler(shell, model, _plugins.Manager, schemas,
                new RdfMapping(_plugins.Manager.ListPlugins(), LoadedPlugins.DataDir));
            controller.Initialise();

            // DEMO has only SPELL, so one database is listed.
            Assert.Equal("DEMO SPELL", string.Join(";", model.Databases.Select(t => t.Plugin + " " + t.Algorithm)));
            // Without schemas no databases are produced.
            Assert.Empty(PluginManagerToDatabaseVMConverter.Convert(_plugins.Manager, new Dictionary<string, GrouperSchemaReader.SpellEpisode.Schema>()));

            // Choosing a database fills RdfFieldMapping with its fields and their 1-based column
            // numbers.
            model.Session.CurrentDatabase = model.Databases[0];
            Assert.Equal("PROCODET:1 SPELL:2 EPIORDER:3 AGE:4 DIAG_01:5 DIAG_02:6 DIAG_03:7 OPER_01:8 OPER_02:9 ADMIDATE:10",
                string.Join(" ", model.Session.RdfFieldMapping.Select(t => t.FieldName + ":" + t.FieldNumber)));

            // Mapped fields past the row's 8 columns are left out; the single spell page splits the
            // values as CsvReader does, and a value holding a comma stays one value.
            var columns = new[] { "P2", "S2", "2", "42", "A02", "B02", "C02", "D0,2" };
            // Ten fields are mapped but the row has eight columns, so OPER_02 and ADMIDATE are
            // left out of Fields.
            controller.LaunchSingleSpell(new InputFileLineVM { Columns = columns });
            Assert.Equal(SharedGUIResources.Resources.Localisation.Strings.Single_Process_Name, shell.Name);
            Assert.Equal("SPELL", shell.Data["Rdf"]);
            Assert.Equal("PROCODET,SPELL,EPIORDER,AGE,DIAG_01,DIAG_02,DIAG_03,OPER_01", shell.Data["Fields"]);
            // Values is one CSV text; splitting it must give the columns back, keeping "D0,2" as
            // one value.
            Assert.Equal(columns, CsvReader.SplitText(shell.Data["Values"]));
        }

        [Fact]
        public void ReaderPagesAndFiltersRecordsWithWildcards()
        {
            var path = WriteFile(25);
            var reader = new InputDataFileViewer();
            var paging = new Pagination { PageSize = 10 };
            List<InputFileLineVM> page;
            // With no file set, FillBuffer fails, and so does SetFile on a missing path.
            Assert.False(reader.FillBuffer(out page, 10, 0));
            Assert.False(reader.SetFile(path + ".missing", false, null));

            // With headers on, the first line is the header and 25 records remain.
            reader.UseHeaders(true);
            Assert.True(reader.SetFile(path, false, null));
            paging.TotalRecords = reader.LineCount();
            // Last then Next stays on the last page: 25 records at 10 per page give page 3, which
            // holds records 21 to 25.
            paging.Navigate(PageNavigationOperation.Last);
            paging.Navigate(PageNavigationOperation.Next);
            Assert.True(reader.FillBuffer(out page, paging.PageSize, paging.GetLogicalRecordsToSkip()));
            Assert.Equal(new[] { "21", "22", "23", "24", "25" }, page.Select(t => t.Columns[2]));
            // At 20 lines per page the current page becomes 2, which still holds records 21 to 25.
            paging.LinesPerPage = 20;
            paging.Navigate(PageNavigationOperation.UpdateLinesPerPage);
            Assert.Equal(2, paging.CurrentPage);

            // * any run, ? one character, the whole cell only; filters on several columns all apply.
            reader.AddOrUpdateColumnFilter(Filter(4, "A0?"));
            Assert.Equal(9, reader.LineCount());
            // A filter for a column that already has one replaces it, so column 4 keeps a single
            // filter.
            reader.AddOrUpdateColumnFilter(Filter(4, "A0*"));
            // 4? on the age column keeps 41 to 49, which are records 1 to 9; skipping 2 and taking
            // 3 gives records 3, 4 and 5.
            reader.AddOrUpdateColumnFilter(Filter(3, "4?"));
            Assert.Equal(1, reader.GetFilter().Count(t => t.ColumnIndex == 4));
            Assert.True(reader.FillBuffer(out page, 3, 2));
            Assert.Equal(new[] { "3", "4", "5" }, page.Select(t => t.Columns[2]));
            // On column 9, beyond the eight columns, * keeps all 9 records, while ?*, which needs
            // at least one character, leaves none.
            reader.AddOrUpdateColumnFilter(Filter(9, "*"));
            Assert.Equal(9, reader.LineCount());
            reader.AddOrUpdateColumnFilter(Filter(9, "?*"));
            Assert.Equal(0, reader.LineCount());

            // A new file drops the filters unless they are restored; without headers line 1 is a record.
            var restored = reader.GetFilter().Where(t => t.ColumnIndex == 3).ToList();
            reader.UseHeaders(false);
            Assert.True(reader.SetFile(path, false, null));
            // Without headers the header line counts as a record, giving 26; restoring the age
            // filter gives 9 again, because PRO's AGE cell does not match 4?.
            Assert.Equal(26, reader.LineCount());
            Assert.True(reader.SetFile(path, false, restored));
            Assert.Equal(9, reader.LineCount());
            Assert.Equal("PRO", reader.GetHeader()[0]);
        }

        [Fact]
        public void NewSessionReadsTheFileByTheSavedHeaderChoice()
        {
            // Two records are enough, since only the first line read is checked.
            var path = WriteFile(2);
            // ViewerGUI's saved settings (its Settings class is internal).
            var settings = (ApplicationSettingsBase)typeof(ViewerSessionVM).Assembly.GetType("ViewerGUI.Properties.Settings").GetProperty("Default").GetValue(null);
            var saved = settings["UseHeader"];
            try
            {
                foreach (var useHeader in new[] { false, true })
                {
                    settings["UseHeader"] = useHeader;
                    // The page's controller hands the new session's choice to its reader.
                    var reader = new InputDataFileViewer();
                    // A new session takes UseFileHeader from the saved setting; with headers the
                    // first line read is P1, without them it is PRO.
                    reader.UseHeaders(new ViewerSessionVM().UseFileHeader);
                    Assert.True(reader.SetFile(path, false, null));
                    List<InputFileLineVM> page;
                    Assert.True(reader.FillBuffer(out page, 1, 0));
                    Assert.Equal(useHeader ? "P1" : "PRO", page.Single().Columns[0]);
                }
            }
            finally
            {
                settings["UseHeader"] = saved;
            }
        }

        private static InputDataFileViewer.ColumnFilter Filter(int column, string wildcard)
        {
            // The regex comes from the controller's WildcardToRegex, so these tests also cover how
            // it translates the wildcards.
            return new InputDataFileViewer.ColumnFilter
            {
                ColumnIndex = column,
                ToMatch = wildcard,
                FilterRegex = new Regex(ViewerFunctionControler.WildcardToRegex(wildcard))
            };
        }

        [Fact]
        public void FileHistoryPutsNewestFirstOnce()
        {
            var history = new StringCollection { @"C:\a.csv", @"C:\b.csv" };
            // A path that differs only in case replaces the old entry and moves to the front with
            // the new spelling; a new path is then put first.
            FileHistory.AddOrUpdateHistory(history, @"C:\B.csv");
            FileHistory.AddOrUpdateHistory(history, @"C:\c.csv");
            Assert.Equal(new[] { @"C:\c.csv", @"C:\B.csv", @"C:\a.csv" }, history.Cast<string>());
        }
    }
}
