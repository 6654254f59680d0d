/*
 * Tests CsvReader's reading and splitting on small temporary files. It also checks that each
 * loader fails in its own way when a plugin folder holds only .enc files.
 */
using System;
using System.IO;
using System.Linq;
using GrouperAutocomplete;
using GrouperCSharpAPI;
using GrouperCSharpAPI.DataFileReader;
using GrouperDescriptions;
using GrouperRdfMappings;
using Xunit;

namespace GrouperTests
{
    public class CsvReaderTests
    {
        [Fact]
        public void ReadsFieldsLinesAndCounts()
        {
            // Three lines: a header, a row whose quoted field holds a comma, and a shorter row.
            var file = Path.Combine(LoadedPlugins.TempDir(), "data.csv");
            File.WriteAllText(file, "h1,h2\na,\"b,c\",d\nx,y\n");
            var reader = new CsvReader();

            // The 1 skips the header line; each row keeps its own field count.
            var fields = reader.GetFileFields(file, 1).ToList();
            Assert.Equal(new[] { "a", "b,c", "d" }, fields[0]);
            Assert.Equal(new[] { "x", "y" }, fields[1]);
            Assert.Equal(2, fields.Count);
            // Starting past the end gives no lines.
            Assert.Empty(reader.GetFileLines(file, 5));
            // The count includes the header line.
            Assert.Equal(3, reader.GetFileLineCount(file));
            // Indices are 0-based over all lines, header included; an index past the end yields
            // null.
            Assert.Equal(new[] { "h1,h2", "x,y", null }, reader.GetFileLinesAtIndex(file, new[] { 0, 2, 7 }));
            Assert.Equal(new[] { "x", "y" }, reader.GetFileFieldsAtIndex(file, new[] { 2 }).Single());
        }

        /// <summary>
        /// With stripping, quotes around a field are removed and a doubled quote pair vanishes, so
        /// "x""y" becomes xy. An empty line gives one empty field.
        /// </summary>
        [Theory]
        [InlineData("a,\"b,c\",d", true, new[] { "a", "b,c", "d" })]
        [InlineData("a,\"b,c\",d", false, new[] { "a", "\"b,c\"", "d" })]
        [InlineData("\"x\"\"y\",", true, new[] { "xy", "" })]
        [InlineData("", true, new[] { "" })]
        public void SplitTextKeepsQuotedSeparators(string line, bool strip, string[] expected)
        {
            Assert.Equal(expected, CsvReader.SplitText(line, ',', '"', strip));
        }

        [Fact]
        public void EncryptedOnlyFilesGiveEachLoadersFailure()
        {
            var dataDir = LoadedPlugins.TempDir();
            var demo = Directory.CreateDirectory(Path.Combine(dataDir, "DEMO")).FullName;
            // Only encrypted names are present, so loading depends on reading them.
            foreach (var name in new[] { "rdfmappings.json.enc", "ValidationLists.csv.enc", "Code.csv.enc" })
                File.WriteAllBytes(Path.Combine(demo, name), new byte[16]);

            var rdf = new RdfMapping(new[] { new PluginManager.PluginElement { Name = "DEMO" } }, dataDir);
            // RdfMapping reports failure as null and AutoCompleteManager as not loaded.
            // DescriptionManager throws an Exception named after the file, with the
            // NotSupportedException from decryption inside.
            Assert.Null(rdf.ResolveModes("DEMO"));
            Assert.False(new AutoCompleteManager(new[] { "DEMO" }, dataDir).IsLoaded());
            var e = Assert.Throws<Exception>(() => new DescriptionManager(new[] { "DEMO" }, dataDir));
            Assert.Equal("codes.csv", e.Message);
            Assert.IsType<NotSupportedException>(e.InnerException);
        }
    }
}
