// STAND-IN for the Navisworks .NET API: the document, its items and saved sets, opened from an XML model file:
//   <model units="Meters">
//     <item name="site.nwd">
//       <item name="Pump" color="0.2 0.4 1" selected="true" hidden="false">
//         <property category="Element" name="Level" value="L1" type="string"/>
//         <fragment matrix="16 numbers, row-vector, translation in 13..15"><triangle>9 local coordinates</triangle></fragment>
//       </item>
//     </item>
//     <selectionset name="Pumps" items="site.nwd/Pump"/>
//     <selectionset name="On L1" category="Element" property="Level" value="L1"/>
//   </model>
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Navisworks.Api.DocumentParts;

namespace Autodesk.Navisworks.Api
{
    public enum Units { Meters, Centimeters, Millimeters, Feet, Inches }

    public sealed class Document
    {
        public string FileName { get; private set; } = string.Empty;
        public bool IsClear => Models.RootItems.Count == 0;
        public Units Units { get; private set; } = Units.Meters;
        public DocumentCurrentSelection CurrentSelection { get; } = new DocumentCurrentSelection();
        public DocumentModels Models { get; } = new DocumentModels();
        public DocumentSelectionSets SelectionSets { get; } = new DocumentSelectionSets();

        /// <summary>Opens an XML model file in place of a Navisworks file.</summary>
        public bool TryOpenFile(string fileName)
        {
            XElement root;
            try { root = XDocument.Load(fileName).Root; }
            catch (Exception) { return false; }

            FileName = fileName;
            Units = (Units)Enum.Parse(typeof(Units), (string)root.Attribute("units") ?? "Meters", true);
            foreach (var x in root.Elements("item")) Models.RootItems.Add(ReadItem(x, null));

            var all = Models.RootItems.SelectMany(r => r.DescendantsAndSelf).ToList();
            CurrentSelection.SelectedItems.AddRange(all.Where(i => i.Selected));
            foreach (var x in root.Elements("selectionset"))
            {
                var set = new SelectionSet { DisplayName = (string)x.Attribute("name") };
                if (x.Attribute("items") != null)
                {
                    set.ExplicitModelItems = new ModelItemCollection();
                    foreach (var path in ((string)x.Attribute("items")).Split(';'))
                        set.ExplicitModelItems.AddRange(all.Where(i => i.Path == path.Trim()));
                }
                else
                    set.Search = new Search((string)x.Attribute("category"), (string)x.Attribute("property"), (string)x.Attribute("value"));
                SelectionSets.RootItem.Children.Add(set);
            }
            return true;
        }

        static ModelItem ReadItem(XElement x, ModelItem parent)
        {
            var item = new ModelItem
            {
                DisplayName = (string)x.Attribute("name") ?? string.Empty,
                Parent = parent,
                IsHidden = (bool?)x.Attribute("hidden") ?? false,
                Selected = (bool?)x.Attribute("selected") ?? false
            };
            var color = Numbers((string)x.Attribute("color"));
            foreach (var f in x.Elements("fragment"))
                item.Fragments.Add((Numbers((string)f.Attribute("matrix")) ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 },
                                    f.Elements("triangle").Select(t => Numbers(t.Value)).ToList()));
            // Unlike Navisworks, where Geometry is non-null only for items with geometry and
            // ActiveColor always holds a colour, here an item with only a color attribute gets a
            // Geometry although HasGeometry is false, and an item with fragments but no color
            // attribute gets a null ActiveColor.
            if (color != null || item.Fragments.Count > 0)
                item.Geometry = new ModelGeometry { ActiveColor = color == null ? null : new Color(color[0], color[1], color[2]) };
            foreach (var g in x.Elements("property").GroupBy(p => (string)p.Attribute("category")))
                item.PropertyCategories.Add(new PropertyCategory(g.Key, g.Select(p => new DataProperty(
                    (string)p.Attribute("name"), VariantData.Parse((string)p.Attribute("type"), (string)p.Attribute("value"))))));
            foreach (var c in x.Elements("item")) item.Children.Add(ReadItem(c, item));
            return item;
        }

