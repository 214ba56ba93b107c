// STAND-IN for the Navisworks .NET API: a property value of one kind, read from the model file's
// <property type="..."> (string when no type is given).
using System;
using System.Globalization;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public sealed class VariantData
    {
        readonly string _kind;
        internal readonly string Text;

        VariantData(string kind, string text) { _kind = kind; Text = text ?? string.Empty; }

        /// <summary>
        /// A type outside the listed kinds is kept as given, so that every Is property answers
        /// false for it, while a Navisworks VariantData always has one data type, None included.
        /// </summary>
        internal static VariantData Parse(string kind, string text) => new VariantData((kind ?? "string").ToLowerInvariant(), text);

        public bool IsDisposed => false;
        public bool IsDisplayString => _kind == "string";
        public bool IsIdentifierString => _kind == "identifier";
        public bool IsNamedConstant => _kind == "constant";
        public bool IsBoolean => _kind == "bool";
        public bool IsInt32 => _kind == "int";
        public bool IsDouble => _kind == "double";
        public bool IsDoubleLength => _kind == "length";
        public bool IsDoubleAngle => _kind == "angle";
        public bool IsDoubleArea => _kind == "area";
        public bool IsDoubleVolume => _kind == "volume";
        public bool IsDateTime => _kind == "date";
        public bool IsPoint3D => _kind == "point3d";
        public bool IsPoint2D => _kind == "point2d";
        public bool IsNone => _kind == "none";

        public string ToDisplayString() => Text;
        public string ToIdentifierString() => Text;
        public NamedConstant ToNamedConstant() => new NamedConstant(Text);
        public bool ToBoolean() => bool.Parse(Text);
        public int ToInt32() => int.Parse(Text, CultureInfo.InvariantCulture);
        public double ToDouble() => Number(Text);
        public double ToDoubleLength() => Number(Text);
        public double ToDoubleAngle() => Number(Text);
        public double ToDoubleArea() => Number(Text);
        public double ToDoubleVolume() => Number(Text);
        public DateTime ToDateTime() => DateTime.Parse(Text, CultureInfo.InvariantCulture);
        public Point3D ToPoint3D() { var n = Numbers(); return new Point3D(n[0], n[1], n[2]); }
        public Point2D ToPoint2D() { var n = Numbers(); return new Point2D(n[0], n[1]); }

        /// <summary>Kind and value, as Navisworks shows them: "DisplayString:Pump".</summary>
        public override string ToString() => _kind + ":" + Text;

        static double Number(string s) => double.Parse(s, CultureInfo.InvariantCulture);
        double[] Numbers() => Text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray();
    }

    public sealed class NamedConstant
    {
        internal NamedConstant(string displayName) { DisplayName = displayName; }
        public string DisplayName { get; }
    }

    public sealed class Point3D
    {
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class Point2D
    {
        public Point2D(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }
}
