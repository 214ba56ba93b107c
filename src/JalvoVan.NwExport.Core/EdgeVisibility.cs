using System;
using System.Collections.Generic;

namespace JalvoVan.NwExport.Core
{
    /// <summary>
    /// Hides the shared edge of two adjacent triangles whose normals lie within
    /// the threshold angle of each other (parallel or opposite), so faceted
    /// curves lose their chord lines while real corners keep theirs.
    /// Boundary and non-manifold edges always show.
    /// </summary>
    public static class EdgeVisibility
    {
        /// <returns>Per triangle, per edge: true if the edge should be marked invisible.</returns>
        public static bool[][] Compute(MeshDefinition def, double thresholdDeg)
        {
            var tris = def.Triangles;
            var V = def.Vertices;
            var hidden = new bool[tris.Count][];
            // Negative thresholds clamp to 0, giving cos = 1, so only exactly parallel normals
            // hide an edge. The default of 1° gives cos ≈ 0.99985.
            double cos = Math.Cos(Math.Max(0, thresholdDeg) * Math.PI / 180.0);

            var normals = new double[tris.Count][];
            for (int f = 0; f < tris.Count; f++)
            {
                normals[f] = Normal(V[tris[f][0]], V[tris[f][1]], V[tris[f][2]]);
                hidden[f] = new bool[3];
            }

            var edgeFaces = new Dictionary<(int, int), List<int>>();
            for (int f = 0; f < tris.Count; f++)
                for (int i = 0; i < 3; i++)
                {
                    // Edge i runs from corner i to corner (i+1) mod 3, matching hidden[f][i].
                    var key = Key(tris[f][i], tris[f][(i + 1) % 3]);
                    if (!edgeFaces.TryGetValue(key, out var list)) edgeFaces[key] = list = new List<int>(2);
                    list.Add(f);
                }

            for (int f = 0; f < tris.Count; f++)
                for (int i = 0; i < 3; i++)
                {
                    // The lookup always succeeds because the keys were built from this same loop.
                    var list = edgeFaces[Key(tris[f][i], tris[f][(i + 1) % 3])];
                    if (list.Count != 2) continue;   // boundary edges always show
                    // Edges shared by three or more faces are skipped as well.
                    int other = list[0] == f ? list[1] : list[0];
                    // Abs lets opposite-facing normals count as coplanar. A degenerate face has a
                    // zero normal, so its edges hide only when the threshold reaches 90°.
                    if (Math.Abs(Dot(normals[f], normals[other])) >= cos)
                        hidden[f][i] = true;
                }
            return hidden;
        }

        /// <summary>
        /// Ordering the pair makes both windings of a shared edge map to the same key.
        /// </summary>
        static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

        static double[] Normal(double[] a, double[] b, double[] c)
        {
            double ux = b[0] - a[0], uy = b[1] - a[1], uz = b[2] - a[2];
            double vx = c[0] - a[0], vy = c[1] - a[1], vz = c[2] - a[2];
            var n = new[] { uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx };
            double m = Math.Sqrt(Dot(n, n));
            // Near-zero area yields a zero normal rather than dividing by almost nothing.
            if (m < 1e-12) return new double[] { 0, 0, 0 };
            return new[] { n[0] / m, n[1] / m, n[2] / m };
        }

        static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    }
}
