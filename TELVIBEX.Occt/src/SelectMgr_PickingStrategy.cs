/*
 * Two picking strategies: FirstAcceptable is 0, the default, and OnlyTopmost is 1.
 */
namespace TELVIBEX.Occt;

public enum SelectMgr_PickingStrategy : int
{
    FirstAcceptable,
    OnlyTopmost,
}
