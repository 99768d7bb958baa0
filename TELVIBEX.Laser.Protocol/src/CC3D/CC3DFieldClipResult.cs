using TELVIBEX.Core.Laser;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// The pen groups cut to the lens field. ParticipationFiltered tells that objects excluded from
/// marking were dropped first; IsEmpty that no markable geometry is left. BoundaryPoints holds, per
/// result track, the indices of the points the clip created on the field edge.
/// </summary>
public sealed record CC3DFieldClipResult(
    IReadOnlyList<TELVIBEXPenGroup> Groups,
    CC3DFieldClipStatistics Statistics,
    bool ParticipationFiltered,
    bool IsEmpty,
    IReadOnlyDictionary<LaserTrack, HashSet<int>> BoundaryPoints);

/// <summary>Counts of one clip, source against result.</summary>
public sealed record CC3DFieldClipStatistics(
    long SourcePointCount,
    long ResultPointCount,
    long OutsidePointCount,
    long SourceSegmentCount,
    long ResultSegmentCount,
    long ClippedSegmentCount,
    long RemovedSegmentCount,
    long IntersectionCount,
    int SourceTrackCount,
    int ResultTrackCount,
    int RemovedTrackCount);
