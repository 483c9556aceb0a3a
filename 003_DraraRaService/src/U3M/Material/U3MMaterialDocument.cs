namespace U3M.Material
{
    /// <summary>
    /// A U3M material document (Model/_3DFormats/Extensions.ToBrowzwear reads none of its fields).
    /// </summary>
    public class U3MMaterial
    {
    }
}
