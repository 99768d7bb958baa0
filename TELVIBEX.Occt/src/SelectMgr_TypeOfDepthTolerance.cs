/*
 * Three depth tolerance kinds, from Uniform at 0 through SensitivityFactor at 2.
 */
namespace TELVIBEX.Occt;

public enum SelectMgr_TypeOfDepthTolerance : int
{
    Uniform, 
    UniformPixels,
    SensitivityFactor,
}
