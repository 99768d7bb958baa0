/*
 * Highlight kinds are numbered 0 to 5, and NB at 6 equals the number of members before it.
 */
namespace TELVIBEX.Occt;

public enum Prs3d_TypeOfHighlight : int
{
    None,
    Selected,
    Dynamic,
    LocalSelected,
    LocalDynamic,
    SubIntensity,
    NB,
}
