/*
 * Holds the result of compiling a planar job as read-only values: pen groups, outline tracks,
 * field size, and totals and estimates for tracks, points, visits, path length and marking time.
 * All of them are set once in the constructor.
 */
using TELVIBEX.Core.Laser;

namespace SOLROVIA.PlanarMarking.Hardware;

internal sealed class CompiledPlanarJob
{
    /// <summary>
    /// Each argument is stored as passed, with no checks. The lists are kept by reference, so
    /// changes a caller makes later to the underlying collections show through here.
    /// </summary>
    internal CompiledPlanarJob(
    IReadOnlyList<TELVIBEXPenGroup> penGroups,
    IReadOnlyList<LaserTrack> outlineTracks,
    double fieldWidthMm,
    double fieldHeightMm,
    long totalTrackCount,
    long totalPointCount,
    long effectivePointVisits,
    double effectivePathLengthMm,
    double estimatedMarkSeconds)
    {
        PenGroups = penGroups;
        OutlineTracks = outlineTracks;
        FieldWidthMm = fieldWidthMm;
        FieldHeightMm = fieldHeightMm;
        TotalTrackCount = totalTrackCount;
        TotalPointCount = totalPointCount;
        EffectivePointVisits = effectivePointVisits;
        EffectivePathLengthMm = effectivePathLengthMm;
        EstimatedMarkSeconds = estimatedMarkSeconds;
    }

    public IReadOnlyList<TELVIBEXPenGroup> PenGroups { get; }

    public IReadOnlyList<LaserTrack> OutlineTracks { get; }

    public double FieldWidthMm { get; }

    public double FieldHeightMm { get; }

    public long TotalTrackCount { get; }

    public long TotalPointCount { get; }

    public long EffectivePointVisits { get; }

    public double EffectivePathLengthMm { get; }

    /// <summary>
    /// Unlike the other properties, this one is visible only inside the assembly.
    /// </summary>
    internal double EstimatedMarkSeconds { get; }
}
