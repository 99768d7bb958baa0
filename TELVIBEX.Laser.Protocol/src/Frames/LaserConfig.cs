using System.Collections.Generic;

namespace TELVIBEX.Laser.Protocol.Frames;

/// <summary>
/// Laser type configuration bundle. Exposes the (TypeId, TypeFlags) combo and
/// the subset of pre-MARK opcodes that each laser family requires.
/// </summary>
public class LaserConfig
{
    /// <summary>Type ID.</summary>
    public ushort TypeId { get; set; }

    /// <summary>Type Flags.</summary>
    public ushort TypeFlags { get; set; }

    /// <summary>
    /// Whether this laser type uses the 0x06 LaserParams opcode. Active for MOPA.
    /// </summary>
    public bool Sends0x06 { get; set; }

    /// <summary>Whether this laser type uses 0x17 (CO₂ pre-ionise).</summary>
    public bool Sends0x17 { get; set; }

    /// <summary>Whether this laser type uses 0x18 (UV).</summary>
    public bool Sends0x18 { get; set; }

    /// <summary>E value of the point/dot frame.</summary>
    public ushort PointDotE { get; set; }
}

/// <summary>
/// Per-family opcode configurations.
/// </summary>
public static class LaserConfigs
{
    /// <summary>
    /// Indexing with a LaserType that has no entry throws KeyNotFoundException, and
    /// AppendShapeConfigBlock does not catch it. Each entry sets at most one of
    /// Sends0x06/0x18/0x17. The builder tests them in that order, so Fiber, with none set, takes
    /// the default path. Only Co2 has a different PointDotE.
    /// </summary>
    public static readonly IReadOnlyDictionary<LaserType, LaserConfig> Map =
        new Dictionary<LaserType, LaserConfig>
        {
            [LaserType.Fiber] = new()
            {
                TypeId = 0x0000, TypeFlags = 0x4000,
                Sends0x06 = false, Sends0x17 = false, Sends0x18 = false,
                PointDotE = 0x021B,
            },
            [LaserType.Mopa] = new()
            {
                TypeId = 0x1100, TypeFlags = 0x4000,
                Sends0x06 = true, Sends0x17 = false, Sends0x18 = false,
                PointDotE = 0x021B,
            },
            [LaserType.Yag] = new()
            {
                TypeId = 0x3300, TypeFlags = 0x4000,
                Sends0x06 = false, Sends0x17 = false, Sends0x18 = true,
                PointDotE = 0x021B,
            },
            [LaserType.Uv] = new()
            {
                TypeId = 0x4400, TypeFlags = 0x4000,
                Sends0x06 = false, Sends0x17 = false, Sends0x18 = true,
                PointDotE = 0x021B,
            },
            [LaserType.Co2] = new()
            {
                TypeId = 0x2200, TypeFlags = 0x4000,
                Sends0x06 = false, Sends0x17 = true, Sends0x18 = false,
                PointDotE = 0x021C,
            },
        };
}
