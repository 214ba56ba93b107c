/*
 * Turns an ExportModel into a DWG drawing built in one in-memory CadDocument, saves it, then hands
 * the applied offset to OffsetFilesWriter. Write first fixes the drawing units, the unit scale and
 * a site offset, and optionally simplifies each distinct definition. It then walks the instances.
 * Without blocks, each instance is baked into world-space loose entities carrying XData. Otherwise
 * each becomes an Insert of a cached or unique block. Every written point passes through Offset.
 * The document, caches and name counter are fields, so they carry over between Write calls on one
 * object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.Types.Units;
using ACadSharp.XData;
using CSMath;

namespace JalvoVan.NwExport.Core
{
    /// <summary>
    /// Writes the model to an AutoCAD .dwg (ACadSharp, AC1032).
    /// One block per mesh definition; an instance whose placement decomposes to a
    /// Z-normal insert references the shared block, any other instance is baked into
    /// a block of its own. Attribute values fill the blocks' ATTRIB tags (invisible by
    /// default); without blocks the loose entities carry them as an XData record.
    /// </summary>
    public sealed class DwgWriter
    {
        /// <summary>
        /// A chunk is closed before it could pass this count, so the 1-based face indices, at most
        /// 32000, still fit the short cast in BuildGeometry.
        /// </summary>
        const int MaxPolyfaceVerts = 32000;   // vertex ceiling per polyface mesh (16-bit face indices)

        readonly ExportOptions _opt;
        readonly CadDocument _doc = new CadDocument(ACadVersion.AC1032);
        readonly Dictionary<string, Layer> _layers = new Dictionary<string, Layer>();
        readonly Dictionary<string, BlockRecord> _blocks = new Dictionary<string, BlockRecord>();
        /// <summary>
        /// Collects the names of blocks whose definition is flagged closed; in loose mode each
        /// closed instance adds the marker *MODELSPACE* instead.
        /// </summary>
        public List<string> WatertightBlocks { get; } = new List<string>();
        /// <summary>
        /// Holds the site offset subtracted from every written point, in source units; it stays
        /// zero unless relocation runs.
        /// </summary>
        public double[] AppliedOffset { get; private set; } = new double[3];
        double _scale = 1;   // unit conversion for the "banana" override; applied to vertices, offsets and insert scales
        /// <summary>
        /// Holds every block name handed out so far, compared ignoring case.
        /// </summary>
        readonly HashSet<string> _usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        TextStyle _attributeStyle;
        int _blockSeq;

        public DwgWriter(ExportOptions options)
        {
            _opt = options;
        }

        public void Write(ExportModel model, string path, IProgress<(int Done, int Total)> progress = null, CancellationToken ct = default)
        {
            // A blank OverrideUnits falls back to the model's units; any unrecognised string,
            // banana included, maps to Unitless.
            _doc.Header.InsUnits = MapUnits(string.IsNullOrWhiteSpace(_opt.OverrideUnits) ? model.Units : _opt.OverrideUnits);
            // For banana the scale is the source millimetres per unit divided by 180, e.g. meters
            // give 1000/180 ≈ 5.556; any other setting leaves 1.
            _scale = string.Equals(_opt.OverrideUnits, "banana", StringComparison.OrdinalIgnoreCase)
                ? MmPerUnit(model.Units) / 180.0 : 1.0;

            // relocation: one offset for the whole job, the lowest placement floored to 1000,
            // subtracted from every point
            if (_opt.RelocateNearOrigin && model.Instances.Count > 0)
            {
                // Reads each instance's translation entries 12–14, the placement origin, not the
                // geometry extents.
                double mx = double.MaxValue, my = double.MaxValue, mz = double.MaxValue;
                foreach (var inst in model.Instances) { mx = Math.Min(mx, inst.LocalToWorld[12]); my = Math.Min(my, inst.LocalToWorld[13]); mz = Math.Min(mz, inst.LocalToWorld[14]); }
                // Each minimum is floored to a multiple of 1000, e.g. 123456.7 gives 123000 and
                // -250 gives -1000, so every placement origin ends at or above zero after
                // subtraction.
                AppliedOffset = new[] { Math.Floor(mx / 1000.0) * 1000.0, Math.Floor(my / 1000.0) * 1000.0, Math.Floor(mz / 1000.0) * 1000.0 };
            }

            // text style for the attribute definitions
            _attributeStyle = _doc.TextStyles.TryAdd(new TextStyle("RS_UNICODE") { Filename = _opt.AttributeFontFile });

            // Each distinct definition is simplified in place once, before any block or bake reads
            // its vertices, so the change reaches every instance sharing it.
            if (_opt.Shrinkwrap != ShrinkwrapMode.Off)
                foreach (var d in model.Instances.Select(i => i.Definition).Distinct())
                { ct.ThrowIfCancellationRequested(); MeshSimplifier.Apply(d, _opt.Shrinkwrap); }

            // Builds a tag list per definition key: the sorted union of attribute names across all
            // instances of that definition, so every insert of one block sees the same attribute
            // definitions even if only some instances carry a given attribute.
            var attrsByDef = model.Instances.GroupBy(i => i.Definition.Key)
                .ToDictionary(g => g.Key,
                              g => g.SelectMany(i => i.Attributes.Keys).Distinct().OrderBy(t => t).ToList());

            // Inserts and loose entities are only collected here and added to the document after
            // every block record exists.
            var insertBearing = new List<Insert>(model.Instances.Count);
            var looseGeometry = new List<Entity>();
            int done = 0;

            foreach (var inst in model.Instances)
            {
                ct.ThrowIfCancellationRequested();
                var layer = GetLayer(inst.Layer, inst.Color);

                if (!_opt.UseBlocks)
                {
                    // Loose mode bakes the instance into world space, so the entities need no
                    // insert and set their own true colour instead of inheriting one.
                    var baked = Bake(inst);
                    if (baked.IsClosed) WatertightBlocks.Add("*MODELSPACE*");
                    foreach (var e in BuildGeometry(baked))
                    {
                        e.Layer = layer;
                        e.Color = new Color(inst.Color.R, inst.Color.G, inst.Color.B);
                        AttachXData(e, inst);
                        looseGeometry.Add(e);
                    }
                    progress?.Report((++done, model.Instances.Count));
                    continue;
                }

                Insert ins;
                // The insert path needs a successful decomposition and a normal along Z (X and Y
                // components under 1e-6); anything else is baked.
                if (TransformDecomposer.TryDecompose(inst.LocalToWorld, out var p)
                    && Math.Abs(p.Normal[0]) < 1e-6 && Math.Abs(p.Normal[1]) < 1e-6)
                {
                    // pure Z placement: native INSERT (scale + rotation), definition encodes nothing of it
                    var br = GetBlock(inst.Definition, attrsByDef[inst.Definition.Key], forceUnique: !_opt.EnableInstancing, name: inst.DisplayName);
                    // Block vertices stay in local units, so the unit scale goes onto the insert
                    // scales, while the position passes through Offset and the rotation is
                    // converted from degrees to radians.
                    ins = new Insert(br)
                    {
                        InsertPoint = ToV(Offset(p.Position)),
                        Normal = ToV(p.Normal),
                        Rotation = p.RotationDeg * Math.PI / 180.0,
                        XScale = p.Scale[0] * _scale, YScale = p.Scale[1] * _scale, ZScale = p.Scale[2] * _scale
                    };
                }
                else
                {
                    // mirrored / tilted: bake into a unique block, inserted with identity placement
                    var br = GetBlock(Bake(inst), attrsByDef[inst.Definition.Key], forceUnique: true, name: inst.DisplayName);
                    // The baked block already holds offset and scaled world coordinates, so the
                    // insert keeps its default placement; its tags still come from the original
                    // definition's key.
                    ins = new Insert(br);
                }

                ins.Layer = layer;
                ins.Color = new Color(inst.Color.R, inst.Color.G, inst.Color.B);
                FillAttributes(ins, inst);
                insertBearing.Add(ins);
                progress?.Report((++done, model.Instances.Count));
            }

            // Block records are added before the inserts that reference them.
            foreach (var br in _blocks.Values) _doc.BlockRecords.Add(br);
            foreach (var ins in insertBearing) _doc.Entities.Add(ins);
            foreach (var e in looseGeometry) _doc.Entities.Add(e);

            // when the site was moved, add a UCS at the original origin and a text note with the offset
            if (AppliedOffset[0] != 0 || AppliedOffset[1] != 0 || AppliedOffset[2] != 0)
            {
                // The UCS origin is the negated offset, so coordinates read in this UCS match the
                // original site coordinates.
                _doc.UCSs.Add(new UCS("RS_SITE_COORDS")
                {
                    Origin = new XYZ(-AppliedOffset[0], -AppliedOffset[1], -AppliedOffset[2]),
                    XAxis = XYZ.AxisX,
                    YAxis = XYZ.AxisY
                });
                // The note sits 10 units below the origin on layer RS_NOTES and prints each offset
                // component rounded to whole units.
                _doc.Entities.Add(new TextEntity
                {
                    Value = $"Riven Solids: model shifted by X={AppliedOffset[0]:F0} Y={AppliedOffset[1]:F0} Z={AppliedOffset[2]:F0} "
                          + "- ADD this to recover true site coordinates (or set UCS \"RS_SITE_COORDS\", or run the supplied .scr).",
                    Height = 2,
                    InsertPoint = new XYZ(0, -10, 0),
                    Layer = GetLayer("RS_NOTES", (255, 0, 0))
                });
            }

            // The DWG is written only after the whole document is built, so a cancellation thrown
            // earlier leaves this call without writing one.
            ACadSharp.IO.DwgWriter.Write(path, _doc);
            OffsetFilesWriter.Write(path, AppliedOffset, model.SourceFile, model.Units);
        }

        // ---------- document structure ----------

        Layer GetLayer(string name, (byte R, byte G, byte B) color)
        {
            // Blank names go to layer 0. Names are sanitised before caching, so "A B" and "A_B"
            // share one layer, and the first instance seen sets that layer's colour.
            name = SanitiseName(string.IsNullOrWhiteSpace(name) ? "0" : name);
            if (_layers.TryGetValue(name, out var l)) return l;
            l = new Layer(name) { Color = new Color(color.R, color.G, color.B) };
            l = _doc.Layers.TryAdd(l);   // layer "0" is always there, and names match case-insensitively
            _layers[name] = l;
            return l;
        }

        BlockRecord GetBlock(MeshDefinition def, List<string> tags, bool forceUnique = false, string name = null)
        {
            // A fresh GUID key never matches an earlier entry, so forced blocks are never shared;
            // otherwise the definition key lets every instance of one geometry reuse one block.
            var key = forceUnique ? Guid.NewGuid().ToString("N") : def.Key;
            if (_blocks.TryGetValue(key, out var existing)) return existing;

            var blockName = UniqueBlockName(name, key);
            if (def.IsClosed) WatertightBlocks.Add(blockName);
            var block = new BlockRecord(blockName) { IsExplodable = true };

            foreach (var e in BuildGeometry(def))
            {
                e.Color = Color.ByBlock;          // inserts/entities take their colour from the insert
                block.Entities.Add(e);
            }

            // Attribute definitions stack downward from the block origin 1.5 units apart: the
            // first tag at y = -1.5, the second at -3.
            double y = 0;
            foreach (var tag in tags)
            {
                block.Entities.Add(new AttributeDefinition
                {
                    Tag = tag,
                    Prompt = tag,
                    Value = string.Empty,
                    Height = 1,
                    InsertPoint = new XYZ(0, y -= 1.5, 0),
                    Flags = _opt.AttributesInvisible ? AttributeFlags.Hidden : AttributeFlags.None,
                    Style = _attributeStyle
                });
            }
            // The block is cached under its key, not its name.
            _blocks[key] = block;
            return block;
        }

        string UniqueBlockName(string displayName, string key)
        {
            // readable names from the display name, numbered to stay unique
            var baseName = string.IsNullOrWhiteSpace(displayName) ? key.Substring(0, Math.Min(16, key.Length)) : displayName;
            // The prefix is joined before sanitising, so both parts are cleaned together; with no
            // display name, the first 16 characters of the key stand in, e.g. "Pump A" gives
            // RS_Pump_A_1.
            baseName = SanitiseName(_opt.BlockPrefix + baseName);
            // The cut to 180 leaves room for the numeric suffix under the 250 limit.
            if (baseName.Length > 180) baseName = baseName.Substring(0, 180);
            // One counter serves every block, so a second "Pump A" might get _7. The loop only
            // retries if the name was already taken, ignoring case.
            var name = baseName + "_" + (++_blockSeq).ToString(CultureInfo.InvariantCulture);
            while (!_usedNames.Add(name)) name = baseName + "_" + (++_blockSeq).ToString(CultureInfo.InvariantCulture);
            return name;
        }

        // ---------- geometry ----------

        IEnumerable<Entity> BuildGeometry(MeshDefinition def)
        {
            var V = def.Vertices;
            // Hidden-edge flags are computed once per definition from the triangle normals and the
            // angle option, indexed by original triangle number.
            var hidden = EdgeVisibility.Compute(def, _opt.HiddenEdgeAngleDeg);

            if (_opt.Format == GeometryFormat.Faces3D)
            {
                for (int i = 0; i < def.Triangles.Count; i++)
                {
                    var t = def.Triangles[i];
                    var flags = InvisibleEdgeFlags.Third;   // edge to the duplicated 4th corner is always hidden
                    // Triangle edge 0 (t0 to t1) maps to the first edge and edge 1 to the second.
                    // Edge 2 (t2 to t0) maps to the fourth, because the fourth corner repeats the
                    // third.
                    if (hidden[i][0]) flags |= InvisibleEdgeFlags.First;
                    if (hidden[i][1]) flags |= InvisibleEdgeFlags.Second;
                    if (hidden[i][2]) flags |= InvisibleEdgeFlags.Fourth;
                    yield return new Face3D
                    {
                        FirstCorner = ToV(V[t[0]]),
                        SecondCorner = ToV(V[t[1]]),
                        ThirdCorner = ToV(V[t[2]]),
                        FourthCorner = ToV(V[t[2]]),
                        Flags = flags
                    };
                }
                yield break;
            }

            // Otherwise one polyface mesh is built per chunk; origTri maps each chunk face back to
            // its source triangle so the hidden flags still line up.
            foreach (var (verts, faces, origTri) in Chunk(def))
            {
                var pm = new PolyfaceMesh();
                foreach (var v in verts) pm.Vertices.Add(new VertexFaceMesh(ToV(v)));
                for (int i = 0; i < faces.Count; i++)
                {
                    // Indices are 1-based; e.g. zero-based vertex 4 whose following edge is hidden
                    // is written as -5, and an Index4 of 0 marks the face as a triangle.
                    int[] f = faces[i]; bool[] h = hidden[origTri[i]];
                    // negative index flags the edge invisible
                    pm.Faces.Add(new VertexFaceRecord
                    {
                        Index1 = (short)(h[0] ? -(f[0] + 1) : f[0] + 1),
                        Index2 = (short)(h[1] ? -(f[1] + 1) : f[1] + 1),
                        Index3 = (short)(h[2] ? -(f[2] + 1) : f[2] + 1),
                        Index4 = 0
                    });
                }
                yield return pm;
            }
        }

        static IEnumerable<(List<double[]> Verts, List<int[]> Faces, List<int> OrigTri)> Chunk(MeshDefinition def)
        {
            // A mesh within the limit passes through unchanged with an identity triangle map.
            if (def.Vertices.Count <= MaxPolyfaceVerts)
            {
                yield return (def.Vertices, def.Triangles, Enumerable.Range(0, def.Triangles.Count).ToList());
                yield break;
            }
            // Larger meshes are split in triangle order; remap renumbers source vertices per
            // chunk, so a vertex used by two chunks is copied into each.
            var remap = new Dictionary<int, int>();
            var verts = new List<double[]>();
            var faces = new List<int[]>();
            var orig = new List<int>();
            for (int ti = 0; ti < def.Triangles.Count; ti++)
            {
                var t = def.Triangles[ti];
                // Closes the chunk when fewer than 3 slots remain: at 31997 vertices a triangle
                // may add 3 and reach exactly 32000, while at 31998 the chunk closes first.
                if (verts.Count > MaxPolyfaceVerts - 3)
                {
                    yield return (verts, faces, orig);
                    remap = new Dictionary<int, int>(); verts = new List<double[]>(); faces = new List<int[]>(); orig = new List<int>();
                }
                var f = new int[3];
                for (int i = 0; i < 3; i++)
                {
                    if (!remap.TryGetValue(t[i], out int idx))
                    { idx = verts.Count; verts.Add(def.Vertices[t[i]]); remap[t[i]] = idx; }
                    f[i] = idx;
                }
                faces.Add(f); orig.Add(ti);
            }
            // The last partial chunk is emitted only if it holds faces.
            if (faces.Count > 0) yield return (verts, faces, orig);
        }

        // ---------- transforms ----------

        MeshDefinition Bake(MeshInstance inst)
        {
            // world-space (offset, scaled) copy of the instance's mesh under a fresh key
            var d = new MeshDefinition { Key = Guid.NewGuid().ToString("N"), IsClosed = inst.Definition.IsClosed };
            // Each vertex goes to world space, then through the offset and scale, so the copy
            // needs an identity insert; the triangle index arrays are shared with the source
            // definition.
            foreach (var p in inst.Definition.Vertices)
                d.Vertices.Add(Offset(TransformDecomposer.Apply(inst.LocalToWorld, p)));
            d.Triangles.AddRange(inst.Definition.Triangles);
            return d;
        }

        // site-relocation offset, then the unit/scale conversion (block data and placements both live in drawing units)
        double[] Offset(double[] p) => new[] {
            (p[0] - AppliedOffset[0]) * _scale, (p[1] - AppliedOffset[1]) * _scale, (p[2] - AppliedOffset[2]) * _scale };

        // name, path and attributes as one RIVEN_SOLIDS XData record on the entity;
        // each string trimmed to 255 chars, the total capped near 15000
        void AttachXData(Entity e, MeshInstance inst)
        {
            // NAME and PATH always lead the record and are not counted toward the cap.
            var xdata = new List<ExtendedDataRecord> { new ExtendedDataString("NAME=" + Trim(inst.DisplayName)), new ExtendedDataString("PATH=" + Trim(inst.ItemPath)) };
            int bytes = 0;
            foreach (var kv in inst.Attributes)
            {
                var s = Trim(kv.Key + "=" + kv.Value);
                // Each attribute costs its trimmed length plus 3; the first one that pushes the
                // total past 15000 is dropped along with every later one.
                bytes += s.Length + 3;
                if (bytes > 15000) break;
                xdata.Add(new ExtendedDataString(s));
            }
            // The RIVEN_SOLIDS AppId is registered on first use and reused afterwards.
            var app = _doc.AppIds.FirstOrDefault(a => a.Name == "RIVEN_SOLIDS");
            if (app == null) { app = new AppId("RIVEN_SOLIDS"); _doc.AppIds.Add(app); }
            e.ExtendedData.Add(app, xdata);
        }

        /// <summary>
        /// Null becomes empty, and longer strings keep only their first 255 characters.
        /// </summary>
        static string Trim(string s) { s = s ?? string.Empty; return s.Length > 255 ? s.Substring(0, 255) : s; }

        static void FillAttributes(Insert ins, MeshInstance inst)
        {
            // Only attributes whose tag exactly matches an instance key get a value; the rest keep
            // their current value, and a null value is written as empty.
            foreach (var att in ins.Attributes)
                if (inst.Attributes.TryGetValue(att.Tag, out var v)) att.Value = v ?? string.Empty;
        }

        static XYZ ToV(double[] p) => new XYZ(p[0], p[1], p[2]);

        /// <summary>
        /// Unknown or null unit names count as millimetres.
        /// </summary>
        static double MmPerUnit(string nwUnits) => (nwUnits ?? string.Empty).ToLowerInvariant() switch
        {
            "millimeters" => 1, "centimeters" => 10, "meters" => 1000, "inches" => 25.4, "feet" => 304.8, _ => 1
        };

        static UnitsType MapUnits(string nwUnits) => (nwUnits ?? string.Empty).ToLowerInvariant() switch
        {
            "millimeters" => UnitsType.Millimeters,
            "centimeters" => UnitsType.Centimeters,
            "meters" => UnitsType.Meters,
            "inches" => UnitsType.Inches,
            "feet" => UnitsType.Feet,
            _ => UnitsType.Unitless
        };

        /// <summary>
        /// Each illegal character or whitespace becomes '_', leading and trailing underscores are
        /// trimmed, an empty result becomes '_', and the output is capped at 250 characters; e.g.
        /// "Level 1/Wall" gives "Level_1_Wall".
        /// </summary>
        public static string SanitiseName(string s)
        {
            s = Illegal.Replace(s ?? string.Empty, "_").Trim('_');
            if (s.Length == 0) s = "_";
            return s.Length > 250 ? s.Substring(0, 250) : s;
        }
        static readonly Regex Illegal = new Regex(@"[<>/\\"":;?*|,=`\s]", RegexOptions.Compiled);
    }
}
