/*
 * Seven int-backed status codes numbered 0 to 6, with Done at zero, the enum's default value.
 */
namespace TELVIBEX.Occt
{
    public enum BRepFill_ThruSectionErrorStatus : int
    {
        Done = 0,
        NotDone = 1,
        NotSameTopology = 2,
        ProfilesInconsistent = 3,
        WrongUsage = 4,
        Null3DCurve = 5,
        Failed = 6,
    }
}
