/*
 * Seven int-backed data type tags numbered 0 to 6, with USHORT at zero.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_TypeOfData : int
    {
        USHORT = 0,
        UINT = 1,
        VEC2 = 2,
        VEC3 = 3,
        VEC4 = 4,
        VEC4UB = 5,
        FLOAT = 6,
    }
}
