/*
 * Two filter types: AND is 0 and OR is 1.
 */
namespace TELVIBEX.Occt;

public enum SelectMgr_FilterType : int
{
    AND, 
    OR,
}
