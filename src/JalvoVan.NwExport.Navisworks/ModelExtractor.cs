using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using JalvoVan.NwExport.Core;
using CoreMath = System.Math;

namespace JalvoVan.NwExport.Navisworks
{
    /// <summary>
    /// Walks the Navisworks model and produces the export-independent <see cref="ExportModel"/>.
    /// Triangles come straight from Navisworks' own geometry engine.
    /// </summary>
    internal sealed class ModelExtractor
    {
        private readonly ExportOptions _opt;
        private readonly ExportModel _model = new ExportModel();
        // Mesh key plus placement of every fragment already emitted, so a placed duplicate is dropped.
        private readonly HashSet<string> _emitted = new HashSet<string>();
        /// <summary>
        /// Builds an extractor configured by the export options.
        /// </summary>
        public ModelExtractor(ExportOptions options)
        {
            _opt = options;
        }

        /// <summary>
        /// Walks <paramref name="roots"/> depth-first and returns the collected model.
        /// A root is typically the document root (whole model) or the current selection.
        /// </summary>
        /// <param name="doc">Open Navisworks document to read from.</param>
        /// <param name="roots">Items whose descendants are exported; non-geometry items are skipped.</param>
        /// <param name="progress">Optional reporter receiving <c>(items extracted, items total)</c> once per item.</param>
        /// <param name="ct">Token checked between items; cancellation throws <see cref="OperationCanceledException"/>.</param>
        /// <returns>Definitions are keyed and deduplicated so each distinct solid is emitted once.</returns>
        public ExportModel Extract(Document doc, IEnumerable<ModelItem> roots, IProgress<(int done, int total)> progress = null, CancellationToken ct = default)
        {
            _model.SourceFile = doc.FileName;
            _model.Units = doc.Units.ToString();

            // Materialise the filtered list first so progress has an exact total.
            var items = roots.SelectMany(r => r.DescendantsAndSelf)
                             .Where(i => i.HasGeometry && !i.IsHidden)
                             .Distinct()
                             .Where(PassesSizeFilter)
                             .ToList();

            var done = 0;
            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                ExtractItem(item);
                progress?.Report((++done, items.Count));
            }

            return _model;
        }

        /// <summary>True when the item is large enough to keep; always true when the filter is off.</summary>
        private bool PassesSizeFilter(ModelItem item)
        {
            // Zero or less turns the filter off. The size is the box diagonal in model units, so a
            // 3 x 4 x 12 box measures 13.
            if (_opt.MinimumItemSize <= 0) return true;
            try
            {
                var box = item.BoundingBox();
                var d = CoreMath.Sqrt((box.Size.X * box.Size.X) + (box.Size.Y * box.Size.Y) + (box.Size.Z * box.Size.Z));
                return d >= _opt.MinimumItemSize;
            }
            catch
            {
                // Items whose bounding box cannot be read are kept.
                return true;
            }
        }

