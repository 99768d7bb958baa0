namespace TELVIBEX.Occt
{
    /// <summary>
    /// Single-bit flags that can be combined with OR. Graphic3d_TextureUnit gives the same five
    /// textures units 0 to 4, so unit = log2(bit); for example, Normal 8 maps to unit 3.
    /// </summary>
    public enum Graphic3d_TextureSetBits : int
    {
        /// <summary>no textures</summary>
        NONE = 0,
        /// <summary>base color / diffuse (or specular) texture</summary>
        BaseColor = 1,
        /// <summary>emissive texture</summary>
        Emissive = 2,
        /// <summary>ambient occlusion texture</summary>
        Occlusion = 4,
        /// <summary>normal map (bump mapping) texture</summary>
        Normal = 8,
        /// <summary>(PBR) metal-roughness combined texture</summary>
        MetallicRoughness = 16,
    }
}
