/*
 * Int-backed capping flag bits, with None at zero.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_CappingFlags : int
    {
        None = 0,
        ObjectMaterial = 1,
        ObjectTexture = 2,
        ObjectShader = 8,
        /// <summary>
        /// ObjectAspect is 11, the bitwise OR of ObjectMaterial 1, ObjectTexture 2 and ObjectShader
        /// 8.
        /// </summary>
        ObjectAspect = 11,
    }
}
