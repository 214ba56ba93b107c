using System;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Controls;
using Microsoft.Win32;
using Xunit;

// Documents, settings and the registry are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvoVan.NwExport.Tests
{
    /// <summary>Stand-in documents made in the tests, and what the tests must leave as they found it.</summary>
    internal static class Fixture
    {
        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "rsxp-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // two pumps on level L1 under "Pumps", a tank on L2 under "Tanks"; the tank is also a selection set
        public static readonly string Plant =
            "<item name=\"site.nwd\"><item name=\"Pumps\" color=\"0 0 1\">" +
            Part("Pump 1", "1 0 0 0 0 1 0 0 0 0 1 0 5 0 0 1", Property("Element", "Level", "L1") + Property("Element", "Tag", "P-1")) +
            Part("Pump 2", "1 0 0 0 0 1 0 0 0 0 1 0 9 0 0 1", Property("Element", "Level", "L1") + Property("Element", "Tag", "P-2")) +
            "</item><item name=\"Tanks\">" +
            Part("Tank", "1 0 0 0 0 1 0 0 0 0 1 0 0 0 3 1", Property("Element", "Level", "L2") + Property("Element", "Tag", "T-1"), "color=\"1 0 0\"") +
            "</item></item><selectionset name=\"Storage\" items=\"site.nwd/Tanks/Tank\"/>";

        /// <summary>Opens the model (the inside of &lt;model&gt;) as the active document.</summary>
        public static Document Open(string items, string units = "Meters")
        {
            var file = Path.Combine(TempDir(), "site.xml");
            File.WriteAllText(file, "<model units=\"" + units + "\">" + items + "</model>");
            var control = new DocumentControl();
            Assert.True(control.Document.TryOpenFile(file));
            control.SetAsMainDocument();
            return control.Document;
        }

        /// <summary>A closed tetrahedron part, placed by the matrix.</summary>
        public static string Part(string name, string matrix = "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1", string inner = "", string attrs = "")
        {
            return "<item name=\"" + name + "\" " + attrs + ">" + inner + "<fragment matrix=\"" + matrix + "\">" +
                   "<triangle>0 0 0 1 0 0 0 1 0</triangle><triangle>0 0 0 0 0 1 1 0 0</triangle>" +
                   "<triangle>0 0 0 0 1 0 0 0 1</triangle><triangle>1 0 0 0 0 1 0 1 0</triangle></fragment></item>";
        }

        public static string Property(string category, string name, string value, string type = "string")
        {
            return "<property category=\"" + category + "\" name=\"" + name + "\" value=\"" + value + "\" type=\"" + type + "\"/>";
        }

        public static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalvoVan", "RSXP", "settings.txt");

        public static string LicencePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalvoVan", "Contoso Solids", "licence.bin");

        /// <summary>Puts the file back as it was (or removes it, and the folders made for it) when disposed.</summary>
        public sealed class KeptFile : IDisposable
        {
            readonly string _path;
            readonly byte[] _before;
            readonly string _firstMissing;

            public KeptFile(string path)
            {
                _path = path;
                for (var dir = Path.GetDirectoryName(path); !Directory.Exists(dir); dir = Path.GetDirectoryName(dir)) _firstMissing = dir;
                _before = File.Exists(path) ? File.ReadAllBytes(path) : null;
                if (_before != null) File.Delete(path);
            }

            public void Dispose()
            {
                if (_before != null) File.WriteAllBytes(_path, _before);
                else if (File.Exists(_path)) File.Delete(_path);
                if (_firstMissing != null && Directory.Exists(_firstMissing)) Directory.Delete(_firstMissing, true);
            }
        }

        /// <summary>Removes the AutoCAD stand-in's registration for the test's length, then puts back what was there.</summary>
        public sealed class KeptAutoCadKey : IDisposable
        {
            public const string Product = @"SOFTWARE\Autodesk\AutoCAD\R25.1\ACAD-9101:409";
            readonly object _before;

            public KeptAutoCadKey()
            {
                using (var key = Registry.LocalMachine.OpenSubKey(Product)) _before = key?.GetValue("AcadLocation");
                Remove();
            }

            public void Dispose()
            {
                Remove();
                if (_before != null)
                    using (var key = Registry.LocalMachine.CreateSubKey(Product)) key.SetValue("AcadLocation", _before);
            }

            // the product key, then each parent it leaves empty
            static void Remove()
            {
                Registry.LocalMachine.DeleteSubKeyTree(Product, false);
                for (var name = Parent(Product); name != "SOFTWARE"; name = Parent(name))
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(name))
                        if (key == null || key.SubKeyCount > 0 || key.ValueCount > 0) return;
                    Registry.LocalMachine.DeleteSubKey(name, false);
                }
            }

            static string Parent(string key) => key.Substring(0, key.LastIndexOf('\\'));
        }

        public static string[] Lines(string path) => File.ReadAllLines(path).Select(l => l.Trim()).ToArray();
    }
}
