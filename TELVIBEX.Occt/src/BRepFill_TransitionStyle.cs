/*
 * Three int-backed transition styles numbered 0 to 2, with Modified as the zero default.
 */
namespace TELVIBEX.Occt
{
    public enum BRepFill_TransitionStyle : int
    {
        Modified = 0,
        Right = 1,
        Round = 2,
    }
}
