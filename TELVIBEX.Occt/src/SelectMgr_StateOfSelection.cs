/*
 * States run from -2 to 1, so a default-initialized value is Deactivated, not Unknown.
 */
namespace TELVIBEX.Occt;

public enum SelectMgr_StateOfSelection : int
{
    Any = -2,
    Unknown = -1, 
    Deactivated = 0,
    Activated = 1,
}
