using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Builds the 0x72 frames that download a normalized MM3D correction grid: BEGIN (0x4E42), DATA
/// (0x4E44, start point and point count, then the points' normalized bytes) and COMMIT (0x4E43).
/// BEGIN and COMMIT carry the point count and the CRC32 of the normalized grid.
/// </summary>
internal static class Mm3dCorrectionGridProtocol
{
    internal const ushort BeginSubcommand = 0x4E42;
    internal const ushort CommitSubcommand = 0x4E43;
    internal const ushort DataSubcommand = 0x4E44;

    /// <summary>Points per DATA frame: 40 × 6 bytes keeps the payload within 248 bytes.</summary>
    internal const int PointsPerFrame = 40;

    /// <param name="useCustomizedGrid">False plans the identity grid instead of grid.</param>
    /// <param name="axesUsd">Correction profile; 65535 is the full 3D grid including Z.</param>
    /// <param name="interval">Settling time in milliseconds after the grid is committed.</param>
    /// <param name="requiresIdentityOnDevice">The planned grid must be the identity grid.</param>
    /// <param name="previewLoopCount">Preview loop count kept with the plan.</param>
    /// <param name="stabilizationMilliseconds">Settling time in milliseconds; overrides interval.</param>
    /// <param name="reverseOrder">DATA frames go out last point first.</param>
    internal static Mm3dGridDownloadPlan BuildPlan(
        Mm3dCorGrid grid,
        bool useCustomizedGrid = true,
        ushort axesUsd = ushort.MaxValue,
        int interval = 40,
        bool requiresIdentityOnDevice = false,
        uint? previewLoopCount = null,
        int? stabilizationMilliseconds = null,
        bool reverseOrder = false)
    {
        ArgumentNullException.ThrowIfNull(grid);
        var source = useCustomizedGrid ? grid : Mm3dCorGrid.Identity;
        if (requiresIdentityOnDevice && !IsIdentity(source))
            throw new ArgumentException("The device must hold the identity correction grid.", nameof(grid));
        int settle = stabilizationMilliseconds ?? interval;
        if (settle < 0) throw new ArgumentOutOfRangeException(nameof(interval));
        bool includeZ = axesUsd == ushort.MaxValue;
        byte[] normalized = source.ToNormalizedBytes(includeZ);
        uint crc = Ufw2Package.ComputeCrc32(normalized);
        const ushort points = Mm3dCorGrid.PointCount;

        var data = new List<byte[]>();
        for (int start = 0; start < points; start += PointsPerFrame)
        {
            int count = Math.Min(PointsPerFrame, points - start);
            data.Add(Frame(new CC3DPayloadWriter().U16(DataSubcommand).U16((ushort)start).U16((ushort)count)
                .Bytes(normalized.AsSpan(start * 6, count * 6))));
        }
        if (reverseOrder) data.Reverse();

        var frames = new List<byte[]>(data.Count + 2)
        {
            Frame(new CC3DPayloadWriter().U16(BeginSubcommand).U16(points).U32(crc)),
        };
        frames.AddRange(data);
        frames.Add(Frame(new CC3DPayloadWriter().U16(CommitSubcommand).U16(points).U32(crc)));
        return new Mm3dGridDownloadPlan
        {
            Frames = frames,
            SourceSha256 = source.SourceSha256,
            NormalizedCrc32 = crc,
            IncludeZ = includeZ,
            Profile = axesUsd,
            StabilizationMilliseconds = settle,
            PreviewLoopCount = previewLoopCount,
        };
    }

    private static byte[] Frame(CC3DPayloadWriter payload) =>
        CC3DFrameCodec.EncodeRequest(CC3DOpcode.NormalizedCorrectionGrid, payload.ToArray());

    private static bool IsIdentity(Mm3dCorGrid grid)
    {
        for (int y = 0; y < Mm3dCorGrid.GridSize; y++)
            for (int x = 0; x < Mm3dCorGrid.GridSize; x++)
                if (grid.GetDx(x, y) != 0 || grid.GetDy(x, y) != 0 || grid.GetDz(x, y) != 0) return false;
        return true;
    }
}
