/*
 * Int-backed shader stage bits; each member is a distinct power of two from 1 to 32, and zero
 * names no member.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_TypeOfShaderObject : int
    {
        TOS_VERTEX = 1,
        TOS_TESS_CONTROL = 1 << 1,
        TOS_TESS_EVALUATION = 1 << 2,
        TOS_GEOMETRY = 1 << 3,
        TOS_FRAGMENT = 1 << 4,
        TOS_COMPUTE = 1 << 5,
    }
}
