namespace BWMaterialJson
{
    /// <summary>
    /// Browzwear material.json: name, description and the maps of each side.
    /// </summary>
    public class MaterialJson
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Side Front { get; set; }
        public Side Back { get; set; }

        public class Side
        {
            public NormalLayer Normal { get; set; }
            public DiffuseLayer Diffuse { get; set; }
            public SpecularLayer Specular { get; set; }
        }

        public class NormalLayer
        {
            public TextureMap TextureMap { get; set; }
            /// <summary>
            /// Nullable, so a missing depth stays distinct from a depth of 0.
            /// </summary>
            public double? Depth { get; set; }
        }

        public class DiffuseLayer
        {
            public TextureMap TextureMap { get; set; }
            /// <summary>
            /// Nullable, so a diffuse layer can leave the blend mode unset.
            /// </summary>
            public DiffuseBlendMode? BlendMode { get; set; }
            public Color Color { get; set; }
        }

        public class SpecularLayer
        {
            public TextureMap TextureMap { get; set; }
            public Color Color { get; set; }
        }

        public class TextureMap
        {
            public string ImagePath { get; set; }
            /// <summary>
            /// Dpi and RotationAngle are nullable, so a map without them is not read as 0 dpi or 0
            /// degrees.
            /// </summary>
            public double? Dpi { get; set; }
            public Crop Crop { get; set; }
            public double? RotationAngle { get; set; }
        }

        public class Crop
        {
            /// <summary>
            /// Unlike the map's other numbers these are plain doubles, so a crop always has a width
            /// and height, 0 when unset.
            /// </summary>
            public double Width { get; set; }
            public double Height { get; set; }
        }

        public class Color
        {
            public double R { get; set; }
            public double G { get; set; }
            public double B { get; set; }
        }
    }
}
