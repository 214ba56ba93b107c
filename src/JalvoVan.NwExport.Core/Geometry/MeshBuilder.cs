/*
 * Accumulates triangles into a shared vertex list, merging any vertex whose coordinates round to
 * the same multiple of the weld tolerance as an earlier one. Build copies the collected vertices
 * and triangles into a MeshDefinition, adding an XxHash64 key and a closed flag from an edge
 * count. AddTriangle calls must come before Build, which does not clear the builder.
 */
using System.Collections.Generic;
using System.IO.Hashing;

namespace JalvoVan.NwExport.Core
{
  /// <summary>
  /// Collects positions and triangles with welding, then finalises into a
  /// MeshDefinition.
  /// </summary>
  public sealed class MeshBuilder
  {
    private readonly double _tol;
    private readonly Dictionary<(long, long, long), int> _index
      = new Dictionary<(long, long, long), int>();
    private readonly List<double[]> _verts = new List<double[]>();
    private readonly List<int[]> _tris = new List<int[]>();

    public MeshBuilder(double weldTolerance) { _tol = weldTolerance; }

    public int TriangleCount => _tris.Count;

    public void AddTriangle(double[] a, double[] b, double[] c)
    {
      int ia = Weld(a), ib = Weld(b), ic = Weld(c);
      // Two corners that welded to one index make a zero-area triangle, so it is dropped.
      if (ia == ib || ib == ic || ia == ic) return; // collapsed sliver
      _tris.Add(new[] { ia, ib, ic });
    }

    private int Weld(double[] p)
    {
      // With tolerance 0.001, 1.0004 and 0.9996 both quantise to 1000, so the second reuses the
      // first stored position.
      var key = (Q(p[0]), Q(p[1]), Q(p[2]));
      if (_index.TryGetValue(key, out int i)) return i;
      i = _verts.Count;
      _verts.Add(new[] { p[0], p[1], p[2] });
      _index.Add(key, i);
      return i;
    }

    private long Q(double v) { return (long)System.Math.Round(v / _tol); }

    /// <summary>Finalise. Key = XxHash64 over counts, quantised vertices and indices.</summary>
    public MeshDefinition Build()
    {
      var d = new MeshDefinition { Key = ComputeKey() };
      d.Vertices.AddRange(_verts);
      d.Triangles.AddRange(_tris);
      d.IsClosed = IsClosed();
      return d;
    }

    private string ComputeKey()
    {
      var h = new XxHash64();
      void Write(long v) { h.Append(System.BitConverter.GetBytes(v)); }
      Write(_verts.Count); Write(_tris.Count);
      // Hashing quantised values gives meshes equal under the tolerance the same key even when
      // their stored first positions differ slightly.
      foreach (var v in _verts) { Write(Q(v[0])); Write(Q(v[1])); Write(Q(v[2])); }
      foreach (var t in _tris) { Write(t[0]); Write(t[1]); Write(t[2]); }
      return h.GetCurrentHashAsUInt64().ToString("x16");
    }

    /// <summary>A closed (watertight) manifold has every edge shared by exactly two triangles.</summary>
    private bool IsClosed()
    {
      // A closed surface needs at least four triangles.
      if (_tris.Count < 4) return false;
      var edges = new Dictionary<(int, int), int>();
      foreach (var t in _tris)
      {
        Count(edges, t[0], t[1]); Count(edges, t[1], t[2]); Count(edges, t[2], t[0]);
      }
      foreach (var c in edges.Values) if (c != 2) return false;
      return true;
    }

    private static void Count(Dictionary<(int, int), int> edges, int a, int b)
    {
      // Sorting the endpoints counts both windings as one edge, so orientation is not checked.
      var k = a < b ? (a, b) : (b, a);
      edges.TryGetValue(k, out int c);
      edges[k] = c + 1;
    }
  }
}
