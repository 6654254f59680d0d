/*
 * Exercises PluginManager against the DEMO module. The shared LoadedPlugins fixture supplies one
 * initialised manager for listing, version lookup and grouping. Tests that need their own plugin
 * list or an expected failure build a fresh PluginManager over a temp folder. Grouping passes a
 * JSON payload and a StringBuilder whose capacity bounds the reply; the tests expect 0 when the
 * reply fits and the needed capacity otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GrouperCSharpAPI;
using Xunit;

namespace GrouperTests
{
    public class PluginManagerTests : IClassFixture<LoadedPlugins>
    {
        private readonly PluginManager _manager;

        public PluginManagerTests(LoadedPlugins plugins)
        {
            // Every test in the class shares the fixture's manager, so these tests only read from
            // it and never dispose it.
            _manager = plugins.Manager;
        }

        [Fact]
        public void LoadsListsAndGroups()
        {
            // Single() also asserts that exactly one plugin was loaded.
            var plugin = _manager.ListPlugins().Single();
            Assert.Equal("DEMO", plugin.Name);
            Assert.Equal("JSON", plugin.Protocol);
            // The test looks the plugin up by its listed major version instead of a fixed number.
            var grouper = _manager.GetPlugin("DEMO", plugin.VersionMajor);
            var output = new StringBuilder(1024);
            // The payload is one spell with one episode; a zero return means the reply fitted in
            // 1024 characters.
            Assert.Equal(0, grouper.Group(0, @"{""Algorithm"":""SPELL"",""Spell"":{""Id"":""1""},""Episodes"":[{""Id"":""1"",""Provider"":""RX1"",""Age"":""40"",""Diagnosis"":[""A011""]}]}", output));
            Assert.Contains(@"""HRG"":""A01Z""", output.ToString());
        }

        [Fact]
        public void InitialisesFromCommentedListAndDisposes()
        {
            var dir = LoadedPlugins.TempDir();
            File.Copy(Path.Combine(LoadedPlugins.PluginDir, "DEMO_x64.dll"), Path.Combine(dir, "DEMO_x64.dll"));
            // The list holds a leading comment, an empty line, a whitespace-only line, a name
            // padded with spaces and tabs followed by a # note, and an indented comment; only DEMO
            // should be read from it.
            File.WriteAllText(Path.Combine(dir, "plugins.txt"), "# modules\n\n   \n \tDEMO\t# trailing note\n  # indented comment\n");
            var manager = new PluginManager();
            // LastError is the assertion message, so a failed load reports the manager's reason.
            Assert.True(manager.Initialise(dir, LoadedPlugins.DataDir), manager.LastError);
            Assert.Equal("DEMO", manager.ListPlugins().Single().Name);

            Assert.True(manager.GetPluginVersion("DEMO", out var major, out var minor));
            Assert.Equal(new[] { 1, 0 }, new[] { major, minor });
            // An unknown name returns false and sets both out values to -1.
            Assert.False(manager.GetPluginVersion("NONE", out major, out minor));
            Assert.Equal(new[] { -1, -1 }, new[] { major, minor });

            var grouper = manager.GetPlugin("DEMO", 1);
            Assert.NotNull(grouper);
            // A lookup needs the exact major version: DEMO major 2 gives null, as does an unknown
            // name.
            Assert.Null(manager.GetPlugin("DEMO", 2));
            Assert.Null(manager.GetPlugin("NONE", 1));

            // After Dispose the list is empty, and a grouper obtained before it throws when used,
            // so no grouper may outlive its manager.
            manager.Dispose();
            Assert.Empty(manager.ListPlugins());
            Assert.Throws<Exception>(() => grouper.Group(0, "{}", new StringBuilder(1024)));
        }

        [Fact]
        public void InitialiseFailsWithLastError()
        {
            var manager = new PluginManager();
            // An empty folder has no plugins.txt, and the error names that file.
            Assert.False(manager.Initialise(LoadedPlugins.TempDir(), LoadedPlugins.DataDir));
            Assert.Contains("plugins.txt", manager.LastError);

            // The module loads but its data folder (and so schema.json) is missing.
            manager = new PluginManager();
            // The data folder is empty, so Initialise fails as a whole and lists no plugins rather
            // than keeping a partly loaded one.
            Assert.False(manager.Initialise(LoadedPlugins.PluginDir, LoadedPlugins.TempDir()));
            Assert.Contains("failed to initialise", manager.LastError);
            Assert.Empty(manager.ListPlugins());
        }

        [Fact]
        public void SchemaAndGroupReportNeededCapacity()
        {
            var grouper = _manager.GetPlugin("DEMO", 1);
            var schema = new StringBuilder(131072);
            // GetSchema returns false when the buffer is too small: 131072 characters hold the
            // schema but 1024 do not.
            Assert.True(grouper.GetSchema(schema));
            Assert.Contains("SpellEpisode", schema.ToString());
            Assert.False(grouper.GetSchema(new StringBuilder(1024)));

            // Forty episodes make the reply longer than 1024 characters, which forces the capacity
            // path.
            var episodes = Enumerable.Range(1, 40).Select(i => @"{""Id"":""" + i + @""",""Provider"":""RX1"",""Age"":""40"",""Diagnosis"":[""B20""]}");
            var payload = @"{""Algorithm"":""SPELL"",""Spell"":{""Id"":""1""},""Episodes"":[" + string.Join(",", episodes) + "]}";
            var capacity = grouper.Group(0, payload, new StringBuilder(1024));
            Assert.True(capacity > 1024);
            var output = new StringBuilder(capacity);
            Assert.Equal(0, grouper.Group(0, payload, output));
            // The reply is two characters shorter than the reported capacity; a reported 2000
            // would give 1998.
            Assert.Equal(capacity - 2, output.Length);
            Assert.StartsWith(@"{""Success"":true", output.ToString());
        }
    }
}
