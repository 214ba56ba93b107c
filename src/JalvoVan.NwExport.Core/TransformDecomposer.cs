using System;

namespace JalvoVan.NwExport.Core
{
    /// <summary>A placement an INSERT can carry: position, extrusion normal, rotation in the normal's OCS, scale.</summary>
    public sealed class Placement
    {
        public double[] Position { get; set; }
        public double[] Normal { get; set; }
        /// <summary>
        /// Always in [0, 360) when set by TryDecompose.
        /// </summary>
        public double RotationDeg { get; set; }
        /// <summary>
        /// Per-axis lengths of the matrix rows, always above 1e-12 and never negative, because
        /// mirrors are rejected.
        /// </summary>
        public double[] Scale { get; set; }
    }

    /// <summary>
    /// 4x4 placement matrices in the row-vector convention ([x y z 1]·M, translation in m[12..14]).
    /// </summary>
    public static class TransformDecomposer
    {
        /// <summary>
        /// Tolerance for the last column and the unit-axis tests. Zero axes use the tighter 1e-12
        /// on raw lengths.
        /// </summary>
        const double Eps = 1e-6;

        /// <summary>
        /// Maps a point as a row vector: with identity axes and m[12..14] = (10,0,0), point (1,2,3)
        /// gives (11,2,3).
        /// </summary>
        public static double[] Apply(double[] m, double[] p)
        {
            return new[]
            {
                p[0] * m[0] + p[1] * m[4] + p[2] * m[8] + m[12],
                p[0] * m[1] + p[1] * m[5] + p[2] * m[9] + m[13],
                p[0] * m[2] + p[1] * m[6] + p[2] * m[10] + m[14]
            };
        }

        /// <summary>
        /// Splits the matrix into an insert placement. False for a projective matrix, a shear,
        /// a mirror (negative determinant) or a zero axis: those cannot be an INSERT.
        /// </summary>
        public static bool TryDecompose(double[] m, out Placement p)
        {
            p = null;
            // The last column must be (0,0,0,1); anything else is projective.
            if (Math.Abs(m[3]) > Eps || Math.Abs(m[7]) > Eps || Math.Abs(m[11]) > Eps || Math.Abs(m[15] - 1) > Eps)
                return false;

            var x = new[] { m[0], m[1], m[2] };
            var y = new[] { m[4], m[5], m[6] };
            var z = new[] { m[8], m[9], m[10] };
            double sx = Length(x), sy = Length(y), sz = Length(z);
            // A zero axis has no direction and would divide by zero when normalised below.
            if (sx < 1e-12 || sy < 1e-12 || sz < 1e-12) return false;
            x = Scaled(x, 1 / sx); y = Scaled(y, 1 / sy); z = Scaled(z, 1 / sz);

            // Once normalised, the axes must be perpendicular; a non-zero dot product means shear.
            if (Math.Abs(Dot(x, y)) > Eps || Math.Abs(Dot(y, z)) > Eps || Math.Abs(Dot(z, x)) > Eps) return false;
            // A negative triple product means left-handed axes, that is, a mirror.
            if (Dot(Cross(x, y), z) < 0) return false;

            // AutoCAD's arbitrary-axis rule gives the OCS X axis of the normal; the rotation is measured from it
            var ax = Math.Abs(z[0]) < 1.0 / 64 && Math.Abs(z[1]) < 1.0 / 64
                ? Cross(new double[] { 0, 1, 0 }, z)
                : Cross(new double[] { 0, 0, 1 }, z);
            // Never zero: the 1/64 test picks Y only when z is close to Z, so the cross product
            // cannot vanish.
            ax = Scaled(ax, 1 / Length(ax));
            var ay = Cross(z, ax);
            // The angle of x inside the OCS plane; x lying along ay gives 90.
            double rotation = Math.Atan2(Dot(x, ay), Dot(x, ax)) * 180.0 / Math.PI;

            p = new Placement
            {
                Position = new[] { m[12], m[13], m[14] },
                Normal = z,
                RotationDeg = rotation < 0 ? rotation + 360 : rotation,
                Scale = new[] { sx, sy, sz }
            };
            return true;
        }

        static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        static double Length(double[] a) => Math.Sqrt(Dot(a, a));
        static double[] Scaled(double[] a, double f) => new[] { a[0] * f, a[1] * f, a[2] * f };
        static double[] Cross(double[] a, double[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
    }
}
