/*
 * Plain data passed to the writers: shared mesh definitions, the instances that place them with a
 * 4x4 matrix, colour, layer, names and attributes, plus model-wide source file and units.
 */
using System.Collections.Generic;

namespace JalvoVan.NwExport.Core
{
    public sealed class MeshDefinition
    {
        public string Key { get; set; }                 // geometry hash; deduplication key
        public List<double[]> Vertices { get; } = new List<double[]>();   // local coordinates
        public List<int[]> Triangles { get; } = new List<int[]>();        // 0-based, consistent winding
        public string BlockName { get; set; }
        public bool IsClosed { get; set; }
        public int ReferenceCount { get; set; }
    }

    public sealed class MeshInstance
    {
        public MeshDefinition Definition { get; set; }
        /// <summary>
        /// Entries 12–14 hold the translation, which relocation reads as the placement origin.
        /// </summary>
        public double[] LocalToWorld { get; set; }      // 16, row-vector convention f.M
        public string Layer { get; set; }
        public (byte R, byte G, byte B) Color { get; set; }
        public string DisplayName { get; set; }
        public string ItemPath { get; set; }
        /// <summary>
        /// Level number for this instance, blank if unknown.
        /// </summary>
        public string Level { get; set; }
        /// <summary>
        /// Keys become per-definition attribute tags in DwgWriter and also XData entries in loose
        /// mode.
        /// </summary>
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
    }

    public sealed class ExportModel
    {
        public string SourceFile { get; set; }
        /// <summary>
        /// The unit name is matched ignoring case against millimeters, centimeters, meters, inches
        /// or feet.
        /// </summary>
        public string Units { get; set; }
        public Dictionary<string, MeshDefinition> Definitions { get; } = new Dictionary<string, MeshDefinition>();
        public List<MeshInstance> Instances { get; } = new List<MeshInstance>();
    }
}
