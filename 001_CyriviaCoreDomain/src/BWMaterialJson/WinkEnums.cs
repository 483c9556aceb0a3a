/*
 * Enumerations for material settings: coordinate and diffuse blend modes, finish effects, the
 * channel that normal and specular maps inherit from, tile modes and material kinds. No member has
 * an explicit value, so each one's number is its declaration position, starting at 0.
 */
namespace BWMaterialJson
{
    public enum CoordinateBlendMode
    {
        Multiply,
        Normal,
        Overlay
    }

    public enum DiffuseBlendMode
    {
        Multiply,
        Normal,
        Overlay,
        Recolor
    }

    public enum FinishEffect
    {
        DoubleRounded,
        Flat,
        None,
        Rounded
    }

    public enum NormalInherit
    {
        Diffuse,
        Independent,
        Specular
    }

    public enum SpecularInherit
    {
        Diffuse,
        Independent
    }

    public enum TileMode
    {
        AutoSize,
        MirrorX,
        MirrorXy,
        MirrorY,
        Normal
    }

    public enum TypeEnum
    {
        Artwork,
        Fabric,
        Seam,
        Trim,
        Trim3D,
        TrimEdge
    }
}
