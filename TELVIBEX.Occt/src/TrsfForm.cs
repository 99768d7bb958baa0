/*
 * Transformation forms are numbered 0 to 8, with Identity first and Other last.
 */
namespace TELVIBEX.Occt;

public enum TrsfForm : int
{
    Identity,
    Rotation,
    Translation,
    PntMirror,
    Ax1Mirror,
    Ax2Mirror,
    Scale,
    CompoundTrsf,
    Other,
}
