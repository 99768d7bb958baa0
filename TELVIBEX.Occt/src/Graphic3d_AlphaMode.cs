/*
 * Int-backed alpha modes 0 to 3, plus an alias of Blend and BlendAuto at -1.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_AlphaMode : int
    {
        Opaque = 0,
        Mask = 1,
        Blend = 2,
        MaskBlend = 3,
        Graphic3d_AlphaMode_Blend = Blend,
        BlendAuto = -1,
    }
}
