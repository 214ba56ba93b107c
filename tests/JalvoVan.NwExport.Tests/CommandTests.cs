/*
 * Runs the DWG and IFC export commands through Host.Run on models opened by Fixture, inside
 * KeptFile scopes for the licence and settings paths. Each test checks the lines the command
 * reported and the files it wrote.
 */
using System.IO;
using System.Linq;
using JalvoVan.NwExport.Navisworks;
using Xunit;

namespace JalvoVan.NwExport.Tests
{
    /// <summary>The export commands as the host runs them, their dialogs answered as a user would.</summary>
    public class CommandTests
    {
        /// <summary>
        /// Visible part i gets a row-vector translation of 2·i along X. Parts(2, 1), for example,
        /// puts Part 1 at x=2, Part 2 at x=4, and adds one item marked hidden.
        /// </summary>
        static string Parts(int visible, int hidden) => "<item name=\"site.nwd\">" +
            string.Concat(Enumerable.Range(1, visible).Select(i => Fixture.Part("Part " + i, "1 0 0 0 0 1 0 0 0 0 1 0 " + i * 2 + " 0 0 1"))) +
            string.Concat(Enumerable.Range(1, hidden).Select(i => Fixture.Part("Hidden " + i, attrs: "hidden=\"true\""))) + "</item>";

        /// <summary>
        /// Twenty visible parts plus one hidden part export as 20, so hidden items do not count
        /// towards the limit. Twenty-one visible parts are refused, and no file is written.
        /// </summary>
        [Fact]
        public void FreeTier_ExportsTwentyVisibleObjectsAndRefusesTwentyOne()
        {
            using (new Fixture.KeptFile(Fixture.LicencePath))
            using (new Fixture.KeptFile(Fixture.SettingsPath))
            {
                Fixture.Open(Parts(20, 1));
                var path = Path.Combine(Fixture.TempDir(), "twenty.dwg");
                var said = Host.Run(DwgExportCommand.Run, path);
                Assert.True(File.Exists(path));
                Assert.Contains(said, s => s.StartsWith("RSXP: Exported 20 instances"));

                Fixture.Open(Parts(21, 0));
                path = Path.Combine(Fixture.TempDir(), "twentyone.dwg");
                said = Host.Run(DwgExportCommand.Run, path);
                Assert.False(File.Exists(path));
                Assert.Contains(said, s => s.Contains("exports up to 20 objects at a time. This selection has 21."));
            }
        }

        [Fact]
        public void J3_IfcCommandGroupsStoreysByTheLevelSavedInPreferences()
        {
            using (new Fixture.KeptFile(Fixture.LicencePath))
            using (new Fixture.KeptFile(Fixture.SettingsPath))
            {
                // The level property is saved before the command runs, so the command has to read
                // it from the saved settings.
                new RsSettings { LevelProperty = "Element|Level" }.Save();
                Fixture.Open(Fixture.Plant);
                var path = Path.Combine(Fixture.TempDir(), "plant.ifc");

                var said = Host.Run(IfcExportCommand.Run, path);

                // The Plant model gives three parts on levels L1 and L2, which makes one storey
                // per level. Its units give METRE with no prefix ($).
                Assert.Contains(said, s => s.StartsWith("RSXP: Exported 3 parts to IFC."));
                var storeys = Fixture.Lines(path).Where(l => l.Contains("IFCBUILDINGSTOREY(")).ToList();
                Assert.Equal(2, storeys.Count);
                Assert.Contains(storeys, l => l.Contains(",'L1',"));
                Assert.Contains(storeys, l => l.Contains(",'L2',"));
                Assert.Contains("IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.)", File.ReadAllText(path));
            }
        }
    }
}
