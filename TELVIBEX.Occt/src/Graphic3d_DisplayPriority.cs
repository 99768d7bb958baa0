/*
 * Int-backed display priorities from Bottom at 0 to Topmost at 10, with INVALID at -1 below all of
 * them.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_DisplayPriority : int
    {
        INVALID = 0 - 1,
        Bottom = 0,
        AlmostBottom = 1,
        Below2 = 2,
        Below1 = 3,
        Below = 4,
        Normal = 5,
        Above = 6,
        Above1 = 7,
        Above2 = 8,
        Highlight = 9,
        Topmost = 10,
    }
}
