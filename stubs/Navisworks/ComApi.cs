// STAND-IN for the Navisworks COM API and its bridge: a path per item, its fragments with their local triangles
// and placement. COM arrays are 1-based, as in Navisworks.
using System;
using System.Collections;
using System.Linq;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api.ComApi
{
    public static class ComApiBridge
    {
        public static InwOaPath3 ToInwOaPath(ModelItem item) => new InwOaPath3(item);

        public static ModelItem ToModelItem(InwOaPath3 path) => path.Item;
    }
}

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public enum nwEVertexProperty { eNORMAL = 1 }

    public sealed class InwOaPath3
    {
        internal readonly ModelItem Item;
        internal InwOaPath3(ModelItem item) { Item = item; }

        public IEnumerable Fragments() => Item.Fragments.Select(f => new InwOaFragment3(this, f.Matrix, f.Triangles)).ToList();
    }

    public sealed class InwOaFragment3
    {
        readonly double[] _matrix;
        readonly System.Collections.Generic.List<double[]> _triangles;

        internal InwOaFragment3(InwOaPath3 path, double[] matrix, System.Collections.Generic.List<double[]> triangles)
        {
            this.path = path; _matrix = matrix; _triangles = triangles;
        }

        public InwOaPath3 path { get; }

        public object GetLocalToWorldMatrix() => new InwLTransform3f3(OneBased(_matrix));

        /// <summary>Hands each local triangle to the callback.</summary>
        public void GenerateSimplePrimitives(nwEVertexProperty properties, InwSimplePrimitivesCB callback)
        {
            // In this stub the properties argument is ignored and only Triangle is ever called,
            // and each vertex carries only its coordinates; Navisworks also reports lines, points
            // and snap points through the callback, and gives vertex normals when eNORMAL is asked
            // for.
            foreach (var t in _triangles)
                callback.Triangle(new InwSimpleVertex(OneBased(t.Take(3))), new InwSimpleVertex(OneBased(t.Skip(3).Take(3))),
                                  new InwSimpleVertex(OneBased(t.Skip(6).Take(3))));
        }

        static Array OneBased(System.Collections.Generic.IEnumerable<double> values)
        {
            var v = values.ToArray();
            var a = Array.CreateInstance(typeof(double), new[] { v.Length }, new[] { 1 });
            for (int i = 0; i < v.Length; i++) a.SetValue(v[i], i + 1);
            return a;
        }
    }

    public sealed class InwLTransform3f3
    {
        internal InwLTransform3f3(Array matrix) { Matrix = matrix; }
        public object Matrix { get; }
    }

    public sealed class InwSimpleVertex
    {
        internal InwSimpleVertex(Array coord) { this.coord = coord; }
        public object coord { get; }
    }

    public interface InwSimplePrimitivesCB
    {
        void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3);
        void Line(InwSimpleVertex v1, InwSimpleVertex v2);
        void Point(InwSimpleVertex v1);
        void SnapPoint(InwSimpleVertex v1);
    }
}
