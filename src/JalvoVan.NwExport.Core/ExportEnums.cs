namespace JalvoVan.NwExport.Core
{
    /// <summary>How each mesh is written into the DWG.</summary>
    public enum GeometryFormat
    {
        /// <summary>One polyface mesh per part ("Polyface mesh (recommended)").</summary>
        Dwg3DFace,
        /// <summary>One 3DFACE per triangle.</summary>
        Faces3D
    }

    /// <summary>Which layer each part lands on.</summary>
    public enum LayerStrategy
    {
        /// <summary>The parent item's name.</summary>
        ByParent,
        /// <summary>The item's ancestors in the selection tree, joined.</summary>
        ByPathLastLevelMe,
        /// <summary>The first saved selection set holding the item.</summary>
        BySelectionSet,
        /// <summary>Layers from the selection tree: the same as <see cref="ByPathLastLevelMe"/>.</summary>
        FromSelectionTree = ByPathLastLevelMe
    }

    /// <summary>Where each part's colour comes from.</summary>
    public enum ColorSource
    {
        /// <summary>
        /// First member, so a default ColorSource is FromModel.
        /// </summary>
        FromModel,
        /// <summary>
        /// No member sets an explicit value, so FromModel is 0 and OverridePalette is 1.
        /// </summary>
        OverridePalette
    }

    /// <summary>Whether meshes are replaced by a simpler closed hull before writing.</summary>
    public enum ShrinkwrapMode
    {
        /// <summary>
        /// Off leaves meshes untouched: MeshSimplifier.Apply returns at once for any mode other
        /// than BoundingBox.
        /// </summary>
        Off,
        /// <summary>The closed axis-aligned bounding box.</summary>
        BoundingBox
    }
}
