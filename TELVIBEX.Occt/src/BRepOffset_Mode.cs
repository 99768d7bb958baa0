/*
 * Three int-backed offset modes numbered 0 to 2, with Skin as the zero default.
 */
namespace TELVIBEX.Occt
{
    public enum BRepOffset_Mode : int
    {
        Skin = 0,
        Pipe = 1,
        RectoVerso = 2,
    }
}
