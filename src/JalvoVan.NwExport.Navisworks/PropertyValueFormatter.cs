/*
 * Turns a Navisworks property value into a single string by testing its type flags in a fixed
 * order and formatting the first match. Numbers, dates and points use the invariant culture, and
 * doubles use G17 so they round-trip without loss. Booleans become Yes or No. Null, disposed and
 * None values give an empty string.
 */
using System;
using System.Globalization;
using Autodesk.Navisworks.Api;

namespace JalvoVan.NwExport.Navisworks
{
    /// <summary>
    /// Converts Navisworks VariantData into text for DWG attributes.
    /// </summary>
    internal static class PropertyValueFormatter
    {
        public static string ToText(VariantData v)
        {
            if (v == null || v.IsDisposed)
                return string.Empty;

            CultureInfo invariant = CultureInfo.InvariantCulture;

            if (v.IsDisplayString)
                return v.ToDisplayString();

            if (v.IsIdentifierString)
                return v.ToIdentifierString();

            if (v.IsNamedConstant)
                return v.ToNamedConstant().DisplayName;

            if (v.IsBoolean)
                return v.ToBoolean() ? "Yes" : "No";

            if (v.IsInt32)
                return v.ToInt32().ToString(invariant);

            if (v.IsDouble)
                return v.ToDouble().ToString("G17", invariant);

            if (v.IsDoubleLength)
                return v.ToDoubleLength().ToString("G17", invariant);

            if (v.IsDoubleAngle)
                return v.ToDoubleAngle().ToString("G17", invariant);

            if (v.IsDoubleArea)
                return v.ToDoubleArea().ToString("G17", invariant);

            if (v.IsDoubleVolume)
                return v.ToDoubleVolume().ToString("G17", invariant);

            // Dates are written without a time zone, for example 2020-01-31 14:05:00.
            if (v.IsDateTime)
                return v.ToDateTime().ToString("yyyy-MM-dd HH:mm:ss", invariant);

            if (v.IsPoint3D)
            {
                Point3D p = v.ToPoint3D();
                // The coordinates are comma-joined: a point of 1.5, 2, 0 gives 1.5,2,0.
                return string.Format(invariant,
                    "{0:G17},{1:G17},{2:G17}",
                    p.X, p.Y, p.Z);
            }

            if (v.IsPoint2D)
            {
                Point2D p = v.ToPoint2D();
                return string.Format(invariant,
                    "{0:G17},{1:G17}",
                    p.X, p.Y);
            }

            if (v.IsNone)
                return string.Empty;

            // Any other type falls back to ToString with everything up to and including the first
            // colon removed, so "Kind:text" gives "text"; a string with no colon is returned
            // whole.
            string fallback = v.ToString();
            int colon = fallback.IndexOf(':');
            if (colon >= 0)
                return fallback.Substring(colon + 1);
            return fallback;
        }
    }
}
