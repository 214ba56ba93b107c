// STAND-IN for the ACadSharp package (not served here): the entities RSXP's Core/DwgWriter.cs writes.
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.Entities
{
    public abstract class Entity
    {
        /// <summary>
        /// Null until set in this stub, while ACadSharp starts each entity on the default layer
        /// "0".
        /// </summary>
        public Layer Layer { get; set; }
        public Color Color { get; set; } = Color.ByLayer;
        public ExtendedDataDictionary ExtendedData { get; } = new ExtendedDataDictionary();

        /// <summary>The entity's own data, one line, for the listing.</summary>
        internal abstract string Describe();
    }

    /// <summary>
    /// Only None and Hidden exist in this stub, whereas ACadSharp's AttributeFlags also has
    /// Constant, Verify and Preset, the DXF attribute flags 2, 4 and 8.
    /// </summary>
    [Flags]
    public enum AttributeFlags { None = 0, Hidden = 1 }

    public sealed class AttributeDefinition : Entity
    {
        public string Tag { get; set; }
        public string Prompt { get; set; }
        public string Value { get; set; }
        public double Height { get; set; }
        public XYZ InsertPoint { get; set; }
        public AttributeFlags Flags { get; set; }
        public TextStyle Style { get; set; }

        internal override string Describe() =>
            "ATTDEF " + Tag + " prompt=" + Prompt + " at " + InsertPoint + " height=" + Height + " flags=" + Flags + " style=" + Style?.Name;
    }

    public sealed class AttributeEntity : Entity
    {
        public string Tag { get; set; }
        public string Value { get; set; }

        internal override string Describe() => "ATTRIB " + Tag + "=" + Value;
    }

    public sealed class Insert : Entity
    {
        /// <summary>An insert of the block, with one attribute for each of the block's attribute definitions.</summary>
        public Insert(BlockRecord block)
        {
            Block = block;
            Attributes = block.Entities.OfType<AttributeDefinition>()
                .Select(d => new AttributeEntity { Tag = d.Tag, Value = d.Value }).ToList();
        }

        public BlockRecord Block { get; }
        public List<AttributeEntity> Attributes { get; }
        public XYZ InsertPoint { get; set; }
        public XYZ Normal { get; set; } = new XYZ(0, 0, 1);
        /// <summary>Radians.</summary>
        public double Rotation { get; set; }
        public double XScale { get; set; } = 1;
        public double YScale { get; set; } = 1;
        public double ZScale { get; set; } = 1;

        internal override string Describe() =>
            "INSERT " + Block.Name + " at " + InsertPoint + " normal " + Normal + " rotation " + XYZ.F(Rotation * 180 / Math.PI) +
            " deg scale " + XYZ.F(XScale) + "," + XYZ.F(YScale) + "," + XYZ.F(ZScale);
    }

    public sealed class TextEntity : Entity
    {
        public string Value { get; set; }
        public double Height { get; set; }
        public XYZ InsertPoint { get; set; }

        internal override string Describe() => "TEXT at " + InsertPoint + " height=" + Height + " \"" + Value + "\"";
    }

    [Flags]
    public enum InvisibleEdgeFlags { None = 0, First = 1, Second = 2, Third = 4, Fourth = 8 }

    public sealed class Face3D : Entity
    {
        public XYZ FirstCorner { get; set; }
        public XYZ SecondCorner { get; set; }
        public XYZ ThirdCorner { get; set; }
        public XYZ FourthCorner { get; set; }
        public InvisibleEdgeFlags Flags { get; set; }

        internal override string Describe() =>
            "3DFACE " + FirstCorner + " " + SecondCorner + " " + ThirdCorner + " " + FourthCorner + " invisible=" + Flags;
    }

    public sealed class VertexFaceMesh
    {
        public VertexFaceMesh(XYZ location) { Location = location; }
        public XYZ Location { get; }
    }

    /// <summary>A face's 1-based vertex indices; a negative index hides the edge that starts there.</summary>
    public sealed class VertexFaceRecord
    {
        public short Index1 { get; set; }
        public short Index2 { get; set; }
        public short Index3 { get; set; }
        public short Index4 { get; set; }
    }

    public sealed class PolyfaceMesh : Entity
    {
        public List<VertexFaceMesh> Vertices { get; } = new List<VertexFaceMesh>();
        public List<VertexFaceRecord> Faces { get; } = new List<VertexFaceRecord>();

        internal override string Describe() =>
            "POLYFACE " + Vertices.Count + " vertices " + Faces.Count + " faces: v " +
            string.Join(" ", Vertices.Select(v => v.Location.ToString())) + " f " +
            string.Join(" ", Faces.Select(f => f.Index1 + "," + f.Index2 + "," + f.Index3 + "," + f.Index4));
    }
}

namespace ACadSharp.XData
{
    public abstract class ExtendedDataRecord
    {
        internal abstract string Describe();
    }

    public sealed class ExtendedDataString : ExtendedDataRecord
    {
        public ExtendedDataString(string value) { Value = value; }
        public string Value { get; }
        internal override string Describe() => Value;
    }

    /// <summary>An entity's XDATA: records by registered application.</summary>
    public sealed class ExtendedDataDictionary : Dictionary<AppId, List<ExtendedDataRecord>> { }
}

namespace CSMath
{
    public struct XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ AxisX => new XYZ(1, 0, 0);
        public static XYZ AxisY => new XYZ(0, 1, 0);

        public override string ToString() => "(" + F(X) + "," + F(Y) + "," + F(Z) + ")";
        internal static string F(double v) => v.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
    }
}
