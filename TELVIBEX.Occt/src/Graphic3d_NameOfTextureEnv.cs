/*
 * Int-backed environment texture names numbered 0 to 8, with NOT_ENV_UNKNOWN last at 8 and
 * NOT_ENV_CLOUDS as the zero default.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_NameOfTextureEnv : int
    {
        NOT_ENV_CLOUDS = 0,
        NOT_ENV_CV = 1,
        NOT_ENV_MEDIT = 2,
        NOT_ENV_PEARL = 3,
        NOT_ENV_SKY1 = 4,
        NOT_ENV_SKY2 = 5,
        NOT_ENV_LINES = 6,
        NOT_ENV_ROAD = 7,
        NOT_ENV_UNKNOWN = 8,
    }
}
