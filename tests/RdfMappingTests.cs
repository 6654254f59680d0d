/*
 * Checks RdfMapping, built from the fixture's plugin list and data folder, which relates RDF
 * column names to a plugin algorithm's fields. The tests pick the best plugin and algorithm for a
 * set of columns and check validity and fitness scores. They resolve fields both from plugin names
 * to RDF names and back. They also list required, all and non-algorithm fields and ask which
 * fields can be sorted, all for DEMO SPELL.
 */
using System.Linq;
using GrouperRdfMappings;
using Xunit;

namespace GrouperTests
{
    public class RdfMappingTests : IClassFixture<LoadedPlugins>
    {
        /// <summary>
        /// The tests expect this column set to be valid for DEMO SPELL; DIAG_01 and DIAG_02 are
        /// numbered columns of the repeated DIAG field.
        /// </summary>
        private static readonly string[] Full = { "PROCODET", "SPELL", "EPIORDER", "AGE", "DIAG_01", "DIAG_02" };
        private readonly RdfMapping _map;

        public RdfMappingTests(LoadedPlugins plugins)
        {
            // Each test instance builds a new mapping from the manager's current plugin list.
            _map = new RdfMapping(plugins.Manager.ListPlugins(), LoadedPlugins.DataDir);
        }

        [Fact]
        public void FindsBestAlgorithmForColumns()
        {
            // The final true asks for an exact match rather than the best score.
            Assert.True(_map.DetermineBestAlgorithm(Full, out var plugin, out var algorithm, true));
            Assert.Equal(new[] { "DEMO", "SPELL" }, new[] { plugin, algorithm });
            // Three of five required columns score 3 - 2 = 1: found when scored, not when exact.
            var partial = new[] { "PROCODET", "SPELL", "DIAG_01" };
            Assert.True(_map.DetermineBestAlgorithm(partial, out plugin, out algorithm));
            Assert.Equal(new[] { "DEMO", "SPELL" }, new[] { plugin, algorithm });
            // When no algorithm qualifies, the out plugin is null.
            Assert.False(_map.DetermineBestAlgorithm(partial, out plugin, out algorithm, true));
            Assert.Null(plugin);
            // By the same count, two of five score 2 - 3 = -1, so even scoring finds nothing.
            Assert.False(_map.DetermineBestAlgorithm(new[] { "SPELL", "AGE" }, out plugin, out algorithm));
        }

        [Fact]
        public void ChecksValidityAndFitness()
        {
            Assert.True(_map.IsRdfValidForAlgorithm(Full, "DEMO", "SPELL"));
            // Naming the repeated field DIAG without a number makes the set invalid.
            Assert.False(_map.IsRdfValidForAlgorithm(new[] { "PROCODET", "SPELL", "EPIORDER", "AGE", "DIAG" }, "DEMO", "SPELL"));
            // Dropping AGE alone is enough to make the set invalid.
            Assert.False(_map.IsRdfValidForAlgorithm(Full.Where(c => c != "AGE").ToList(), "DEMO", "SPELL"));
            Assert.Equal(5, _map.GetRdfFitnessForAlgorithm(Full, "DEMO", "SPELL"));
            // AGEX is not AGE, so only PROCODET and SPELL match here.
            Assert.Equal(1, _map.GetRdfFitnessForAlgorithm(new[] { "PROCODET", "SPELL", "AGEX" }, "DEMO", "SPELL"));
            // An unknown plugin scores 0 rather than throwing.
            Assert.Equal(0, _map.GetRdfFitnessForAlgorithm(Full, "NONE", "SPELL"));
        }

        [Fact]
        public void ResolvesFields()
        {
            // Plugin to RDF: the bool selects input (true) or output (false) fields, so HRG
            // resolves only as an output and an unknown algorithm gives null.
            Assert.Equal("EPIORDER", _map.ResolveToRdfField("DEMO", "SPELL", "Episode", true, "Id").name);
            Assert.Equal("SPELL", _map.ResolveToRdfField("DEMO", "SPELL", "spell", true, "Id").name);
            Assert.Equal("FCE_HRG", _map.ResolveToRdfField("DEMO", "SPELL", "episode", false, "HRG").name);
            Assert.Null(_map.ResolveToRdfField("DEMO", "SPELL", "episode", true, "HRG"));
            Assert.Null(_map.ResolveToRdfField("DEMO", "OTHER", "episode", true, "Id"));

            // RDF to plugin: with no section, DIAG_02 resolves to its base DIAG entry, while
            // AGE_01 gives null.
            Assert.Equal("DIAG", _map.GetRdfField("DEMO", "SPELL", null, true, "DIAG_02").name);
            // In the SPELL section the SPELL column maps to the plugin's Id field; in the episode
            // section it gives null.
            Assert.Equal("Id", _map.GetRdfField("DEMO", "SPELL", "SPELL", true, "SPELL").plugin.name);
            Assert.Null(_map.GetRdfField("DEMO", "SPELL", "episode", true, "SPELL"));
            Assert.Null(_map.GetRdfField("DEMO", "SPELL", null, true, "AGE_01"));
            Assert.Equal("SpellHRG", _map.GetRdfField("DEMO", "SPELL", null, false, "SpellHRG").name);
        }

        [Fact]
        public void ListsFieldsAndSortKeys()
        {
            // Required fields come back in mapping order, with the repeated field under its base
            // name DIAG.
            Assert.Equal(new[] { "PROCODET", "SPELL", "EPIORDER", "AGE", "DIAG", "LOCALREF" },
                _map.GetRequiredFields("DEMO", "SPELL").Select(f => f.name));
            // GetFields returns eight mapped fields; NOTES is the only one outside the algorithm.
            Assert.Equal(8, _map.GetFields("DEMO", "SPELL").Count());
            Assert.Equal("NOTES", _map.GetNonAlgorithmFields("DEMO", "SPELL").Single().name);
            // An unknown plugin or algorithm gives an empty sequence, not null.
            Assert.Empty(_map.GetFields("NONE", "SPELL"));
            Assert.Empty(_map.GetNonAlgorithmFields("DEMO", "OTHER"));

            Assert.True(_map.IsFieldSortable("DEMO", "SPELL", "PROCODET", true));
            // The bool changes the answer: EPIORDER is not sortable with true but is with false.
            Assert.False(_map.IsFieldSortable("DEMO", "SPELL", "EPIORDER", true));
            Assert.True(_map.IsFieldSortable("DEMO", "SPELL", "EPIORDER", false));
            Assert.False(_map.IsFieldSortable("DEMO", "SPELL", "AGE", false));
        }
    }
}
