/*
 * Holds an immutable record of how much of one source edge is kept at a given pose. It stores the
 * edge's identity object, whether the piece is a generated terminal tail, the original and
 * retained endpoints at that pose, and the kept span as start and end fractions. Only code in the
 * same assembly can construct it.
 */
using TELVIBEX.Occt;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>在当前位姿下保留的一段源边。</summary>
public sealed class RotarySurfaceCutFragment
{
    internal RotarySurfaceCutFragment(object sourceEdge, bool terminalTail,
        Pnt originalStart, Pnt originalEnd, Pnt retainedStart, Pnt retainedEnd,
        double start, double end)
    {
        SourceEdgeIdentity = sourceEdge;
        IsGeneratedTerminalTail = terminalTail;
        OriginalEdgeStartAtThisPose = originalStart;
        OriginalEdgeEndAtThisPose = originalEnd;
        RetainedEdgeStartAtThisPose = retainedStart;
        RetainedEdgeEndAtThisPose = retainedEnd;
        SourceStartFraction = start;
        SourceEndFraction = end;
    }
    public object SourceEdgeIdentity { get; }
    public bool IsGeneratedTerminalTail { get; }
    public Pnt OriginalEdgeStartAtThisPose { get; }
    public Pnt OriginalEdgeEndAtThisPose { get; }
    public Pnt RetainedEdgeStartAtThisPose { get; }
    public Pnt RetainedEdgeEndAtThisPose { get; }
    public double SourceStartFraction { get; }
    public double SourceEndFraction { get; }
    /// <summary>
    /// The whole source edge is kept at this pose: no generated tail, from fraction 0 to 1.
    /// </summary>
    public bool IsCompleteSourceEdgeObservation =>
        !IsGeneratedTerminalTail && SourceStartFraction == 0d && SourceEndFraction == 1d;
}
