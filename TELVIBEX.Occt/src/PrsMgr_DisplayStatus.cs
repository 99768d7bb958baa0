/*
 * Display states are numbered 0 to 2, and the AIS_DS_ aliases have the same values.
 */
namespace TELVIBEX.Occt;

public enum PrsMgr_DisplayStatus : int
{
    Displayed,
    Erased,
    None,
    
    AIS_DS_Displayed = Displayed,
    AIS_DS_Erased = Erased,
    AIS_DS_None = None,
}
