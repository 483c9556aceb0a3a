namespace U3M.Material
{
    /// <summary>
    /// Same members as TileMode without AutoSize; numbers follow declaration order.
    /// </summary>
    public enum RepeatMode
    {
        MirrorX,
        MirrorXy,
        MirrorY,
        Normal,
    }
    public enum Schema
    {
        The10,
    }
    public enum Shader
    {
        Principled
    }
    public enum TextureMode
    {
        Add,
        Divide,
        Max,
        Min,
        Multiply,
        Overlay,
        Subtract
    }
}
