/*
 * Checks code autocompletion for the DEMO plugin from the shared data folder. It covers prefix
 * matching regardless of case, the result limit, both orderings, and failure for an unknown plugin
 * or variable.
 */
using GrouperAutocomplete;
using Xunit;

namespace GrouperTests
{
    public class AutoCompleteTests
    {
        /// <summary>
        /// One manager serves every case, loaded with DEMO and NONE; lookups against NONE are
        /// expected to fail.
        /// </summary>
        private static readonly AutoCompleteManager Manager = new AutoCompleteManager(new[] { "DEMO", "NONE" }, LoadedPlugins.DataDir);

        /// <summary>
        /// With alphabetical set, results are the codes starting with the search in sorted order,
        /// cut at the limit (limit 2 keeps A011,A012). Without it the lists differ: "A0" gives
        /// A011,A02 rather than A011,A012. A search with no match returns true and an empty list.
        /// </summary>
        [Theory]
        [InlineData("ICD", "a0", 5, true, "A011,A012,A02")]
        [InlineData("Diagnosis", "a0", 2, true, "A011,A012")]
        [InlineData("Diagnosis", "", 2, true, "A011,A012")]
        [InlineData("Diagnosis", "A0", 5, false, "A011,A02")]
        [InlineData("Diagnosis", "", 5, false, "A011,B20,C341")]
        [InlineData("Diagnosis", "", 2, false, "A011,B20")]
        [InlineData("Procedure", "h01", 5, true, "H011,H012")]
        [InlineData("Diagnosis", "Z", 5, true, "")]
        public void CompletesByDepthAndBreadth(string variable, string search, int limit, bool alphabetical, string expected)
        {
            Assert.True(Manager.IsLoaded());
            Assert.True(Manager.AutoComplete("DEMO", variable, search, out var matches, limit, alphabetical));
            Assert.Equal(expected, string.Join(",", matches));
        }

        [Theory]
        [InlineData("NONE", "Diagnosis")]
        [InlineData("DEMO", "HRG")]
        public void UnknownPluginOrVariableFails(string plugin, string variable)
        {
            // On failure the out list is null, not empty.
            Assert.False(Manager.AutoComplete(plugin, variable, "A", out var matches));
            Assert.Null(matches);
        }
    }
}
