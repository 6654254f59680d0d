/*
 * Runs the command-line grouper as a child process under mono and checks its exit code and console
 * output. It covers bad arguments, missing files, missing plugins and a full run. Before every
 * run, each instance writes BatchTests' input and RDF, plus a copy without AGE, into its own
 * temporary folder. {dir} in the arguments is replaced with that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace GrouperTests
{
    /// <summary>
    /// Runs HRGGrouperc.exe (laid beside the test assembly with the stand-ins) under Mono.
    /// </summary>
    public class HRGGroupercTests : IDisposable
    {
        /// <summary>
        /// Unique per instance so test instances don't share files; removed in Dispose.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "HRGGrouperc" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// exeDir lets a test run a copy of the program from another folder; it defaults to the
        /// fixture's directory.
        /// </summary>
        private (int, string) Run(string args, string exeDir = null)
        {
            File.WriteAllText(Path.Combine(_dir, "in.csv"), BatchTests.Input);
            File.WriteAllText(Path.Combine(_dir, "in.rdf"), BatchTests.Rdf);
            File.WriteAllText(Path.Combine(_dir, "short.rdf"), BatchTests.Rdf.Replace("AGE,Age,4\n", ""));
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(exeDir ?? LoadedPlugins.Dir, "HRGGrouperc.exe") + "\" " + args.Replace("{dir}", _dir))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                // All output is read before waiting, so a full pipe cannot block the child while
                // the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>
        /// Codes 0 to 6 cover help and argument errors. Switches may be joined to their value or
        /// written with '/'. The logic value is shown uppercased. Codes 8 to 11 are file and field
        /// problems.
        /// </summary>
        [Theory]
        [InlineData("-?", 0, "The available values are: SPELL")]
        [InlineData("-i {dir}/in.csv -x", 1, "Unknown switch (-x)")]
        [InlineData("extra", 2, "Unknown parameter (extra)")]
        [InlineData("-i {dir}/in.csv -o {dir}/out.csv", 3, "<RecordDefinition FileFile> is blank")]
        [InlineData("-d {dir}/in.rdf -o {dir}/out.csv -i", 4, "<Input File> is blank")]
        [InlineData("-i{dir}/in.csv /D{dir}/in.rdf", 5, "<Output File> is blank")]
        [InlineData("-i {dir}/in.csv -d {dir}/in.rdf -o {dir}/out.csv -l other", 6, "Unknown grouping logic parameter (OTHER)")]
        [InlineData("-i {dir}/in.csv -d {dir}/short.rdf -o {dir}/out.csv -l spell", 8, "lacks the field AGE that SPELL requires")]
        [InlineData("-i {dir}/in.csv -d {dir}/in.rdf -o {dir}/none/out.csv", 9, "Output folder")]
        [InlineData("-i {dir}/in.csv -d {dir}/in.csv -o {dir}/out.csv", 10, "could not be read")]
        [InlineData("-i {dir}/none.csv -d {dir}/in.rdf -o {dir}/out.csv", 11, "none.csv does not exist")]
        public void ArgumentsAndFilesGiveTheirExitCodes(string args, int code, string message)
        {
            var (exit, output) = Run(args);
            Assert.Contains(message, output);
            Assert.Equal(code, exit);
            // The usage block appears exactly when the code is 6 or less.
            Assert.Equal(code <= 6, output.Contains("Command line parameters:"));
        }

        [Fact]
        public void PluginsThatFailToLoadGiveTheUsageAndAFailure()
        {
            // The program without the Plugins folder beside it.
            string bare = Directory.CreateDirectory(Path.Combine(_dir, "bare")).FullName;
            // Copies the Grouper assemblies, the executables with their config files, and
            // Newtonsoft.Json, so plugins.txt is absent.
            foreach (string file in Directory.GetFiles(LoadedPlugins.Dir, "Grouper*.dll").Concat(Directory.GetFiles(LoadedPlugins.Dir, "*.exe*")))
                File.Copy(file, Path.Combine(bare, Path.GetFileName(file)));
            File.Copy(Path.Combine(LoadedPlugins.Dir, "Newtonsoft.Json.dll"), Path.Combine(bare, "Newtonsoft.Json.dll"));

            var (exit, output) = Run("-i {dir}/in.csv -d {dir}/in.rdf -o {dir}/out.csv", bare);
            Assert.Contains("plugins.txt please check installation.", output);
            Assert.Contains("Command line parameters:", output);
            // A plugin failure exits with 7 and still prints the usage.
            Assert.Equal(7, exit);
        }

        [Fact]
        public void FullRunSortsThenStopsAtTheReportStep()
        {
            var (exit, output) = Run("-i {dir}/in.csv -d {dir}/in.rdf -o {dir}/out.csv -h -v");
            // The same code 7 here comes after the sort, with progress lines for both sort phases
            // and the report error.
            Assert.Equal(7, exit);
            foreach (string line in new[] { "Sort - Split records:3 total:3", "Sort - Merge records:3 total:3", "Sort Elapsed time", "Could not find report configuration file", "Report definitions of DEMO SPELL could not be loaded.", "Processing failed." })
                Assert.Contains(line, output);
            // Header gains RowNo; rows are ordered by spell, then episode order, with dots removed
            // from codes.
            Assert.Equal(new[] { "PROCODET,SPELL,EPIORDER,AGE,DIAG_01,DIAG_02,RowNo", "RX1,S1,1,45,A011,B20,1", "RX1,S2,1,61,B20,,2", "RX1,S2,2,61,C341,,3" },
                File.ReadAllLines(Path.Combine(_dir, "out_Sorted.csv")));
        }
    }
}
