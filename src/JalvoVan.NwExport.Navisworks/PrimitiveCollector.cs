/*
 * Receives primitives from the Navisworks COM geometry callback and passes each triangle to the
 * MeshBuilder given at construction, as three arrays of X, Y and Z. Lines, points and snap points
 * are ignored.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using JalvoVan.NwExport.Core;

namespace JalvoVan.NwExport.Navisworks
{
    /// <summary>
    /// Implements InwSimplePrimitivesCB and forwards triangles to the shared MeshBuilder.
    /// </summary>
    internal sealed class PrimitiveCollector : InwSimplePrimitivesCB
    {
        private readonly MeshBuilder _mesh;

        public PrimitiveCollector(MeshBuilder mesh)
        {
            _mesh = mesh;
        }

        public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3)
        {
            _mesh.AddTriangle(Coord(v1), Coord(v2), Coord(v3));
        }

        public void Line(InwSimpleVertex v1, InwSimpleVertex v2)
        {
            // Polyface mesh only needs triangles.
        }

        public void Point(InwSimpleVertex v1)
        {
        }

        public void SnapPoint(InwSimpleVertex v1)
        {
        }

        private static double[] Coord(InwSimpleVertex v)
        {
            // coord arrives as a one-based COM array, so elements 1 to 3 hold X, Y and Z.
            System.Array arr = (System.Array)v.coord;
            return new double[]
            {
                System.Convert.ToDouble(arr.GetValue(1)),
                System.Convert.ToDouble(arr.GetValue(2)),
                System.Convert.ToDouble(arr.GetValue(3))
            };
        }
    }
}
