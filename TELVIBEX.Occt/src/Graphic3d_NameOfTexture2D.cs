/*
 * Int-backed names of 2D textures numbered one after another from 0 to 22, with NOT_2D_UNKNOWN
 * last.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_NameOfTexture2D : int
    {
        NOT_2D_MATRA = 0,
        NOT_2D_ALIENSKIN = 1,
        NOT_2D_BLUE_ROCK = 2,
        NOT_2D_BLUEWHITE_PAPER = 3,
        NOT_2D_BRUSHED = 4,
        NOT_2D_BUBBLES = 5,
        NOT_2D_BUMP = 6,
        NOT_2D_CAST = 7,
        NOT_2D_CHIPBD = 8,
        NOT_2D_CLOUDS = 9,
        NOT_2D_FLESH = 10,
        NOT_2D_FLOOR = 11,
        NOT_2D_GALVNISD = 12,
        NOT_2D_GRASS = 13,
        NOT_2D_ALUMINUM = 14,
        NOT_2D_ROCK = 15,
        NOT_2D_KNURL = 16,
        NOT_2D_MAPLE = 17,
        NOT_2D_MARBLE = 18,
        NOT_2D_MOTTLED = 19,
        NOT_2D_RAIN = 20,
        NOT_2D_CHESS = 21,
        /// <summary>
        /// Values are explicit, so a name placed before this member without renumbering would get a
        /// duplicate value instead of shifting this one from 22.
        /// </summary>
        NOT_2D_UNKNOWN = 22,
    }
}
