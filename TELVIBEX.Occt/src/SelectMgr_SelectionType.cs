/*
 * Unknown is -1, so a default-initialized value is Point, not Unknown.
 */
namespace TELVIBEX.Occt;

public enum SelectMgr_SelectionType : int
{
    Unknown = -1, 
    Point   = 0,
    Box     = 1,
    Polyline = 2,
}
