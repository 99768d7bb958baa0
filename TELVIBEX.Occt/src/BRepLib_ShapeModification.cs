/*
 * Five int-backed modification kinds numbered 0 to 4, with Preserved as the zero default.
 */
namespace TELVIBEX.Occt
{
    public enum BRepLib_ShapeModification : int
    {
        Preserved = 0,
        Deleted = 1,
        Trimmed = 2,
        Merged = 3,
        BoundaryModified = 4,
    }
}
