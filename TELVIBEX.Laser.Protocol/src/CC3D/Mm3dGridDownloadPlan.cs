namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// A lens correction grid prepared for download to the board: the frames to send, and the
/// identity the board's applied correction is later checked against (the source grid's SHA-256
/// and the CRC32 of the normalized grid). Profile 65535 with IncludeZ is the full 3D grid.
/// </summary>
internal sealed class Mm3dGridDownloadPlan
{
    public IReadOnlyList<byte[]> Frames { get; init; } = [];
    public string SourceSha256 { get; init; } = string.Empty;
    public uint NormalizedCrc32 { get; init; }
    public bool IncludeZ { get; init; }
    public ushort Profile { get; init; }
    /// <summary>Settling time in milliseconds after the grid is committed.</summary>
    public int StabilizationMilliseconds { get; init; }
    /// <summary>Preview loop count the plan was built for, when one was given.</summary>
    public uint? PreviewLoopCount { get; init; }
}
