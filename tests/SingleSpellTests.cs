/*
 * Tests the single spell screen's logic without its window. SpellToPayload turns episode view
 * models into the JSON that the DEMO module groups. SingleSpellControler regroups a restored
 * session. An RDF mapping gives a non-algorithm field a blank value. UndoHistory records value
 * changes and named actions under a step limit and groups changes into transactions. Field view
 * models are built as the screen lays them out, with a section and, for repeated fields, an index.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GrouperAutocomplete;
using GrouperDescriptions;
using GrouperRdfMappings;
using GrouperSchemaReader.Models;
using GrouperSchemaReader.Tools;
using Newtonsoft.Json.Linq;
using SharedGUIResources.Viewmodels;
using SingleSpellGUI.Controllers;
using SingleSpellGUI.Services;
using SingleSpellGUI.Viewmodels;
using Xunit;

namespace GrouperTests
{
    public class SingleSpellTests : IClassFixture<LoadedPlugins>
    {
        private readonly LoadedPlugins _plugins;

        public SingleSpellTests(LoadedPlugins plugins)
        {
            _plugins = plugins;
        }

        /// <summary>
        /// Index -1 is used for single-valued fields; repeated fields such as Diagnosis take 0, 1
        /// and so on.
        /// </summary>
        private static SingleSpellFieldVM Field(string name, string value, FieldOwner section = FieldOwner.Episode, int index = -1)
        {
            return new SingleSpellFieldVM { FieldName = name, RdfName = "", Value = value, Section = section, Index = index };
        }

        /// <summary>An episode laid out as the screen builds it, sharing the spell Id.</summary>
        private static SingleEpisodeVM Episode(SingleSpellFieldVM spellId, string id, string provider, string age, string diagnosis)
        {
            var episode = new SingleEpisodeVM(null);
            // Every episode gets the same spell Id object, with Provider before Id; a second
            // Diagnosis and an empty Procedure fill the repeated slots.
            foreach (var field in new[] { spellId, Field("Provider", provider), Field("Id", id), Field("Age", age), Field("Diagnosis", diagnosis, index: 0),
                         Field("Diagnosis", "B20", index: 1), Field("Procedure", "", index: 0) })
                episode.InputFields.Add(field);
            return episode;
        }

        [Fact]
        public void PayloadIsGroupedByTheModuleWithTheProviderInEachEpisode()
        {
            var spellId = Field("Id", "7", FieldOwner.Spell);
            // Episode 1 has no age and episode 3 no provider; episode 2 is complete.
            var episodes = new[] { Episode(spellId, "1", "RX1", "", "C001"), Episode(spellId, "2", "RX1", "40", "A011"), Episode(spellId, "3", "", "40", "B20") };

            // Provider is an episode field, so the payload carries it inside each episode.
            var payload = SpellToPayload.Create("SPELL", new[] { spellId }, episodes);
            var output = new StringBuilder(1024);
            Assert.Equal(0, _plugins.Manager.GetPlugin("DEMO", 1).Group(0, payload, output));

            var reply = JObject.Parse(output.ToString());
            // The shared spell Id becomes the payload's Spell Id.
            Assert.Equal("7", (string)JObject.Parse(payload)["Spell"]["Id"]);
            // Success is false, yet the spell still gets A01Z; the incomplete episodes get UZ01Z
            // and one error each, naming the missing field.
            Assert.False((bool)reply["Success"]);
            Assert.Equal("A01Z", (string)reply["HRG"]);
            Assert.Equal(new[] { "1", "2", "3" }, reply["Episodes"].Select(t => (string)t["Id"]));
            Assert.Equal(new[] { "UZ01Z", "A01Z", "UZ01Z" }, reply["Episodes"].Select(t => (string)t["HRG"]));
            Assert.Equal("Age", (string)reply["Episodes"][0]["Errors"].Single()["Field"]);
            Assert.Equal("Provider", (string)reply["Episodes"][2]["Errors"].Single()["Field"]);
        }

        [Fact]
        public void SpacesAroundTheFirstEpisodesKeyAreNotInconsistentWithItself()
        {
            // A restored session with two spell outputs, so the controller checks the payload keys
            // (PROCODET, SPELL) before grouping.
            var spellId = Field("Id", "7", FieldOwner.Spell);
            // The RDF names tie these fields to the PROCODET and SPELL keys that the controller
            // checks.
            spellId.RdfName = "SPELL";
            // The provider is padded with spaces, which must still count as consistent with
            // itself.
            var episode = Episode(spellId, "1", " RX1 ", "40", "A011");
            // Index 1 is the Provider field, following the order in which Episode adds fields.
            episode.InputFields[1].RdfName = "PROCODET";
            var hrg = Field("HRG", "", FieldOwner.Spell);
            var session = new SingleSpellSessionVM { CurrentDatabase = new DatabaseVM { Plugin = "DEMO", Algorithm = "SPELL" } };
            session.InputSpellFields.Add(spellId);
            session.SubProcesses.Add(episode);
            session.OutputSpellFields.Add(hrg);
            session.OutputSpellFields.Add(Field("Errors", "", FieldOwner.Spell));
            var names = new[] { "DEMO" };
            var controller = new SingleSpellControler(new SingleSpellVM { Session = session }, _plugins.Manager,
                new RdfMapping(_plugins.Manager.ListPlugins(), LoadedPlugins.DataDir), new DescriptionManager(names, LoadedPlugins.DataDir),
                new AutoCompleteManager(names, LoadedPlugins.DataDir), PluginManagerToSchemaDictionary.ReadSpellEpisodeSchema(_plugins.Manager), null);

            // Initialised is called before UpdateGroup; grouping writes the spell's HRG into the
            // hrg field.
            controller.Initialised();
            controller.UpdateGroup();
            Assert.Equal("A01Z", hrg.Value);
        }

        [Fact]
        public void MappingFieldWithoutValueIsBlankNotNull()
        {
            // Built as the screen builds a non-algorithm field (NOTES), whose mapping gives no value;
            // clearing and the HTML export read its value as a string.
            var mapping = new RdfMapping(_plugins.Manager.ListPlugins(), LoadedPlugins.DataDir);
            var extra = mapping.GetNonAlgorithmFields("DEMO", "SPELL").Single();
            // extra.value is passed through unchanged, and the test expects the field to end up
            // with "" rather than null.
            var notes = new SingleSpellFieldVM { RdfName = extra.name, FieldName = extra.name, Value = extra.value, ForceCopy = true };
            Assert.Equal("", notes.Value);
        }

        private static UndoHistory Wired(int limit, List<string> actions, params SingleSpellFieldVM[] fields)
        {
            // The callback records each undone or redone action as "name undo" or "name redo";
            // limit caps how many steps are kept.
            var history = new UndoHistory((name, args, redo) => actions.Add(name + (redo ? " redo" : " undo")), limit);
            foreach (var field in fields)
                field.PropertyValueChanged += (s, e) => history.AddPropertyHistory(s, e.PropertyName, e.OldValue, e.NewValue);
            return history;
        }

        [Fact]
        public void UndoRedoValuesAndActions()
        {
            var actions = new List<string>();
            var field = Field("Age", "");
            var history = Wired(5, actions, field);
            field.Value = "4";
            field.Value = "40";
            history.AddActionHistory("AddEpisode", null);

            // Undo first reverses the AddEpisode action and then the change to 40, leaving 4.
            history.Undo();
            history.Undo();
            Assert.Equal("4", field.Value);
            Assert.True(history.HasRedoHistory());
            history.Redo();
            Assert.Equal("40", field.Value);
            history.Redo();
            Assert.Equal(new[] { "AddEpisode undo", "AddEpisode redo" }, actions);

            history.Undo();
            // A new change after an Undo clears the redo history.
            field.Value = "41";
            Assert.False(history.HasRedoHistory());
        }

        [Fact]
        public void UndoKeepsTheLimitAndUndoesATransactionAsOneStep()
        {
            var age = Field("Age", "");
            var id = Field("Id", "1");
            // With a limit of 2 and three steps (age 1, the transaction, age 3), the first step is
            // dropped, so two Undos return to age 1 and id 1 and no undo remains.
            var history = Wired(2, new List<string>(), age, id);
            age.Value = "1";
            // Changes between StartTransaction and EndTransaction undo and redo as one step.
            history.StartTransaction();
            age.Value = "2";
            id.Value = "2";
            history.EndTransaction();
            age.Value = "3";

            history.Undo();
            history.Undo();
            Assert.Equal(new[] { "1", "1" }, new[] { age.Value, id.Value });
            Assert.False(history.HasUndoHistory());
            history.Redo();
            Assert.Equal(new[] { "2", "2" }, new[] { age.Value, id.Value });
        }
    }
}
