using System;

namespace JalvoVan.NwExport.Core
{
    /// <summary>Replaces a definition's mesh by a simpler closed hull (shrinkwrap).</summary>
    public static class MeshSimplifier
    {
        // the box's 12 triangles over its corners (bit 0 = max X, bit 1 = max Y, bit 2 = max Z), wound outwards
        static readonly int[][] BoxTriangles =
        {
            new[] { 0, 2, 3 }, new[] { 0, 3, 1 },   // bottom (-Z)
            new[] { 4, 5, 7 }, new[] { 4, 7, 6 },   // top (+Z)
            new[] { 0, 1, 5 }, new[] { 0, 5, 4 },   // front (-Y)
            new[] { 2, 6, 7 }, new[] { 2, 7, 3 },   // back (+Y)
            new[] { 0, 4, 6 }, new[] { 0, 6, 2 },   // left (-X)
            new[] { 1, 3, 7 }, new[] { 1, 7, 5 }    // right (+X)
        };

        /// <summary>
        /// Rewrites def in place. Any other mode, or a mesh with no vertices, leaves it exactly as
        /// it was.
        /// </summary>
        public static void Apply(MeshDefinition def, ShrinkwrapMode mode)
        {
            if (mode != ShrinkwrapMode.BoundingBox || def.Vertices.Count == 0) return;

            // Seeded with the extremes so the first vertex sets both bounds. double.MinValue is
            // the most negative double, not the smallest positive one.
            var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new[] { double.MinValue, double.MinValue, double.MinValue };
            foreach (var v in def.Vertices)
                for (int i = 0; i < 3; i++)
                {
                    min[i] = Math.Min(min[i], v[i]);
                    max[i] = Math.Max(max[i], v[i]);
                }

            // The old triangle indices point at vertices that are gone, so the triangles are
            // replaced too.
            def.Vertices.Clear();
            // Corner c takes the max on each axis whose bit is set: c = 5 (bits 0 and 2) is (maxX,
            // minY, maxZ).
            for (int c = 0; c < 8; c++)
                def.Vertices.Add(new[] { (c & 1) == 0 ? min[0] : max[0], (c & 2) == 0 ? min[1] : max[1], (c & 4) == 0 ? min[2] : max[2] });
            def.Triangles.Clear();
            // Cloned so later edits to def.Triangles cannot alter the shared static table.
            foreach (var t in BoxTriangles) def.Triangles.Add((int[])t.Clone());
            def.IsClosed = true;
        }
    }
}
