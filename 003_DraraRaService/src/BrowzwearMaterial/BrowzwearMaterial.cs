namespace BrowzwearMaterial
{
    /// <summary>
    /// Members take their numbers from declaration order, so reordering changes any stored integer
    /// value.
    /// </summary>
    public enum TypeEnum
    {
        Artwork,
        Fabric,
        Seam,
        Trim,
        Trim3D
    }

    public enum BlendMode
    {
        Multiply,
        Overlay,
        Recolor
    }
    public enum TileMode
    {
        AutoSize,
        MirrorX,
        MirrorXy,
        MirrorY,
        Normal
    }
}
