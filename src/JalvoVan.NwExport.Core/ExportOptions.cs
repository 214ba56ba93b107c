/*
 * Holds the settings the writers read; by default it turns on instancing, hidden attributes and
 * relocation near the origin.
 */
using System.Collections.Generic;

namespace JalvoVan.NwExport.Core
{
    public sealed class ExportOptions
    {
        public GeometryFormat Format { get; set; }
        public LayerStrategy Layers { get; set; }
        public ColorSource Color { get; set; }
        public bool UseBlocks { get; set; }
        public double MinimumItemSize { get; set; }
        public ShrinkwrapMode Shrinkwrap { get; set; }
        public bool ConvertToSolids { get; set; }
        public bool ExplodeToLoose { get; set; }
        public (byte R, byte G, byte B) OverrideColor { get; set; } = (200, 200, 200);
        public double WeldTolerance { get; set; } = 0.01;
        /// <summary>
        /// When false, every instance on the insert path still gets a block of its own.
        /// </summary>
        public bool EnableInstancing { get; set; } = true;
        public List<string> PropertyCategories { get; } = new List<string>();
        public bool AttributesInvisible { get; set; } = true;
        public string AttributeFontFile { get; set; } = "Arial.ttf";
        public bool RelocateNearOrigin { get; set; } = true;
        public string LevelCategory { get; set; } = "";
        public string LevelProperty { get; set; } = "";
        /// <summary>
        /// Blank keeps the model's units; banana also rescales all geometry.
        /// </summary>
        public string OverrideUnits { get; set; } = "";
        /// <summary>
        /// Adjacent faces whose normals lie within this many degrees get their shared edge hidden.
        /// </summary>
        public double HiddenEdgeAngleDeg { get; set; } = 1;
        public string BlockPrefix { get; set; } = "RS_";
    }
}
