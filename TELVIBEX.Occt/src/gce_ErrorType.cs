/*
 * Status codes are numbered 0 to 13, with Done at 0 and the error kinds after it.
 */
namespace TELVIBEX.Occt;

public enum gce_ErrorType : int
{
    Done,
    ConfusedPoints,
    NegativeRadius,
    ColinearPoints,
    IntersectionError,
    NullAxis,
    NullAngle,
    NullRadius,
    InvertAxis,
    BadAngle,
    InvertRadius,
    NullFocusLength,
    NullVector,
    BadEquation,
}
