/*
 * Tests RdfReader.LoadRDFDefinition, which turns an RDF text file into a list of field
 * definitions, on one accepted file and a set of rejected ones. The accepted definition is then
 * handed to RdfMapping to confirm that it is valid for DEMO SPELL. Each input is written to its
 * own temp folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GrouperRdfMappings;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using Xunit;

namespace GrouperTests
{
    public class RdfTests : IClassFixture<LoadedPlugins>
    {
        private readonly LoadedPlugins _plugins;

        public RdfTests(LoadedPlugins plugins)
        {
            _plugins = plugins;
        }

        private static string Write(string text)
        {
            // A fresh temp folder for each call keeps the theory cases' files apart.
            var path = Path.Combine(LoadedPlugins.TempDir(), "test.rdf");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ReadsFieldsAndColumnsThatValidateForTheDatabase()
        {
            List<RdfFieldDefinition> definition;
            // The first line names the delimiter; each later line is name, description and column
            // number, and AGE carries extra trailing values.
            Assert.True(RdfReader.LoadRDFDefinition(Write(
                "COMMA DELIMITED\nPROCODET,Provider,1\nSPELL,Spell,2\nEPIORDER,Episode,3\nAGE,Age,4,,,9,1\nDIAG_01,Diagnosis,5\nNOTES,Notes,\n"),
                out definition));
            // A field with an empty number, such as NOTES, gets FieldNumber -1.
            Assert.Equal(new[] { "PROCODET:1", "SPELL:2", "EPIORDER:3", "AGE:4", "DIAG_01:5", "NOTES:-1" },
                definition.Select(t => t.FieldName + ":" + t.FieldNumber));
            var mapping = new RdfMapping(_plugins.Manager.ListPlugins(), LoadedPlugins.DataDir);
            Assert.True(mapping.IsRdfValidForAlgorithm(definition.Select(t => t.FieldName).ToList(), "DEMO", "SPELL"));
        }

        /// <summary>
        /// Each case must fail: a non-numeric column number, a line of only two values, a blank
        /// line after a field, a repeated name, a file with only the delimiter line, and a file
        /// that does not exist.
        /// </summary>
        [Theory]
        [InlineData("AGE,Age,x\n")]
        [InlineData("AGE,Age,1\nDIAG_01,5\n")]
        [InlineData("AGE,Age,1\n\n")]
        [InlineData("AGE,Age,1\nAGE,Age,2\n")]
        [InlineData("COMMA DELIMITED\n")]
        [InlineData(null)]
        public void FailsAsTheBatchReaderDoes(string text)
        {
            List<RdfFieldDefinition> definition;
            // For the null case the path points into an empty temp folder and nothing is written.
            var path = text == null ? Path.Combine(LoadedPlugins.TempDir(), "missing.rdf") : Write(text);
            Assert.False(RdfReader.LoadRDFDefinition(path, out definition));
        }
    }
}
