/*
 * Prepare turns the whole document or the selection into pen groups through MarkJobBuilder.
 * Calculate takes such groups and a caller-supplied compile function that yields a
 * CC3DProtocolTraceSummary, and reduces that summary to a DocumentProcessingEstimate. Tracks that
 * wait on inputs or write outputs are removed before compiling, but whether any existed is still
 * reported. Summaries with non-finite or negative numbers are rejected.
 */
namespace TELVIBEX.Window;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Core.Laser;
using Core.Topology;
using Laser.Protocol.CC3D;

/// <summary>
/// Builds a transport-neutral estimate input from the selected or whole
/// document.
/// No machine, runner or protocol session participates in this path.
/// </summary>
internal static class DocumentProcessingEstimator
{
    internal static List<TELVIBEXPenGroup> Prepare(
        Model document,
        IEnumerable<Body> selection,
        bool selectedOnly,
        LaserPhysicalType laserType)
    {
        // Artwork comes from MainWindow.SelectNormalThreeDArtwork with the selectedOnly flag,
        // together with the document pens, the laser type and the reverse-path setting of
        // SelectionSortService.
        return MarkJobBuilder.BuildPenGroups(
            MainWindow.SelectNormalThreeDArtwork(document, selection, selectedOnly),
            document.Pens,
            laserType,
            double.PositiveInfinity,
            0d,
            true,
            TELVIBEX.Interaction.SelectionSortService.Settings.ReversePath,
            null,
            false,
            null,
            true);
    }

    internal static DocumentProcessingEstimate Calculate(
        IReadOnlyList<TELVIBEXPenGroup> groups,
        Func<IReadOnlyList<TELVIBEXPenGroup>, CC3DProtocolTraceSummary> compile,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(compile);
        // Computed on the unfiltered groups, because the filtering below removes exactly the
        // tracks this flag looks for.
        var hasReturnTarget = groups.Any(static g => g is not null &&
            (g.Tracks?.Any(static t => t is { IsInputWait: true } or { IsOutputWrite: true }) ?? false));
        // Null groups and null tracks are dropped, each group is rebuilt with only its marking
        // tracks, and groups left with no tracks are removed.
        var estimatedGroups = groups
            .Where(static g => g is not null)
            .Select(static g => g.WithTracks(g.Tracks?.Where(static t => t is not null && !t.IsInputWait && !t.IsOutputWrite).ToList() ?? new List<LaserTrack>()))
            .Where(static g => g.Tracks.Count > 0)
            .ToList();
        if (estimatedGroups.Count == 0)
        {
            // With nothing to mark, compile is never called and the estimate is zero, though the
            // I/O flag is still kept.
            return new DocumentProcessingEstimate(0d, 0d, 0d, hasReturnTarget);
        }

        var summary = compile(estimatedGroups)
                      ?? throw new InvalidOperationException("No estimate was produced.");
        // Checked again after compile, since compiling may take long enough for the caller to
        // cancel.
        cancellationToken.ThrowIfCancellationRequested();
        if (!double.IsFinite(summary.EstimatedDurationMs) || summary.EstimatedDurationMs < 0d ||
            !double.IsFinite(summary.TotalMarkDistanceMm) || summary.TotalMarkDistanceMm < 0d ||
            !double.IsFinite(summary.TotalJumpDistanceMm) || summary.TotalJumpDistanceMm < 0d)
        {
            throw new InvalidOperationException("The estimate contains an invalid duration or path length.");
        }

        // The duration arrives in milliseconds and is stored in seconds, so 2500 ms becomes 2.5.
        return new DocumentProcessingEstimate(
            summary.EstimatedDurationMs / 1000d,
            summary.TotalMarkDistanceMm,
            summary.TotalJumpDistanceMm,
            hasReturnTarget);
    }
}
