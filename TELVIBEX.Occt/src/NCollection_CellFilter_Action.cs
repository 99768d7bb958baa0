/*
 * Two cell filter actions: Keep is 0 and Purge is 1.
 */
namespace TELVIBEX.Occt;

public enum NCollection_CellFilter_Action : int
{
    CellFilter_Keep = 0,
    CellFilter_Purge = 1,
}