        private void ExtractItem(ModelItem item)
        {
            var oaPath = ComApiBridge.ToInwOaPath(item);
            var frags = oaPath.Fragments();
            var layer = LayerFor(item);
            var color = ColorFor(item);
            var attrs = AttributesFor(item);
            var itemPath = string.Join("/", item.AncestorsAndSelf.Reverse().Select(a => a.DisplayName));
            var level = LevelFor(item);

            var parts = new List<(double[] tx, MeshDefinition def)>();
            foreach (InwOaFragment3 frag in frags)
            {
                // Only fragments whose path leads back to this item belong to it.
                if (!OwnedBy(frag, item)) continue;

                // Simple primitives are Navisworks' own tessellation of the model's geometry.
                var builder = new MeshBuilder(_opt.WeldTolerance);
                // The collector feeds triangles in fragment-local space into the builder. Matrix
                // places them.
                frag.GenerateSimplePrimitives(nwEVertexProperty.eNORMAL, new PrimitiveCollector(builder));
                // Fragments that yield no triangles, such as only lines or points, add nothing.
                if (builder.TriangleCount == 0) continue;

                var def = builder.Build();
                var tx = Matrix(frag);
                // The same mesh at the same placement is emitted only once.
                if (!_emitted.Add(def.Key + "|" + PlacementKey(tx))) continue;
                parts.Add((tx, def));
            }

            if (parts.Count == 0) return;

            if (parts.Count == 1)
            {
                var (tx, def) = parts[0];
                // Keep one canonical instance per distinct mesh, under the shared key.
                if (_opt.EnableInstancing && _model.Definitions.TryGetValue(def.Key, out var existing))
                    def = existing;
                else
                    _model.Definitions[def.Key] = def;

                // With instancing off, each instance keeps its own definition object, and the
                // dictionary holds the last one stored under that key.
                def.ReferenceCount++;
                AddInstance(def, tx, layer, color, item.DisplayName, itemPath, level, attrs);
                return;
            }

            // Several fragments combine into one solid. Weld across fragments in world space so
            // coincident seams collapse and shared corners are snapped consistently.
            var world = new MeshBuilder(_opt.WeldTolerance);
            foreach (var part in parts)
            {
                var (tx, def) = part;
                foreach (var t in def.Triangles)
                    world.AddTriangle(TransformDecomposer.Apply(tx, def.Vertices[t[0]]),
                                      TransformDecomposer.Apply(tx, def.Vertices[t[1]]),
                                      TransformDecomposer.Apply(tx, def.Vertices[t[2]]));
            }

            if (world.TriangleCount == 0) return;

            // The merged mesh is already in world space. It is placed with the identity matrix and
            // never looked up for instancing, and a later identical key replaces it in
            // Definitions.
            var welded = world.Build();
            _model.Definitions[welded.Key] = welded;
            welded.ReferenceCount++;
            AddInstance(welded, Identity4x4, layer, color, item.DisplayName, itemPath, level, attrs);
        }

        /// <summary>True if this fragment's path resolves to the item itself.</summary>
        private static bool OwnedBy(InwOaFragment3 frag, ModelItem item)
        {
            try
            {
                var owner = ComApiBridge.ToModelItem(frag.path);
                return owner != null && owner.Equals(item);
            }
            catch
            {
                // If the fragment's path cannot be resolved, the fragment is kept rather than
                // lost.
                return true;
            }
        }

        /// <summary>
        /// Single funnel for every <see cref="MeshInstance"/> so properties, grids and sets carry.
        /// </summary>
        private void AddInstance(MeshDefinition def, double[] matrix, string layer,
            (byte r, byte g, byte b) color, string displayName,
            string itemPath, string level, Dictionary<string, string> attrs)
        {
            var inst = new MeshInstance
            {
                Definition = def,
                LocalToWorld = matrix,
                Layer = layer,
                Color = color,
                DisplayName = displayName,
                ItemPath = itemPath,
                Level = level
            };
            foreach (var a in attrs) inst.Attributes[a.Key] = a.Value;

            _model.Instances.Add(inst);
        }

        /// <summary>
        /// Full placed identity, rounded so bit-noise at round-tripped corners still collapses but
        /// genuinely different placements do not. Includes rotation — without it equal extents
        /// erase a 90 degree turn.
        /// </summary>
        private static string PlacementKey(double[] m)
        {
            var sb = new StringBuilder(16 * 12);
            for (var i = 0; i < 16; i++)
                sb.Append(CoreMath.Round(m[i], 6).ToString("R", CultureInfo.InvariantCulture)).Append(',');
            return sb.ToString();
        }

        private static double[] Matrix(InwOaFragment3 frag)
        {
            var transform =(InwLTransform3f3)frag.GetLocalToWorldMatrix();
            var m = (System.Array)transform.Matrix;
            var result = new double[16];
            // The values are read in the order the COM array holds them.
            for (var i = 0; i < 16; i++) result[i] = System.Convert.ToDouble(m.GetValue(i + 1)); // COM arrays are 1-based
            return result;
        }

