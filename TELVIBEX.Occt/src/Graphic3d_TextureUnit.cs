namespace TELVIBEX.Occt
{
    /// <summary>
    /// Many names share a value: TextureUnit_0, BaseColor and EnvMap are all 0, so a switch
    /// statement or Enum.GetName cannot tell them apart.
    /// </summary>
    public enum Graphic3d_TextureUnit : int
    {
        /// <summary>	first free texture unit for application purposes</summary>
        TextureUnit_0 = 0,
        TextureUnit_1 = 1,
        TextureUnit_2 = 2,
        TextureUnit_3 = 3,
        TextureUnit_4 = 4,
        TextureUnit_5 = 5,
        TextureUnit_6 = 6,
        TextureUnit_7 = 7,
        TextureUnit_8 = 8,
        TextureUnit_9 = 9,
        TextureUnit_10 = 10,
        TextureUnit_11 = 11,
        TextureUnit_12 = 12,
        TextureUnit_13 = 13,
        TextureUnit_14 = 14,
        /// <summary>	last free texture unit for application purposes</summary>
        TextureUnit_15 = 15,
        /// <summary>	texture unit for base color for PBR textures</summary>
        BaseColor = 0,
        /// <summary>	texture unit for emissive texture</summary>
        Emissive = 1,
        /// <summary>	texture unit for ambient occlusion texture</summary>
        Occlusion = 2,
        /// <summary>	texture unit for normal map texture</summary>
        Normal = 3,
        /// <summary>	texture unit for metallic-roughness combined texture</summary>
        MetallicRoughness = 4,
        /// <summary>	texture unit for environment cubemap</summary>
        EnvMap = 0,
        /// <summary>	texture unit for point sprites</summary>
        PointSprite = 1,
        /// <summary>	texture unit used for depth peeling</summary>
        DepthPeelingDepth = 0 - 6,
        /// <summary>	textual unit used for depth peeling</summary>
        DepthPeelingFrontColor = 0 - 5,
        /// <summary>	textual unit used for sampling shadow map with shadow mapping technique</summary>
        ShadowMap = 0 - 4,
        /// <summary>
        /// The reserved units are negative, from -6 to -1, so they stay apart from the application
        /// units 0 to 15. PbrEnvironmentLUT is -3.
        /// </summary>
        PbrEnvironmentLUT = 0 - 3,
        /// <summary>	diffuse SH (for image based lighting)</summary>
        PbrIblDiffuseSH = 0 - 2,
        PbrIblSpecular = 0 - 1,
    }
}
