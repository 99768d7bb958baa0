namespace TELVIBEX.Occt
{
    /// <summary>
    /// RGB is 0. ShadowMap, at 5, is the highest value.
    /// </summary>
    public enum Graphic3d_BufferType : int
    {
        RGB = 0,
        RGBA = 1,
        Depth = 2,
        RGB_RayTraceHdrLeft = 3,
        Red = 4,
        ShadowMap = 5,
    }
}
