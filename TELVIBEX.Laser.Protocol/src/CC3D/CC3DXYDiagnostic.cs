/*
 * Pairs an XY diagnostic kind with status and detail codes that default to zero, an optional
 * position snapshot and an optional evidence path.
 */
namespace TELVIBEX.Laser.Protocol.CC3D;

internal readonly record struct CC3DXYDiagnostic(
    CC3DXYDiagnosticKind Kind,
    ushort Status = 0,
    ushort Detail = 0,
    CC3DXYPosition? Position = null
)
{
    public string? EvidencePath { get; init; }
}
