/*
 * Checks that the main menu loads the settings and the lifeform database from GameData, and that
 * faulty entries from the BadEntry data end up in XenoDatabase.Problems.
 */
using System.Linq;
using Xunit;

namespace Daltarex.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void MainMenuLoadsSettingsAndDatabaseFromGameData()
        {
            Game.Start();
            Assert.True(XenoDatabase.Loaded);
            Assert.Equal("Kerbin", XenoDatabase.Biospheres["kerbinLife"].body);
            Assert.Same(XenoDatabase.Clades["grazers"], XenoDatabase.Lifeforms["meadowStrider"].parentClade);
            Assert.True(XenoSettings.XenozooEnabled);
            Assert.Empty(XenoDatabase.Problems);
        }

        [Fact]
        public void BadEntriesAreListedAsProblems()
        {
            Game.Start("BadEntry");
            Assert.Contains(XenoDatabase.Problems, p => p.StartsWith("XENO_LIFEFORM without name"));
            // A clade without a biosphere is both reported and left out of the clade table.
            Assert.Contains(XenoDatabase.Problems, p => p == "Clade orphanClade has no biosphere");
            Assert.False(XenoDatabase.Clades.ContainsKey("orphanClade"));
        }
    }
}
