/*
 * Prepares laser jobs from a document whose shapes carry wrapped 3D engraving, and defines the
 * pen-group and configuration records those jobs use. WrappedMarkGeometrySnapshot serializes the
 * document once in Capture, sharing a coat mesh storage through the serialization context. Each
 * Build then deserializes a private document from that text, finds the recorded bodies by Guid and
 * passes them to MarkJobBuilder. Capture must succeed before Build, and Dispose releases the coat
 * storage both steps hand to their contexts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Laser;

/// <summary>
/// A complete, caller-owned copy of the red-light-affecting document state.
/// Restoration allocates a private graph so worker jobs never mutate the UI document.
/// </summary>
[SuppressMessage("Usage", "MA0090:Remove this redundant lock", Justification = "The identity check is part of the disposed-state protocol.")]
public sealed class WrappedMarkGeometrySnapshot : IDisposable
{
    /// <summary>
    /// Wraps capture and restore failures. The internal constructor keeps creation inside this
    /// assembly, and callers can still catch it as InvalidOperationException.
    /// </summary>
    public sealed class SnapshotException : InvalidOperationException
    {
        internal SnapshotException(Exception inner) : base("Could not snapshot wrapped marking geometry.", inner)
        {
        }
    }
    private RedLightGeometrySnapshot _snapshot;
    /// <summary>
    /// Guids of the bodies given to Capture, kept in their original order so Restore returns the
    /// matching bodies from each fresh document in that order.
    /// </summary>
    private readonly Guid[] _bodyIds;
    private readonly SurfaceCoatMesh.CloneStorage _coatStorage = new();

    private WrappedMarkGeometrySnapshot(IReadOnlyList<Body> bodies)
    {
        _bodyIds = [.. bodies.Select(static body => body.Guid)];
    }

    /// <summary>
    /// Qualifies only geometry with a wrapped binding, and excludes bodies with auto-rotating hatch
    /// or enabled auto text. Build passes null state for both of those features.
    /// </summary>
    public static bool CanPrepare(IReadOnlyList<Body> bodies)
        => HasWrappedGeometry(bodies)
        && !MarkJobBuilder.HasAutoRotateHatch(bodies)
        && !bodies.Any(static body => AutoTextShapeTraversal.GetEnabledTexts(body?.Shape).Count > 0);

    public static bool HasWrappedGeometry(IReadOnlyList<Body> bodies)
    {
        // Visited shapes are matched by reference, not Equals. A shape reached through several
        // groups or modifiers is therefore inspected once, and a cycle cannot recurse forever.
        var visited = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
        var hasBinding = false;
        void Visit(Shape? shape)
        {
            if (hasBinding || shape == null || !visited.Add(shape))
            {
                return;
            }

            // A binding means 3D engraving is enabled and its model is a CustomBackingModel with a
            // chart mapping. Other shapes matter only through their children or operands.
            if (shape is IEngravable { Engraving: { Enable3D: true, Model3D: CustomBackingModel { HasChartMapping: true } } })
            {
                hasBinding = true;
            }
            if (shape is Group2D group)
            {
                foreach (var child in group.Children)
                {
                    Visit(child?.Shape);
                }
            }
            if (shape is ModifierBase2D modifier)
            {
                foreach (var operand in modifier.Operands)
                {
                    // Body operands are unwrapped to their shape. Operands that are neither become
                    // null and are skipped by the null check.
                    Visit(operand is BodyShapeOperand body ? body.Shape : operand as Shape);
                }
            }
        }
        // Stops at the first body with a binding. An empty list returns false.
        foreach (var body in bodies)
        {
            Visit(body?.Shape);
            if (hasBinding)
            {
                return true;
            }
        }
        return false;
    }

    public static WrappedMarkGeometrySnapshot Capture(Model document, IReadOnlyList<Body> bodies)
    {
        var snapshot = new WrappedMarkGeometrySnapshot(bodies);
        try
        {
            var context = new SerializationContext(SerializationScope.Clipboard);
            context.SetInstance(snapshot._coatStorage);
            // Throttles the memory check. After a check at N bytes, nothing is checked again until
            // the count passes N + 1 MiB: a report at 100 bytes defers the next check to
            // 1,048,677. The checked cast throws on overflow.
            ulong checkedThrough = 0;
            // Text and ImageGeneratedShape objects are written through read-only serialization
            // proxies. Every other value is written as is.
            snapshot._snapshot = RedLightGeometrySnapshot.Capture(document, bytes =>
            {
                if (bytes <= checkedThrough)
                {
                    return;
                }

                checkedThrough = bytes + 1024UL * 1024;
                SurfaceMeshMemoryBudget.EnsureMappingHeadroom(checked((long)checkedThrough));
            }, static value => value switch
            {
                Text text => text.CreateReadonlySerializationProxy(),
                ImageGeneratedShape image => image.CreateReadonlySerializationProxy(),
                _ => value
            }, context);
            // A capture that reported errors to the context is rejected, not kept as a partial
            // snapshot.
            if (context.HasErrors)
            {
                throw new InvalidOperationException("The wrapped marking snapshot could not be captured.");
            }
            snapshot._coatStorage.Seal();
            return snapshot;
        }
        catch (Exception exception)
        {
            // Every exception, including a memory-budget or overflow failure raised in the
            // callback, disposes the partial snapshot and is rethrown as SnapshotException.
            snapshot.Dispose();
            throw new SnapshotException(exception);
        }
    }

    public (List<TELVIBEXPenGroup> PenGroups, MarkBuildStatistics Statistics) Build(
        LaserPhysicalType laserType, double maxSpeed, double minSpeed, bool reversePath,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // The three scopes open before the document exists and close in reverse order when Build
        // returns or throws. The barrier receives its Model only after Restore.
        using var diagnosticScope = CoreContext.Current.MessageHandler.BeginDetachedGeometryPreview();
        using var documentBarrier = new CoreContext.DetachedDocumentScope(cancellation);
        using var preparedMatrices = Text.BeginPreparedConstruction();
        // Each call deserializes a new document from the same text, so repeated builds never share
        // a restored document.
        var (document, bodies) = Restore();
        documentBarrier.Model = document;
        cancellation.ThrowIfCancellationRequested();
        // Jumps are generated and validation is relaxed. Auto text and auto-rotate hatch state are
        // null, matching what CanPrepare excludes, and the pens come from the restored document.
        var groups = MarkJobBuilder.BuildPenGroups(bodies, document.Pens, laserType,
            out var statistics, maxSpeed, minSpeed, generateJump: true, reversePath: reversePath,
            autoTextState: null, strictValidation: false, autoRotateHatchState: null,
            preparedAnimationGeometry: true);
        cancellation.ThrowIfCancellationRequested();
        return (groups, statistics);
    }

    private (Model Document, Body[] Bodies) Restore()
    {
        try
        {
            var context = _snapshot.CreateReadContext();
            context.SetInstance(_coatStorage);
            // Requires headroom for twice the resident estimate before deserializing. The checked
            // product throws on overflow, and the catch below wraps it.
            SurfaceMeshMemoryBudget.EnsureMappingHeadroom(checked((long)_snapshot.ResidentManagedEstimate * 2L));
            var document = Serializer.Deserialize<Model>(new Reader(_snapshot.Text), context);
            if (document is null || context.HasErrors)
            {
                throw new InvalidOperationException("The wrapped marking snapshot could not be restored.");
            }
            // A Guid that is missing, or that resolves to something other than a Body, aborts the
            // restore.
            var bodies = _bodyIds.Select(id => document.FindInstance(id) as Body
                ?? throw new InvalidOperationException("A marking object is missing from the snapshot.")).ToArray();
            return (document, bodies);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation passes through unwrapped, and every other failure becomes
            // SnapshotException.
            throw new SnapshotException(exception);
        }
    }

    public void Dispose()
    {
        _coatStorage.Dispose();
    }
}

/// <summary>
/// Every setting is nullable, so an unset value stays distinguishable from an explicit zero or
/// false.
/// </summary>
public sealed class TELVIBEXMarkingConfig
{
    public LaserPhysicalType? LaserType { get; set; }

    public int? FirstPulseSuppressionUs { get; set; }

    public bool? QSwitchAtSuppressionEnd { get; set; }

    public bool? EnableCo2PreIonization { get; set; }
    public double? Co2PreIonPulseWidthUs { get; set; }
    public double? Co2PreIonPulseFreqKHz { get; set; }
    public int? MoDelayUs { get; set; }

    public bool? PwmOutputEnabled { get; set; }

    public bool? PulseWidthInversion { get; set; }

    public bool? SkipLaserFeedbackCheck { get; set; }

    public bool? AntiLightLeak { get; set; }

    public double? PulseWidthUs { get; set; }

    public bool? ContinuousWaveMode { get; set; }

    public int? LaserOnDelayUs { get; set; }

    public int? LaserOnLagUs { get; set; }

    public int? EndWaitUs { get; set; }

    public double? JumpSpeedMmPerS { get; set; }

    public int? JumpBaseUs { get; set; }

    public double? JumpDistanceFactor { get; set; }

    public double? MinJumpDelayUs { get; set; }

    public double? MaxJumpDelayUs { get; set; }

    public double? MaxJumpDistanceMm { get; set; }

    public bool? VectorPointMode { get; set; }

    public int? PulsesPerDot { get; set; }

    public double? MarkStepMm { get; set; }

    public double? PointTimeMs { get; set; }

    public bool? JitterEnabled { get; set; }

    public double? JitterDiameterMm { get; set; }

    public double? JitterSpacingMm { get; set; }
}

/// <summary>
/// One pen's process settings together with the tracks marked with them. The nullable members can
/// be left unset.
/// </summary>
public sealed class TELVIBEXPenGroup
{
    public string Label { get; set; }
    public ObjectEngravingStageOccurrence? EngravingStage { get; set; }
    public int? SourcePenNumber { get; set; }

    public double PowerPercent { get; set; }
    public double SpeedMmPerS { get; set; }
    public double FrequencyHz { get; set; }
    public double? PulseWidthUs { get; set; }
    public int? MopaPrrPulseWidthUs { get; set; }
    public bool? ContinuousWave { get; set; }

    public int? LaserOnLagUs { get; set; }

    public int? LaserOnDelayUs { get; set; }

    public int? EndWaitUs { get; set; }

    public double? JumpSpeedMmPerS { get; set; }

    public int? JumpBaseUs { get; set; }

    public double? JumpDistanceFactor { get; set; }

    public double? MinJumpDelayUs { get; set; }

    public double? MaxJumpDelayUs { get; set; }

    public double? MaxJumpDistanceMm { get; set; }

    public bool? VectorPointMode { get; set; }

    public int? PulsesPerDot { get; set; }

    public double? MarkStepMm { get; set; }

    public double? PointTimeMs { get; set; }
    public bool? JitterEnabled { get; set; }
    public double? JitterDiameterMm { get; set; }
    public double? JitterSpacingMm { get; set; }

    public List<LaserTrack> Tracks { get; set; }

    /// <summary>
    /// Shallow copy with a new track list. The source keeps its own Tracks, and every other member,
    /// including reference-typed ones, is shared.
    /// </summary>
    public TELVIBEXPenGroup WithTracks(List<LaserTrack> tracks)
    {
        var copy = (TELVIBEXPenGroup)MemberwiseClone();
        copy.Tracks = tracks;
        return copy;
    }
}
