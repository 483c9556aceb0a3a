namespace BrowzwearMaterial
{
    /// <summary>
    /// A Browzwear material; only its type is set (Model/_3DFormats/Extensions.ToBrowzwear).
    /// </summary>
    public class Material
    {
        public TypeEnum Type { get; set; }
    }
}