        private string LayerFor(ModelItem item)
        {
            
            switch (_opt.Layers)
            {
                case LayerStrategy.ByParent:
                    // Items with no parent fall back to layer "0".
                    return item.Parent?.DisplayName ?? "0";
                case LayerStrategy.ByPathLastLevelMe:
                    // Reverse puts the outermost ancestor first and Skip(1) drops it. Blank names
                    // are left out before joining with "_".
                    var path = item.Ancestors.Reverse().Skip(1).Select(a => a.DisplayName).Where(s => !string.IsNullOrWhiteSpace(s));
                    var joined = string.Join("_", path);
                    return joined.Length > 0 ? joined : "0";
                case LayerStrategy.BySelectionSet:
                    return SelectionSetFor(item) ?? "0";
                default:
                    return "0";
            }
        }

        /// <summary>First saved selection set in the document that contains this item, or null.</summary>
        private static string SelectionSetFor(ModelItem item)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // Only sets directly under the root are scanned, in saved order, and the first match
            // wins. Each saved search is run again for every item.
            foreach (var set in ((GroupItem)doc.SelectionSets.RootItem).Children.OfType<SelectionSet>())
            {
                // Either kind of set counts — explicit membership or a saved search.
                if (set.HasExplicitModelItems && set.ExplicitModelItems.Contains(item))
                    return set.DisplayName;
                if (set.HasSearch && set.Search.FindAll(doc, false).Contains(item))
                    return set.DisplayName;
            }
            return null;
        }

        private (byte r, byte g, byte b) ColorFor(ModelItem item)
        {
            // The override ignores model colour entirely.
            if (_opt.Color == ColorSource.OverridePalette) return _opt.OverrideColor;
            // Navisworks colour lives on the item's Geometry, inherited from ancestors when unset.
            var nw = item.Geometry?.ActiveColor
                     ?? item.Ancestors.Select(a => a.Geometry?.ActiveColor).FirstOrDefault(x => x != null);
            if (nw == null) return (200, 200, 200);
            // Components from 0 to 1 are scaled and truncated, so 0.5 becomes 127. Items with no
            // colour anywhere in their ancestry get grey (200, 200, 200).
            return ((byte)(nw.R * 255), (byte)(nw.G * 255), (byte)(nw.B * 255));
        }

        /// <summary>Value of the user-chosen level property on this item, or "" when none is set.</summary>
        private string LevelFor(ModelItem item)
        {
            // Both names must be set. Matching is case-insensitive, and the first matching
            // property wins.
            if (string.IsNullOrEmpty(_opt.LevelCategory) || string.IsNullOrEmpty(_opt.LevelProperty))
                return "";

            foreach (var cat in item.PropertyCategories)
            {
                if (!string.Equals(cat.DisplayName, _opt.LevelCategory, System.StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (var p in cat.Properties)
                    if (string.Equals(p.DisplayName, _opt.LevelProperty, System.StringComparison.OrdinalIgnoreCase))
                        return PropertyValueFormatter.ToText(p.Value);
            }
            return "";
        }

        private static readonly double[] Identity4x4 = new double[] { 1, 0, 0, 0,  0, 1, 0, 0,  0, 0, 1, 0,  0, 0, 0, 1 };

        /// <summary>All searchable properties of the item, keyed by <c>Category_Property</c>.</summary>
        private Dictionary<string, string> AttributesFor(ModelItem item)
        {
            var attrs = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            var keep = new HashSet<string>(_opt.PropertyCategories, System.StringComparer.OrdinalIgnoreCase);

            foreach (PropertyCategory cat in item.PropertyCategories)
            {
                // An empty category list keeps every category.
                if (keep.Count > 0 && !keep.Contains(cat.DisplayName)) continue;

                foreach (DataProperty p in cat.Properties)
                {
                    // AutoCAD attribute tags: no spaces, max 255 chars.
                    var key = DwgWriter.SanitiseName(cat.DisplayName + "_" + p.DisplayName).ToUpperInvariant();
                    // The key is cut after sanitising and upper-casing. When two properties reduce
                    // to the same key, the first value is kept.
                    if (key.Length > 255) key = key.Substring(0, 255);
                    if (attrs.ContainsKey(key)) continue;
                    attrs[key] = PropertyValueFormatter.ToText(p.Value);
                }
            }
            return attrs;
        }
    }
}
