/*
 * Gives each spiral data setting a fixed integer key, from 0 to 19, covering radii, pitch, loops,
 * direction and drawing options.
 */
namespace TELVIBEX.Core.Shapes.Primitives;

internal enum SpiralDataField
{
    RadiusX = 0,
    RadiusY = 1,
    MinRadius = 2,
    MinPitch = 3,
    MaxPitch = 4,
    PitchIncrement = 5,
    OuterLoops = 6,
    InnerLoops = 7,
    Mode = 8,
    Direction = 9,
    PenIndex = 10,
    CounterClockwise = 11,
    EqualRadius = 12,
    DoubleSpiral = 13,
    DoubleStart = 14,
    FixedPitch = 15,
    OuterCircle = 16,
    InnerCircle = 17,
    AlgorithmVersion = 18,
    DrawingTransform = 19
}
