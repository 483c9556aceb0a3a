using Newtonsoft.Json;

namespace u3m
{
    /// <summary>
    /// Appearance of one side of a material.
    /// </summary>
    public class Visualisation
    {
        /// <summary>
        /// The JsonProperty names are the snake_case keys of the file. Renaming a C# property is
        /// harmless, but changing one of these strings changes what is read and written.
        /// </summary>
        [JsonProperty("basecolor")]
        public TextureAndColor Basecolor { get; set; }

        [JsonProperty("alpha")]
        public TextureAndNumber Alpha { get; set; }

        [JsonProperty("anisotropy_value")]
        public TextureAndNumber AnisotropyValue { get; set; }

        [JsonProperty("displacement")]
        public TextureAndNumber Displacement { get; set; }

        [JsonProperty("ior")]
        public TextureAndNumber Ior { get; set; }

        [JsonProperty("normal")]
        public TextureAndNumber Normal { get; set; }

        [JsonProperty("roughness")]
        public TextureAndNumber Roughness { get; set; }

        [JsonProperty("specular_tint")]
        public TextureAndNumber SpecularTint { get; set; }

        [JsonProperty("specular_value")]
        public TextureAndNumber SpecularValue { get; set; }

        [JsonProperty("subsurface_value")]
        public TextureAndNumber SubsurfaceValue { get; set; }
    }

    /// <summary>
    /// Basecolor is the only colour-valued channel; every other channel uses TextureAndNumber.
    /// </summary>
    public class TextureAndColor
    {
        [JsonProperty("constant")]
        public ColorRgb Constant { get; set; }

        [JsonProperty("texture")]
        public TextureAndColorTexture Texture { get; set; }
    }

    public class TextureAndNumber
    {
        /// <summary>
        /// Nullable, so a channel given only by a texture can leave the constant unset.
        /// </summary>
        [JsonProperty("constant")]
        public double? Constant { get; set; }

        [JsonProperty("texture")]
        public TextureAndNumberTexture Texture { get; set; }
    }

    public class TextureAndColorTexture
    {
        [JsonProperty("factor")]
        public ColorRgb Factor { get; set; }

        [JsonProperty("image")]
        public Image Image { get; set; }

        /// <summary>
        /// Only colour textures carry a mode; number textures have a factor and an image only.
        /// </summary>
        [JsonProperty("mode")]
        public TextureMode Mode { get; set; }
    }

    public class TextureAndNumberTexture
    {
        /// <summary>
        /// A plain double, unlike Constant, so an absent factor reads as 0.
        /// </summary>
        [JsonProperty("factor")]
        public double Factor { get; set; }

        [JsonProperty("image")]
        public Image Image { get; set; }
    }

    public class Image
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("width")]
        public double Width { get; set; }

        [JsonProperty("height")]
        public double Height { get; set; }

        [JsonProperty("dpi")]
        public double Dpi { get; set; }

        [JsonProperty("repeat")]
        public Repeat Repeat { get; set; }
    }

    public class Repeat
    {
        [JsonProperty("mode")]
        public RepeatMode Mode { get; set; }

        [JsonProperty("rotation")]
        public double Rotation { get; set; }
    }

    public class ColorRgb
    {
        [JsonProperty("r")]
        public double R { get; set; }

        [JsonProperty("g")]
        public double G { get; set; }

        [JsonProperty("b")]
        public double B { get; set; }
    }
}
