/*
 * Runs the exporter's public pieces against small XML models opened as the active Navisworks
 * document, one test at a time. The end-to-end tests read the written DWG listing and diagnostics
 * back as trimmed lines, while the unit tests call the extractor, formatter, level scan, progress
 * wrapper and licence check directly. Any test that touches the settings file, the licence file or
 * the AutoCAD registry key first wraps it in a Fixture keeper, which clears it for the test and
 * puts it back on dispose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using JalvoVan.NwExport.Core;
using JalvoVan.NwExport.Navisworks;
using Microsoft.Win32;
using Xunit;

namespace JalvoVan.NwExport.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Exports every root item of whatever document Fixture.Open last made the main one,
        /// passing null for the two arguments after the options and a token that never cancels.
        /// </summary>
        static ExportRunner.Summary ExportDwg(ExportOptions options, string path)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            return ExportRunner.Export(doc, doc.Models.RootItems.ToList(), path, options, null, null, CancellationToken.None);
        }

        [Fact]
        public void J1_DwgExportWritesTheListingAndDiagnosticsWithTheSavedPreferences()
        {
            // The keeper deletes any existing settings first, so only the Save below decides the
            // preferences.
            using (new Fixture.KeptFile(Fixture.SettingsPath))
            {
                new RsSettings { Units = "millimeters" }.Save();
                Fixture.Open(Fixture.Plant);
                var path = Path.Combine(Fixture.TempDir(), "plant.dwg");

                // The listing's units come out as Millimeters, so DefaultOptions must read the
                // settings saved above.
                var summary = ExportDwg(Ui.DefaultOptions(), path);

                Assert.Equal(3, summary.Instances);
                Assert.Null(summary.SolidMessage);
                var listing = Fixture.Lines(path);
                Assert.Contains("UNITS Millimeters", listing);
                // Pumps carries color "0 0 1" and Tanks gets the Tank part's "1 0 0", so each 0..1
                // component is scaled to 0..255.
                Assert.Contains("LAYER Pumps color=0,0,255", listing);   // layers from the selection tree
                Assert.Contains("LAYER Tanks color=255,0,0", listing);
                // The attribute name is the category and property joined by an underscore and
                // upper-cased.
                Assert.Contains("ATTRIB ELEMENT_TAG=P-2", listing);
                Assert.Equal(3, listing.Count(l => l.StartsWith("INSERT ")));
                var diagnostics = Fixture.Lines(summary.DiagnosticsPath);
                // One header line plus one row for each of the three parts.
                Assert.Equal(4, diagnostics.Length);
                Assert.StartsWith("\"site.nwd/Pumps/Pump 1\",\"Pump 1\",\"Pumps\",4,", diagnostics[1]);
            }
        }

        [Fact]
        public void J2_SolidExportFallsBackWithoutAutoCadAndRunsTheRegisteredStandIn()
        {
            // The keeper removes the product key, and any parents it leaves empty, so detection
            // has to fail at first.
            using (new Fixture.KeptAutoCadKey())
            {
                Assert.False(SolidConverter.IsAvailable);
                Assert.Contains("not found", SolidConverter.StatusText());

                // Pointing AcadLocation at the test binaries' folder is all it takes for the
                // converter to report itself available.
                using (var key = Registry.LocalMachine.CreateSubKey(Fixture.KeptAutoCadKey.Product))
                    key.SetValue("AcadLocation", AppDomain.CurrentDomain.BaseDirectory);
                Assert.True(SolidConverter.IsAvailable);
                Assert.Equal("AutoCAD 2026 found: solid export is available.", SolidConverter.StatusText());

                Fixture.Open(Fixture.Plant);
                var path = Path.Combine(Fixture.TempDir(), "plant.dwg");
                var options = new ExportOptions { UseBlocks = true, ConvertToSolids = true, ExplodeToLoose = true };

                var summary = ExportDwg(options, path);

                Assert.StartsWith("AutoCAD 2026 processed the DWG (exit code 0).", summary.SolidMessage);
                Assert.Contains("(1 of 3 parts were watertight enough", summary.SolidMessage);
                // Once the run ends, no working file whose name contains ".solid" may be left
                // beside the DWG.
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path), "*.solid*"));
            }
        }

        /// <summary>
        /// Opens the items as the main document and extracts every root item with the given
        /// options.
        /// </summary>
        static ExportModel Extract(ExportOptions options, string items)
        {
            var doc = Fixture.Open(items);
            return new ModelExtractor(options).Extract(doc, doc.Models.RootItems.ToList());
        }

        [Fact]
        public void ModelExtractor_DropsAPlacedDuplicateAndWeldsSeveralFragmentsIntoOnePart()
        {
            const string tri = "<triangle>0 0 0 1 0 0 0 1 0</triangle>";
            const string at5 = "1 0 0 0 0 1 0 0 0 0 1 0 5 0 0 1", at9 = "1 0 0 0 0 1 0 0 0 0 1 0 9 0 0 1";
            // Twice holds the same triangle twice at one placement; Pair holds it once at identity
            // and once moved 9 along x.
            var model = Extract(new ExportOptions(),
                "<item name=\"site.nwd\">" +
                "<item name=\"Twice\"><fragment matrix=\"" + at5 + "\">" + tri + "</fragment><fragment matrix=\"" + at5 + "\">" + tri + "</fragment></item>" +
                "<item name=\"Pair\"><fragment>" + tri + "</fragment><fragment matrix=\"" + at9 + "\">" + tri + "</fragment></item></item>");

            Assert.Equal(2, model.Instances.Count);
            var twice = model.Instances[0];
            // Element 12 is the x translation, so the kept fragment still sits at x = 5.
            Assert.Equal(5, twice.LocalToWorld[12]);              // one fragment kept, at its placement
            Assert.Single(twice.Definition.Triangles);
            var pair = model.Instances[1];
            Assert.Equal(0, pair.LocalToWorld[12]);               // welded in world space, placed at identity
            Assert.Equal(6, pair.Definition.Vertices.Count);
            // Pair's vertex (1,0,0) moved by 9 lands at x = 10, which shows the welding happened
            // in world coordinates.
            Assert.Contains(pair.Definition.Vertices, v => v[0] == 10 && v[1] == 0);
        }

        [Fact]
        public void ModelExtractor_LayersFollowTheChosenStrategy()
        {
            // Adds a search set matching Level = L1, so the two pumps fall in a search set and the
            // tank only in the explicit Storage set.
            string Layers(LayerStrategy strategy) => string.Join(",", Extract(new ExportOptions { Layers = strategy },
                Fixture.Plant + "<selectionset name=\"On L1\" category=\"Element\" property=\"Level\" value=\"L1\"/>")
                .Instances.Select(i => i.Layer));

            Assert.Equal("Pumps,Pumps,Tanks", Layers(LayerStrategy.FromSelectionTree));
            Assert.Equal("Pumps,Pumps,Tanks", Layers(LayerStrategy.ByParent));
            Assert.Equal("On L1,On L1,Storage", Layers(LayerStrategy.BySelectionSet));   // a search set, then explicit members
        }

        [Fact]
        public void ModelExtractor_ReadsTheLevelPropertyAndFiltersSmallItems()
        {
            // The category and property names differ in case from the model's "Element" and
            // "Level", so the match is case-insensitive here.
            var model = Extract(new ExportOptions { LevelCategory = "element", LevelProperty = "LEVEL", MinimumItemSize = 2 },
                "<item name=\"site.nwd\">" + Fixture.Part("Small", inner: Fixture.Property("Element", "Level", "L1")) +
                Fixture.Part("Large", "3 0 0 0 0 3 0 0 0 0 3 0 0 0 0 1", Fixture.Property("Element", "Level", "L2")) +
                Fixture.Part("No level", "3 0 0 0 0 3 0 0 0 0 3 0 9 0 0 1") + "</item>");

            // Small is the unit tetrahedron and is dropped at a minimum size of 2, while the two
            // parts scaled by 3 are kept.
            Assert.Equal(new[] { "Large", "No level" }, model.Instances.Select(i => i.DisplayName));
            // A part without the level property gets an empty level, not a missing one.
            Assert.Equal(new[] { "L2", "" }, model.Instances.Select(i => i.Level));
        }

        [Fact]
        public void PropertyValueFormatter_WritesEachKindOfValueAsText()
        {
            // Each entry is "type|value"; the type is also the property name, so each attribute
            // key becomes KINDS_ plus the upper-cased type.
            string[] kinds =
            {
                "string|Pump", "identifier|lcOaNode", "constant|Steel", "bool|true", "int|42", "double|0.25", "length|2.5",
                "angle|1.5", "area|12", "volume|0.125", "date|2024-05-01T13:45:00", "point3d|1.5 2 3", "point2d|4 5.25", "none|"
            };
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");   // a decimal comma must not reach the text
            try
            {
                var model = Extract(new ExportOptions(), "<item name=\"site.nwd\">" + Fixture.Part("Part", inner: string.Concat(
                    kinds.Select(k => Fixture.Property("Kinds", k.Split('|')[0], k.Split('|')[1], k.Split('|')[0])))) + "</item>");

                // Booleans read Yes, dates swap the T for a space and points join their
                // coordinates with commas.
                Assert.Equal(new[] { "Pump", "lcOaNode", "Steel", "Yes", "42", "0.25", "2.5", "1.5", "12", "0.125",
                                     "2024-05-01 13:45:00", "1.5,2,3", "4,5.25", "" },
                             kinds.Select(k => model.Instances[0].Attributes["KINDS_" + k.Split('|')[0].ToUpperInvariant()]));
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void J4_LicenceActivationIsRefusedWithoutTheLicenceServerAndTheCapStays()
        {
            using (new Fixture.KeptFile(Fixture.LicencePath))
            {
                // Activation cannot reach the licence server during the test and must leave
                // everything unlicensed.
                var status = LicenseManager.Activate("RSXP-0000-0000");

                Assert.False(status.Licensed);
                Assert.True(string.IsNullOrEmpty(status.Message));   // unreachable: the dialog says so
                Assert.False(File.Exists(Fixture.LicencePath));
                // With no licence the export cap is the free cap, which is 20.
                Assert.Equal(AccessGate.FreeObjectCap, AccessGate.ObjectCapForExport());
                Assert.Equal(20, AccessGate.FreeObjectCap);
            }
        }

        [Fact]
        public void LicenseManager_RefusesALicenceWhoseSignatureDoesNotVerify()
        {
            using (new Fixture.KeptFile(Fixture.LicencePath))
            {
                // The payload names this machine and a recheck far ahead, so only the signature
                // line is left to make Check refuse it.
                var payload = "{\"status\":\"ok\",\"key\":\"RSXP-FORGED\",\"plan\":\"paid\",\"machine\":\"" + LicenseManager.MachineId() +
                              "\",\"issued\":\"2026-01-01\",\"recheck\":\"2099-01-01\"}";
                Directory.CreateDirectory(Path.GetDirectoryName(Fixture.LicencePath));
                // The file is written the way Check reads it: the signature in Base64, a newline,
                // then the payload, all protected for the current user.
                File.WriteAllBytes(Fixture.LicencePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(
                    Convert.ToBase64String(new byte[256]) + "\n" + payload), null, DataProtectionScope.CurrentUser));

                Assert.False(LicenseManager.Check().Licensed);
                Assert.False(AccessGate.Subscribed);
                Assert.Equal(AccessGate.FreeObjectCap, AccessGate.ObjectCapForExport());
            }
        }

        [Fact]
        public void J5_PreferencesAreSavedAndLoadedAndDetectFindsTheLevelProperty()
        {
            using (new Fixture.KeptFile(Fixture.SettingsPath))
            {
                new RsSettings { DefaultSolids = true, DefaultLoose = true, Units = "feet", LevelProperty = "Element|Level" }.Save();
                var loaded = RsSettings.Load();
                Assert.True(loaded.DefaultSolids && loaded.DefaultLoose);
                Assert.Equal("feet", loaded.Units);
                Assert.Equal("Element|Level", loaded.LevelProperty);

                Fixture.Open(Fixture.Plant);
                // Tag has a value per part (3 of 3) and Level two: both group, Level ranks first by its name
                var candidates = ModelScan.LevelCandidates(500, 40);
                Assert.Equal(new[] { "Element|Level", "Element|Tag" }, candidates.Select(c => c.Key));
                Assert.Equal(2, candidates[0].DistinctValues);
                Assert.DoesNotContain(ModelScan.LevelCandidates(500, 2), c => c.Property == "Tag");
            }
        }

        [Fact]
        public void SyncUiProgress_ReportsIntoItsSpanAndCancelsWhenTheHostCancels()
        {
            var bar = Autodesk.Navisworks.Api.Application.BeginProgress("RSXP", "Exporting...");
            var cts = new CancellationTokenSource();
            // The bar's span starts at 0.5 and is 0.5 wide.
            var progress = new SyncUiProgress(bar, 0.5, 0.5, cts);

            progress.Report((1, 4));
            // 1 of 4 maps to 0.5 + 0.5 × 1/4 = 0.625.
            Assert.Equal(0.625, bar.Fraction);
            Assert.False(cts.IsCancellationRequested);

            bar.Cancel();
            // Cancelling the bar alone does nothing; the next Report notices it and cancels the
            // token.
            progress.Report((2, 4));
            Assert.True(cts.IsCancellationRequested);
        }

        [Fact]
        public void SolidConverter_ReadsProgressOnlyWhenThePairIsWhole()
        {
            var path = Path.Combine(Fixture.TempDir(), "plant.solidprogress.txt");
            // A missing file, and a pair with only its first number written, both read as (0, 0).
            Assert.Equal((0, 0), SolidConverter.ReadProgress(path));
            File.WriteAllText(path, "3 ");
            Assert.Equal((0, 0), SolidConverter.ReadProgress(path));
            File.WriteAllText(path, "3 7\r\n");
            Assert.Equal((3, 7), SolidConverter.ReadProgress(path));
        }
    }
}
