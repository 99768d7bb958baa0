/*
 * Update kinds are numbered 0 to 2, so a default-initialized value is Full, not None.
 */
namespace TELVIBEX.Occt;

public enum SelectMgr_TypeOfUpdate : int
{
    Full,
    Partial,
    None
}