        static double[] Numbers(string s) => s == null ? null
            : s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
    }

    public sealed class ModelItem
    {
        internal readonly List<(double[] Matrix, List<double[]> Triangles)> Fragments = new List<(double[], List<double[]>)>();
        internal readonly List<ModelItem> Children = new List<ModelItem>();
        internal bool Selected;

        public string DisplayName { get; internal set; }
        public ModelItem Parent { get; internal set; }
        public bool IsHidden { get; internal set; }
        public bool HasGeometry => Fragments.Count > 0;
        /// <summary>Null when the item has neither geometry nor a colour of its own.</summary>
        public ModelGeometry Geometry { get; internal set; }
        public List<PropertyCategory> PropertyCategories { get; } = new List<PropertyCategory>();

        /// <summary>Nearest first.</summary>
        public IEnumerable<ModelItem> Ancestors { get { for (var a = Parent; a != null; a = a.Parent) yield return a; } }
        public IEnumerable<ModelItem> AncestorsAndSelf => new[] { this }.Concat(Ancestors);
        /// <summary>Depth-first, the item first.</summary>
        public IEnumerable<ModelItem> DescendantsAndSelf => new[] { this }.Concat(Children.SelectMany(c => c.DescendantsAndSelf));

        internal string Path => string.Join("/", AncestorsAndSelf.Reverse().Select(a => a.DisplayName));

        /// <summary>World-space box of the item's fragments.</summary>
        public BoundingBox3D BoundingBox()
        {
            // The box this stub returns has only a Size, while Navisworks' BoundingBox3D also
            // gives its Min, Max and Center corners.
            var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new[] { double.MinValue, double.MinValue, double.MinValue };
            foreach (var (m, tris) in Fragments)
                foreach (var t in tris)
                    for (int v = 0; v < 9; v += 3)
                        for (int i = 0; i < 3; i++)
                        {
                            double w = t[v] * m[i] + t[v + 1] * m[4 + i] + t[v + 2] * m[8 + i] + m[12 + i];
                            min[i] = Math.Min(min[i], w);
                            max[i] = Math.Max(max[i], w);
                        }
            return new BoundingBox3D(new Vector3D(max[0] - min[0], max[1] - min[1], max[2] - min[2]));
        }
    }

    public sealed class ModelItemCollection : IEnumerable<ModelItem>
    {
        readonly List<ModelItem> _items = new List<ModelItem>();
        public int Count => _items.Count;
        public bool Contains(ModelItem item) => _items.Contains(item);
        /// <summary>
        /// Add and AddRange are internal in this stub, so code outside it can only read a
        /// collection, whereas Navisworks' ModelItemCollection can be filled by plug-ins.
        /// </summary>
        internal void Add(ModelItem item) => _items.Add(item);
        internal void AddRange(IEnumerable<ModelItem> items) => _items.AddRange(items);
        public IEnumerator<ModelItem> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ModelGeometry
    {
        public Color ActiveColor { get; internal set; }
    }

    /// <summary>Red, green and blue from 0 to 1.</summary>
    public sealed class Color
    {
        public Color(double r, double g, double b) { R = r; G = g; B = b; }
        public double R { get; }
        public double G { get; }
        public double B { get; }
    }

    public sealed class Vector3D
    {
        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class BoundingBox3D
    {
        internal BoundingBox3D(Vector3D size) { Size = size; }
        public Vector3D Size { get; }
    }

    public sealed class PropertyCategory
    {
        internal PropertyCategory(string displayName, IEnumerable<DataProperty> properties)
        {
            DisplayName = displayName;
            Properties = properties.ToList();
        }
        public string DisplayName { get; }
        public List<DataProperty> Properties { get; }
    }

    public sealed class DataProperty
    {
        internal DataProperty(string displayName, VariantData value) { DisplayName = displayName; Value = value; }
        public string DisplayName { get; }
        public VariantData Value { get; }
    }

    public class SavedItem
    {
        public string DisplayName { get; internal set; }
    }

    public sealed class GroupItem : SavedItem
    {
        public List<SavedItem> Children { get; } = new List<SavedItem>();
    }

    /// <summary>A saved selection: explicit items, or a saved search.</summary>
    public sealed class SelectionSet : SavedItem
    {
        public bool HasExplicitModelItems => ExplicitModelItems != null;
        public ModelItemCollection ExplicitModelItems { get; internal set; }
        public bool HasSearch => Search != null;
        public Search Search { get; internal set; }
    }

    /// <summary>Items whose property in the category has the value.</summary>
    public sealed class Search
    {
        readonly string _category, _property, _value;

        internal Search(string category, string property, string value) { _category = category; _property = property; _value = value; }

        public ModelItemCollection FindAll(Document document, bool incremental)
        {
            var found = new ModelItemCollection();
            found.AddRange(document.Models.RootItems.SelectMany(r => r.DescendantsAndSelf).Where(i =>
                i.PropertyCategories.Any(c => c.DisplayName == _category &&
                    c.Properties.Any(p => p.DisplayName == _property && p.Value.Text == _value))));
            return found;
        }
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public sealed class DocumentCurrentSelection
    {
        public ModelItemCollection SelectedItems { get; } = new ModelItemCollection();
    }

    public sealed class DocumentModels
    {
        public ModelItemCollection RootItems { get; } = new ModelItemCollection();
    }

    public sealed class DocumentSelectionSets
    {
        public GroupItem RootItem { get; } = new GroupItem();
    }
}
