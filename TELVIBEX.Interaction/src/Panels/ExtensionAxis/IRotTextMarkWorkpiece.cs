using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>
/// A text workpiece prepared for rotary marking: its segments around the axis, each marked by its
/// own submission, and what the controller confirmed of the output so far.
/// </summary>
public interface IRotTextMarkWorkpiece : IDisposable
{
    IReadOnlyList<RotaryTextSplitter.TextSegment> Segments { get; }

    /// <summary>False when the segment emits nothing.</summary>
    bool HasOutputAt(int segment);

    bool HasConfirmedOutput { get; }
    bool CompletedOutputConfirmed { get; }
    bool LastSubmissionHadOutput { get; }
    bool SubmissionOutputConfirmed { get; }

    Task<bool> MarkAsync(int segment, bool completesWorkpiece, CancellationToken ct);

    /// <summary>Marks one segment; <paramref name="position"/>, when given, moves the axis there first.</summary>
    Task<bool> MarkAsync(int segment, bool completesWorkpiece, Func<CancellationToken, Task>? position, CancellationToken ct);
}
