/*
 * Three modes; TOH_NotSet is 0, so a default-initialized value means unset.
 */
namespace TELVIBEX.Occt;

public enum Prs3d_TypeOfHLR : int
{
    TOH_NotSet,
    TOH_PolyAlgo,
    TOH_Algo,
}
