/*
 * Writes a diagnostics CSV with one row per model instance, one column per header field. For each
 * instance it measures the definition's local bounding box, maps every vertex through LocalToWorld
 * to get a world bounding box, and records whether TransformDecomposer can decompose the matrix.
 * Text fields are quoted and numbers are formatted with the invariant culture, so the file reads
 * the same under any locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JalvoVan.NwExport.Core
{
    /// <summary>
    /// Writes one CSV row per instance: triangle count, local size, world-space
    /// extent as a cross-check of the axis mapping, and whether the matrix
    /// decomposes to a pure insert.
    /// </summary>
    public static class DiagnosticsWriter
    {
        public static void Write(ExportModel model, string path)
        {
            // The second argument is false, so any existing file at this path is overwritten
            // rather than appended to.
            using (var w = new StreamWriter(path, false))
            {
                w.WriteLine("ItemPath,DisplayName,Layer,TriangleCount,LocalSizeX,LocalSizeY,LocalSizeZ," +
                            "WorldMinX,WorldMinY,WorldMinZ,WorldMaxX,WorldMaxY,WorldMaxZ,MatrixDecomposedOk");
                foreach (var inst in model.Instances)
                {
                    var def = inst.Definition;
                    // The local extent uses the definition's raw vertices; the world extent below
                    // uses the same vertices after the matrix, so comparing the two shows how the
                    // placement scales and swaps axes.
                    var (lmin, lmax) = BBox(def.Vertices);
                    var world = def.Vertices.Select(v => TransformDecomposer.Apply(inst.LocalToWorld, v)).ToList();
                    var (wmin, wmax) = BBox(world);
                    // Only whether the decomposition succeeds is recorded; the decomposed parts
                    // are discarded.
                    bool ok = TransformDecomposer.TryDecompose(inst.LocalToWorld, out _);
                    w.WriteLine(string.Join(",",
                        Csv(inst.ItemPath), Csv(inst.DisplayName), Csv(inst.Layer),
                        def.Triangles.Count.ToString(CultureInfo.InvariantCulture),
                        F(lmax[0] - lmin[0]), F(lmax[1] - lmin[1]), F(lmax[2] - lmin[2]),
                        F(wmin[0]), F(wmin[1]), F(wmin[2]),
                        F(wmax[0]), F(wmax[1]), F(wmax[2]),
                        ok.ToString()));
                }
            }
        }

        static (double[] Min, double[] Max) BBox(List<double[]> pts)
        {
            // Starting from inverted extremes lets the first point set both min and max.
            var mn = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var mx = new[] { double.MinValue, double.MinValue, double.MinValue };
            foreach (var p in pts)
                for (int i = 0; i < 3; i++)
                {
                    if (p[i] < mn[i]) mn[i] = p[i];
                    if (p[i] > mx[i]) mx[i] = p[i];
                }
            // With no points the extremes would stay at plus and minus MaxValue, so both are reset
            // to zero and the size columns print 0.0000.
            if (pts.Count == 0) { mn = new double[3]; mx = new double[3]; }
            return (mn, mx);
        }

        static string F(double v) => v.ToString("F4", CultureInfo.InvariantCulture);
        /// <summary>
        /// Every text field is quoted and inner quotes are doubled, so a"b becomes "a""b"; null
        /// writes an empty quoted field.
        /// </summary>
        static string Csv(string s) => "\"" + (s ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }
}
