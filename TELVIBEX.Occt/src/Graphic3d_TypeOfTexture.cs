namespace TELVIBEX.Occt
{
    /// <summary>
    /// TOT_1D and TOT_2D alias 0 and 1. TOT_2D_MIPMAP (4) has no TypeOfTexture_ twin.
    /// </summary>
    public enum Graphic3d_TypeOfTexture : int
    {
        TypeOfTexture_1D = 0,
        TypeOfTexture_2D = 1,
        TypeOfTexture_3D = 2,
        /// <summary>	texture contains 6 sides of a cube map	</summary>
        CUBEMAP = 3,
        TOT_2D_MIPMAP = 4,
        TOT_1D = 0,
        TOT_2D = 1,
    }
}
