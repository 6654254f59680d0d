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
            _manager = plugins.Manager;
        }

        [Fact]
        public void LoadsListsAndGroups()
        {
            var plugin = _manager.ListPlugins().Single();
            Assert.Equal("DEMO", plugin.Name);
            Assert.Equal("JSON", plugin.Protocol);
            var grouper = _manager.GetPlugin("DEMO", plugin.VersionMajor);
            var output = new StringBuilder(1024);
            Assert.Equal(0, grouper.Group(0, @"{""Algorithm"":""SPELL"",""Episodes"":[{""Id"":""1"",""Age"":""40"",""Diagnosis"":[""A011""]}]}", output));
            Assert.Contains(@"""HRG"":""A01Z""", output.ToString());
        }
    }
}
