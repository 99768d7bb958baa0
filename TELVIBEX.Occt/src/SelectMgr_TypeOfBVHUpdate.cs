/*
 * Five update kinds numbered 0 to 4, with TBU_None last at 4.
 */
namespace TELVIBEX.Occt;

public enum SelectMgr_TypeOfBVHUpdate : int
{
    TBU_Add,
    TBU_Remove,
    TBU_Renew,
    TBU_Invalidate,
    TBU_None,
}
