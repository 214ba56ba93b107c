/*
 * Builds ExportModels in memory from a welded tetrahedron and checks the writers through their
 * output files: the DWG through the text listing that ACadSharp.IO.DwgWriter produces, and the IFC
 * through its STEP text. Further tests check TransformDecomposer, MeshBuilder welding,
 * EdgeVisibility and MeshSimplifier directly.
 */
using System;
using System.IO;
using System.Linq;
using JalvoVan.NwExport.Core;
using Xunit;

namespace JalvoVan.NwExport.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Row-vector layout, as in TransformDecomposer: the translation goes in slots 12 to 14.
        /// </summary>
        static readonly double[] Identity = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        /// <summary>
        /// Four triangles over the origin and the three unit points, welded at 0.01. Every edge is
        /// shared by two triangles, so the mesh is closed. The vertices are stored in first-use
        /// order: o, y, x, z.
        /// </summary>
        static MeshDefinition Tetra()
        {
            var b = new MeshBuilder(0.01);
            double[] o = { 0, 0, 0 }, x = { 1, 0, 0 }, y = { 0, 1, 0 }, z = { 0, 0, 1 };
            b.AddTriangle(o, y, x); b.AddTriangle(o, x, z); b.AddTriangle(o, z, y); b.AddTriangle(x, y, z);
            return b.Build();
        }

        /// <summary>
        /// For example, Translated(0, 0, 3) moves the tetrahedron's vertex (0,1,0) to (0,1,3).
        /// </summary>
        static double[] Translated(double x, double y, double z) => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1 };

        /// <summary>
        /// The default layer is "Plant &lt;level&gt;", written as Plant_L1 in the listing below,
        /// with colour 10,20,30.
        /// </summary>
        static MeshInstance Instance(MeshDefinition def, double[] matrix, string name, string level, string tag)
        {
            var inst = new MeshInstance { Definition = def, LocalToWorld = matrix, Layer = "Plant " + level, Color = (10, 20, 30),
                                          DisplayName = name, ItemPath = "site.nwd/" + level + "/" + name, Level = level };
            inst.Attributes["ELEMENT_TAG"] = tag;
            return inst;
        }

        /// <summary>
        /// Definitions are keyed by Key, so instances that share one mesh store it once.
        /// </summary>
        static ExportModel Model(params MeshInstance[] instances)
        {
            var m = new ExportModel { SourceFile = "site.nwd", Units = "Meters" };
            m.Instances.AddRange(instances);
            foreach (var i in instances) m.Definitions[i.Definition.Key] = i.Definition;
            return m;
        }

        /// <summary>
        /// Four pumps share one definition at x = 250010 to 250070 and y = 6100020. With the
        /// expected offset of (250000, 6100000, 0), the first insert lands at (10, 20, 5).
        /// </summary>
        [Fact]
        public void DwgWriter_WritesBlocksWithAttributesLayersColoursAndTheSiteOffset()
        {
            var def = Tetra();
            var onLayerZero = Instance(def, Translated(250050, 6100020, 5), "Pump", "L1", "P-3");
            var otherCase = Instance(def, Translated(250070, 6100020, 5), "Pump", "L1", "P-4");
            // A blank layer is expected to go to layer 0. "PLANT L1" differs from "Plant L1" only
            // in case and is expected to merge with it.
            onLayerZero.Layer = "";
            otherCase.Layer = "PLANT L1";
            var model = Model(Instance(def, Translated(250010, 6100020, 5), "Pump", "L1", "P-1"),
                              Instance(def, Translated(250030, 6100020, 5), "Pump", "L1", "P-2"), onLayerZero, otherCase);
            var path = Path.Combine(Fixture.TempDir(), "site.dwg");
            var writer = new DwgWriter(new ExportOptions { UseBlocks = true });

            writer.Write(model, path);

            var listing = Fixture.Lines(path);
            Assert.Equal(new double[] { 250000, 6100000, 0 }, writer.AppliedOffset);
            Assert.Contains("UNITS Meters", listing);
            Assert.Contains("LAYER Plant_L1 color=10,20,30", listing);
            // one shared block (instancing is on by default), inserted twice
            Assert.Equal(1, listing.Count(l => l.StartsWith("BLOCK RS_Pump_")));
            Assert.Contains(listing, l => l.StartsWith("INSERT RS_Pump_1 at (10,20,5)") && l.EndsWith("layer=Plant_L1 color=10,20,30"));
            Assert.Contains(listing, l => l.StartsWith("INSERT RS_Pump_1 at (30,20,5)"));
            // a blank layer is the drawing's own layer 0; names differing only in case are one layer
            Assert.Contains(listing, l => l.StartsWith("INSERT RS_Pump_1 at (50,20,5)") && l.Contains(" layer=0 "));
            Assert.Contains(listing, l => l.StartsWith("INSERT RS_Pump_1 at (70,20,5)") && l.Contains(" layer=Plant_L1 "));
            Assert.Contains("ATTRIB ELEMENT_TAG=P-1", listing);
            Assert.Contains("ATTRIB ELEMENT_TAG=P-2", listing);
            // The UCS origin is the negated offset, (-250000, -6100000, 0).
            Assert.Contains(listing, l => l.StartsWith("UCS RS_SITE_COORDS origin (-250000,-6100000,0)"));
            Assert.Equal(new[] { "RS_Pump_1" }, writer.WatertightBlocks);
            // F writes 250000 with no decimals, and the source file name is quoted, as
            // OffsetFilesWriter formats them.
            Assert.Equal(new[] { "SourceFile,Units,X,Y,Z", "\"site.nwd\",Meters,250000,6100000,0" },
                         Fixture.Lines(Path.ChangeExtension(path, ".offset.csv")));
            Assert.Contains("250000,6100000,0", Fixture.Lines(Path.ChangeExtension(path, ".scr")));
        }

        /// <summary>
        /// The matrix rows map local X to world X, local Y to world Z and local Z to world -Y.
        /// </summary>
        [Fact]
        public void DwgWriter_BakesATiltedInstanceIntoABlockOfItsOwn()
        {
            // 90 degrees about X: the normal leaves Z, so no INSERT can carry it
            var tilted = new double[] { 1, 0, 0, 0, 0, 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1 };
            var path = Path.Combine(Fixture.TempDir(), "tilted.dwg");

            // RelocateNearOrigin is off, so the offset stays zero and OffsetFilesWriter writes
            // nothing.
            new DwgWriter(new ExportOptions { UseBlocks = true, RelocateNearOrigin = false })
                .Write(Model(Instance(Tetra(), tilted, "Valve", "L1", "V-1")), path);

            var listing = Fixture.Lines(path);
            // the local Y axis now points up world Z: the block holds world coordinates, the insert is at the origin
            Assert.Contains(listing, l => l.StartsWith("POLYFACE 4 vertices") && l.Contains("(0,0,1)") && l.Contains("(0,-1,0)"));
            // Because the geometry is baked into world coordinates, the insert carries the
            // identity placement.
            Assert.Contains(listing, l => l.StartsWith("INSERT RS_Valve_1 at (0,0,0) normal (0,0,1) rotation 0 deg scale 1,1,1"));
            Assert.False(File.Exists(Path.ChangeExtension(path, ".offset.csv")));
        }

        /// <summary>
        /// The Tank is translated to z=3, and its baked points appear in MeshBuilder's vertex
        /// order, written as REALs with ".0". There is one 'Navisworks' property set per part.
        /// </summary>
        [Fact]
        public void IfcWriter_WritesStoreysFromLevelsTheLengthUnitAndPropertySets()
        {
            var def = Tetra();
            var model = Model(Instance(def, Identity, "Pump", "L1", "P-1"), Instance(def, Translated(0, 0, 3), "Tank", "L2", "T-1"));
            var path = Path.Combine(Fixture.TempDir(), "site.ifc");

            // OverrideUnits "millimeters" is expected to give the .MILLI. prefix on the metre
            // unit.
            new IfcWriter(new ExportOptions { OverrideUnits = "millimeters" }).Write(model, path);

            var ifc = File.ReadAllText(path);
            Assert.StartsWith("ISO-10303-21;", ifc);
            Assert.Contains("FILE_SCHEMA(('IFC4'));", ifc);
            Assert.Contains("IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.)", ifc);
            Assert.Contains(",'L1',$,$,#", ifc);
            Assert.Equal(2, ifc.Split('\n').Count(l => l.Contains("IFCBUILDINGSTOREY(")));
            Assert.Contains("IFCPROPERTYSINGLEVALUE('ELEMENT_TAG',$,IFCTEXT('T-1'),$)", ifc);
            Assert.Equal(2, ifc.Split('\n').Count(l => l.Contains("IFCPROPERTYSET(") && l.Contains("'Navisworks'")));
            Assert.Contains("IFCCARTESIANPOINTLIST3D(((0.0,0.0,3.0),(0.0,1.0,3.0),(1.0,0.0,3.0),(0.0,0.0,4.0)))", ifc);   // REALs
        }

        [Fact]
        public void TransformDecomposer_SplitsARotatedScaledPlacementAndRefusesMirrorsAndShears()
        {
            // scale 2,3,4, then 90 degrees about Z, then moved
            var m = new double[] { 0, 2, 0, 0, -3, 0, 0, 0, 0, 0, 4, 0, 10, 20, 30, 1 };
            // The axis rows (0,2,0), (-3,0,0) and (0,0,4) give scales 2, 3 and 4. For the Z
            // normal, the arbitrary-axis rule gives OCS X = (1,0,0). The unit X row (0,1,0) then
            // measures atan2(1, 0) = 90 degrees.
            Assert.True(TransformDecomposer.TryDecompose(m, out var p));
            Assert.Equal(new double[] { 10, 20, 30 }, p.Position);
            Assert.Equal(new double[] { 0, 0, 1 }, p.Normal);
            Assert.Equal(90, p.RotationDeg, 6);
            Assert.Equal(new double[] { 2, 3, 4 }, p.Scale);
            // Applying the matrix to (1,0,0) takes row 0 plus the translation: (0+10, 2+20, 0+30).
            Assert.Equal(new double[] { 10, 22, 30 }, TransformDecomposer.Apply(m, new double[] { 1, 0, 0 }));

            // turned upside down about X: Z-down normal, measured in its OCS (X axis to world -X)
            Assert.True(TransformDecomposer.TryDecompose(new double[] { 1, 0, 0, 0, 0, -1, 0, 0, 0, 0, -1, 0, 0, 0, 0, 1 }, out var down));
            // For normal (0,0,-1), the OCS X axis is (0,1,0)×(0,0,-1) = (-1,0,0) and OCS Y is
            // (0,1,0). Local X (1,0,0) gives atan2(0, -1) = 180.
            Assert.Equal(new double[] { 0, 0, -1 }, down.Normal);
            Assert.Equal(180, down.RotationDeg, 6);

            // The mirror fails the cross(x,y)·z < 0 test. The shear's unit Y row has a dot product
            // of about 0.707 with X. The projective matrix has m[3] = 0.5. The zero axis has
            // length 0.
            Assert.False(TransformDecomposer.TryDecompose(new double[] { -1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }, out _));  // mirror
            Assert.False(TransformDecomposer.TryDecompose(new double[] { 1, 0, 0, 0, 1, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }, out _));   // shear
            Assert.False(TransformDecomposer.TryDecompose(new double[] { 1, 0, 0, 0.5, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }, out _)); // projective
            Assert.False(TransformDecomposer.TryDecompose(new double[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }, out _));   // zero axis
        }

        [Fact]
        public void MeshBuilder_WeldsWithinTheToleranceTellsWatertightAndKeysEqualMeshesAlike()
        {
            // The second triangle's first two points lie within 0.01 of the first triangle's
            // (0,0,0) and (1,1,0), so they weld: 3 + 1 vertices.
            var open = new MeshBuilder(0.01);
            open.AddTriangle(new double[] { 0, 0, 0 }, new double[] { 1, 0, 0 }, new double[] { 1, 1, 0 });
            open.AddTriangle(new double[] { 0.001, 0, 0 }, new double[] { 1, 1, 0.002 }, new double[] { 0, 1, 0 });
            // Both (0,0,0) and (0.001,0,0) weld to one vertex, so this triangle has a repeated
            // corner and is dropped.
            open.AddTriangle(new double[] { 0, 0, 0 }, new double[] { 0.001, 0, 0 }, new double[] { 0, 1, 0 }); // collapses
            var quad = open.Build();
            Assert.Equal(4, quad.Vertices.Count);
            Assert.Equal(2, quad.Triangles.Count);
            // The quad's four outer edges each belong to only one triangle, so it is open.
            Assert.False(quad.IsClosed);

            Assert.True(Tetra().IsClosed);
            Assert.Equal(Tetra().Key, Tetra().Key);
            Assert.NotEqual(Tetra().Key, quad.Key);
        }

        [Fact]
        public void EdgeVisibility_HidesAFlatQuadsDiagonalAndShowsACubesEdges()
        {
            var quad = new MeshDefinition();
            quad.Vertices.AddRange(new[] { new double[] { 0, 0, 0 }, new double[] { 1, 0, 0 }, new double[] { 1, 1, 0 }, new double[] { 0, 1, 0 } });
            quad.Triangles.Add(new[] { 0, 1, 2 });
            quad.Triangles.Add(new[] { 0, 2, 3 });
            // hidden[t][k] belongs to side k of triangle t, from corner k to the next corner. The
            // diagonal 0–2 is side 2 of the first triangle and side 0 of the second.
            var hidden = EdgeVisibility.Compute(quad, 1);
            Assert.Equal(new[] { false, false, true }, hidden[0]);   // 2-0 is the diagonal
            Assert.Equal(new[] { true, false, false }, hidden[1]);

            var cube = new MeshDefinition();
            // The corner bits follow MeshSimplifier's layout (bit 0 X, bit 1 Y, bit 2 Z), which
            // makes a unit cube.
            for (int c = 0; c < 8; c++) cube.Vertices.Add(new double[] { c & 1, (c >> 1) & 1, (c >> 2) & 1 });
            MeshSimplifier.Apply(cube, ShrinkwrapMode.BoundingBox);   // the box's 12 triangles
            // 12 triangles give 36 sides. Six face diagonals, each shared by two triangles, give
            // 12 hidden sides. The 12 cube edges give 24 shown sides.
            var cubeHidden = EdgeVisibility.Compute(cube, 1);
            // each face hides its one diagonal; the 12 cube edges (24 triangle sides) all show
            Assert.Equal(12, cubeHidden.Sum(t => t.Count(h => h)));
            Assert.Equal(24, cubeHidden.Sum(t => t.Count(h => !h)));
        }
    }
}
