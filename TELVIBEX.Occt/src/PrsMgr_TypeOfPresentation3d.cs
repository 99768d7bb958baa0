/*
 * Two presentation kinds: AllView is 0 and ProjectorDependent is 1.
 */
namespace TELVIBEX.Occt;

public enum PrsMgr_TypeOfPresentation3d : int
{
    AllView = 0,
    ProjectorDependent = 1,
}
