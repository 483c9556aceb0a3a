/*
 * Enumerations for texture repeat modes, schema version, shader kind and texture blending.
 */
using System.Runtime.Serialization;

namespace u3m
{
    public enum RepeatMode
    {
        MirrorX,
        MirrorXy,
        MirrorY,
        Normal,
        Repeat
    }

    public enum Schema
    {
        /// <summary>
        /// Serializers that honor EnumMember write this member as the string 1.0, not its name.
        /// </summary>
        [EnumMember(Value = "1.0")]
        The10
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
        Subtract,
        Texture
    }
}
