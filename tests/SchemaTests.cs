/*
 * Tests how plugin schemas are read, both through PluginManagerToSchemaDictionary over the
 * fixture's loaded modules and directly through Schema.Parse. Schema.Parse reads the DEMO schema
 * file and inline JSON. The header's Format chooses the result: SpellTariffEpisode yields
 * TariffAlgorithmSchema modes, and an unknown format yields null. Field flags, limits, owners and
 * directions are checked on the parsed fields.
 */
using System.IO;
using System.Linq;
using GrouperSchemaReader.Models;
using GrouperSchemaReader.SpellEpisode;
using GrouperSchemaReader.Tools;
using Xunit;

namespace GrouperTests
{
    public class SchemaTests : IClassFixture<LoadedPlugins>
    {
        private readonly LoadedPlugins _plugins;

        public SchemaTests(LoadedPlugins plugins)
        {
            _plugins = plugins;
        }

        [Fact]
        public void ReadsSchemasOfLoadedPlugins()
        {
            // The result is keyed by plugin name, then by algorithm name under Algorithms.
            var schemas = PluginManagerToSchemaDictionary.ReadSpellEpisodeSchema(_plugins.Manager);
            var spell = schemas["DEMO"].Algorithms["SPELL"];
            Assert.Single(schemas);
            // The DEMO schema yields the plain algorithm schema, not the tariff subtype.
            Assert.IsNotType<TariffAlgorithmSchema>(spell);
            Assert.Equal(new[] { "Id" }, spell.InputSpellFields.Select(f => f.Name));
        }

        [Fact]
        public void ParsesSpellEpisodeFieldFlags()
        {
            // The file is parsed directly, without a loaded module, to check the flags on each
            // field.
            var spell = Schema.Parse(File.ReadAllText(Path.Combine(LoadedPlugins.DataDir, "DEMO", "schema.json"))).Algorithms["SPELL"];
            Assert.Equal(20, spell.MaxEpisodes);
            var fields = spell.InputEpisodeFields.ToDictionary(f => f.Name);
            Assert.True(fields["Id"].IncrementOnCopy);
            Assert.True(fields["Age"].PersistOnCopy);
            // Diagnosis is required with a limit of 1, while the optional Procedure keeps the
            // LIMIT_UNLIMITED constant.
            Assert.Equal(1, fields["Diagnosis"].RequiredLimit);
            Assert.True(fields["Diagnosis"].Required);
            Assert.False(fields["Procedure"].Required);
            Assert.Equal(GrouperFieldDefinition.LIMIT_UNLIMITED, fields["Procedure"].RequiredLimit);
            Assert.True(fields["Admitted"].IsDate);
            // A field read from InputEpisodeFields has Episode as its owner.
            Assert.Equal(FieldOwner.Episode, fields["Admitted"].Owner);
            Assert.Equal(FieldDirection.Output, spell.OutputSpellFields.Single().Direction);
        }

        [Fact]
        public void ParsesTariffSchemaAndRejectsOtherFormats()
        {
            // The four field lists shared by the inline schema; only InputEpisodeFields holds a
            // field.
            const string Fields = @"""InputSpellFields"":[],""InputEpisodeFields"":[{""Name"":""Id"",""Type"":""string""}],""OutputSpellFields"":[],""OutputEpisodeFields"":[]";
            // A minimal SpellTariffEpisode schema with one mode, T, whose tariff output has one
            // field marked with the lowercase currency key.
            var tariff = Schema.Parse(@"{""SchemaHeader"":{""Format"":""SpellTariffEpisode""},""SpellEpisode"":{""Modes"":[{""Name"":""T"",""Description"":""d"",""MaxEpisodes"":5,
                ""HideSpellOutput"":true,""HideTariffOutput"":true,""EpisodeOutputFieldsTitle"":""Costs"",""OutputTariffFields"":[{""Name"":""Price"",""Type"":""string"",""currency"":true}]," + Fields + "}]}}");
            // IsType both asserts the type and casts, so the tariff-only properties can be read.
            var mode = Assert.IsType<TariffAlgorithmSchema>(tariff.Algorithms["T"]);
            Assert.True(mode.HideTariffOutput);
            Assert.Equal("Costs", mode.OutputEpisodeFieldsTitle);
            var price = mode.OutputTariffFields.Single();
            Assert.True(price.IsCurrency);
            // A field from OutputTariffFields is owned by Tariff, and the currency key sets
            // IsCurrency.
            Assert.Equal(FieldOwner.Tariff, price.Owner);

            // An unknown Format parses to null rather than throwing.
            Assert.Null(Schema.Parse(@"{""SchemaHeader"":{""Format"":""Other""}}"));
        }
    }
}
