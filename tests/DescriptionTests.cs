/*
 * Checks description lookup for DEMO codes through several variable names that share code tables.
 * Lookups return null, not an error, for a lowercase code, a code of another kind, a blank code,
 * an unknown variable or the NONE plugin.
 */
using GrouperDescriptions;
using Xunit;

namespace GrouperTests
{
    public class DescriptionTests
    {
        private static readonly DescriptionManager Manager = new DescriptionManager(new[] { "DEMO", "NONE" }, LoadedPlugins.DataDir);

        /// <summary>
        /// Diagnosis and SDiag both read diagnosis codes, and Procedure and DGVP procedure codes.
        /// Lookup is case-sensitive, unlike autocompletion.
        /// </summary>
        [Theory]
        [InlineData("DEMO", "ICD", "A011", "Made-up infection")]
        [InlineData("DEMO", "Diagnosis", "B20", "Made-up condition")]
        [InlineData("DEMO", "SDiag", "C341", "Made-up growth")]
        [InlineData("DEMO", "Procedure", "H011", "Made-up operation")]
        [InlineData("DEMO", "DGVP", "H011", "Made-up operation")]
        [InlineData("DEMO", "HRG", "UZ01Z", "Ungroupable record")]
        [InlineData("DEMO", "SpellSSC", "A01Z", "Made-up group")]
        [InlineData("DEMO", "Diagnosis", "a011", null)]
        [InlineData("DEMO", "Diagnosis", "H011", null)]
        [InlineData("DEMO", "Diagnosis", "", null)]
        [InlineData("DEMO", "Org", "A011", null)]
        [InlineData("NONE", "Diagnosis", "A011", null)]
        public void DescribesCodes(string plugin, string variable, string code, string expected)
        {
            Assert.True(Manager.IsLoaded());
            Assert.Equal(expected, Manager.GetDescription(plugin, variable, code));
        }
    }
}
