// STAND-IN for the ACadSharp package (not served here): only the members RSXP's Core/DwgWriter.cs calls.
// It keeps the document in memory; ACadSharp.IO.DwgWriter writes it as a plain-text listing, not a DWG.
using System.Collections.Generic;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.Types.Units;

namespace ACadSharp
{
    public enum ACadVersion { AC1032 }

    public sealed class CadHeader
    {
        public UnitsType InsUnits { get; set; }
    }

    public sealed class CadDocument
    {
        /// <summary>
        /// Only layer 0 is created here. ACadSharp's own CadDocument also creates its other default
        /// entries, such as the model and paper space block records.
        /// </summary>
        public CadDocument(ACadVersion version)
        {
            Version = version;
            Layers.Add(new Layer("0") { Color = new Color(255, 255, 255) });   // every drawing holds layer 0
        }

        public ACadVersion Version { get; }
        public CadHeader Header { get; } = new CadHeader();
        public Table<Layer> Layers { get; } = new Table<Layer>();
        public Table<TextStyle> TextStyles { get; } = new Table<TextStyle>();
        public Table<BlockRecord> BlockRecords { get; } = new Table<BlockRecord>();
        public Table<UCS> UCSs { get; } = new Table<UCS>();
        public Table<AppId> AppIds { get; } = new Table<AppId>();
        /// <summary>Model space.</summary>
        public List<Entity> Entities { get; } = new List<Entity>();
    }

    /// <summary>A true colour, or an ACI index: 0 by block, 256 by layer.</summary>
    public struct Color
    {
        readonly bool _isTrue;

        public Color(byte r, byte g, byte b) { R = r; G = g; B = b; Index = -1; _isTrue = true; }
        Color(short index) { R = G = B = 0; Index = index; _isTrue = false; }

        public static Color ByBlock => new Color(0);
        internal static Color ByLayer => new Color(256);

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public short Index { get; }

        public override string ToString() =>
            _isTrue ? R + "," + G + "," + B : Index == 0 ? "ByBlock" : "ByLayer";
    }
}

namespace ACadSharp.Types.Units
{
    public enum UnitsType { Unitless = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }
}
