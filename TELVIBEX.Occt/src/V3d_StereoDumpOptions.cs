/*
 * Stereo dump choices are numbered 0 to 3, with MONO at 0.
 */
namespace TELVIBEX.Occt;

public enum V3d_StereoDumpOptions : int
{
    MONO,
    LEFT_EYE,
    RIGHT_EYE,
    BLENDED,
}
