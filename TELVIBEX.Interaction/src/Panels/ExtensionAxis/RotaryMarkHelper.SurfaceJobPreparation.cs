/*
 * Prepares rotary-axis marking jobs. PrepareSurfaceJob checks the selected bodies' shape trees
 * against the chosen surface source, then builds pen groups for each body. It clips the tracks to
 * the rotary work area, reorders them by engraving stage when any stage exists, and plans focus
 * segments and visibility into a SurfaceJob. The AutoTextMarkingState created during preparation
 * is disposed on any failure and handed to the job on success. The nested workpiece classes hold
 * prepared groups or segments and pass marking and disposal to an output host, so marking calls
 * come before Dispose.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>
/// 旋转轴相关的辅助方法。
/// </summary>
public static partial class RotaryMarkHelper
{
    /// <summary>
    /// Steps run in a fixed order: validate, build groups, clip, reorder, plan segments, check
    /// visibility. The planner therefore only ever sees clipped and reordered groups, and
    /// splitPositions is passed to it unchanged.
    /// </summary>
    internal static RotaryMarkHelper.SurfaceJob PrepareSurfaceJob(
        IReadOnlyList<Body> bodies,
        ExtensionAxisConfig motor,
        RotarySurfaceFocusOptions options,
        double splitWidthMm,
        bool circumferenceAlongY,
        bool returnToStart,
        CancellationToken ct,
        IReadOnlyList<double> splitPositions = null)
    {
        // Cancellation is checked before any validation or allocation, so a job cancelled early
        // throws OperationCanceledException instead of a validation error.
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(options);
        // A null or empty list fails here. A list made only of reference entities passes this
        // check but fails the second one after filtering, with a message that names reference
        // entities.
        if (bodies is null || bodies.Count == 0)
        {
            throw new InvalidOperationException("没有可加工的曲面图形。");
        }
        bodies = bodies.Where(static body => !WorkspaceController.IsReferenceOnlyModel(body)).ToArray();
        if (bodies.Count == 0)
        {
            throw new InvalidOperationException("没有可加工的曲面图形；参考实体本身不是待标图形。");
        }
        // Pens can be null when there is no current context or document. Then pens?.GetPen yields
        // null, null == false is false, and the disabled-pen skip below never applies.
        PenConfigCollection pens = CoreContext.Current?.Document?.Pens;
        // Reference equality tracks the exact instances on the current recursion path. Entries are
        // removed in the finally block, so a shape reached twice through sibling branches is
        // allowed, while a shape that contains itself is rejected.
        var visiting = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
        // Walks one body's shape tree. Groups and arrays only recurse, so only leaf shapes are
        // checked against the selected source mode.
        void ValidateSource(Shape root, Shape shape, int penIndex, bool projectedParent, int depth)
        {
            ct.ThrowIfCancellationRequested();
            // A shape that does not take part in marking is skipped together with its whole
            // subtree, so nothing under it is validated.
            if (shape is null || !ObjectMarkingParticipation.Participates(root, shape))
            {
                return;
            }
            // Nesting deeper than 64 levels, or meeting a shape already on the path, is treated as
            // an invalid composition and stops preparation.
            if (depth > 64 || !visiting.Add(shape))
            {
                throw new InvalidOperationException("曲面图形的组合或阵列嵌套无效，请先拆开相关组合。");
            }
            try
            {
                // The expression reduces to projectedParent or this shape having 3D engraving
                // enabled with a model. Once true it passes down to every descendant, so a plain
                // line inside a projected group counts as projected.
                bool publicParent = (!projectedParent &&
                    shape is IEngravable { Engraving.Enable3D: true, Engraving.Model3D: not null }) ||
                    projectedParent;
                if (shape is Group2D group)
                {
                    // Group children carry their own pen numbers, while array sources below
                    // inherit the parent's penIndex.
                    foreach (Group2D.ChildEntry child in group.Children)
                    {
                        if (child?.Shape is not null)
                        {
                            ValidateSource(root, child.Shape, child.PenNumber, publicParent, depth + 1);
                        }
                    }
                    return;
                }
                if (shape is MatrixArrayShape matrixArray)
                {
                    ValidateSource(root, matrixArray.SourceShape, penIndex, publicParent, depth + 1);
                    return;
                }
                if (shape is RingArrayShape ringArray)
                {
                    ValidateSource(root, ringArray.SourceShape, penIndex, publicParent, depth + 1);
                    return;
                }
                // Engravable leaves on a disabled pen return before the mode checks, so they can
                // neither satisfy nor break the projected-source rule.
                if (shape is IEngravable && pens?.GetPen(penIndex)?.IsEnabled == false)
                {
                    return;
                }
                // The leaves must all agree with the source. The projected mode rejects any
                // unprojected leaf, and every other mode rejects any projected leaf.
                if (options.Source == RotarySurfaceSource.ProjectedModel3D && !publicParent)
                {
                    throw new InvalidOperationException(
                        "已投影三维图形模式需要先对全部待标图形完成投影或包覆；不能混入未投影图形。");
                }
                if (options.Source != RotarySurfaceSource.ProjectedModel3D && publicParent)
                {
                    throw new InvalidOperationException(
                        "图形或组合内的子图形已有三维投影，请选择已投影三维图形，避免再次包覆与重复补偿高度。");
                }
            }
            finally
            {
                visiting.Remove(shape);
            }
        }
        foreach (Body body in bodies)
        {
            // Each root starts as not projected at depth 0 and uses the body's own pen number.
            ValidateSource(body.Shape, body.Shape, body.PenNumber, false, 0);
        }
        // This creates text and hatch. From here on, the catch below disposes text if any later
        // step throws.
        List<TELVIBEXPenGroup> pen = BuildSurfacePenGroups(bodies, options.Source, out AutoTextMarkingState text, out AutoRotateHatchMarkingState hatch);
        try
        {
            // Work-area clipping and the frustum diameter apply only to non-projected sources.
            if (options.Source != RotarySurfaceSource.ProjectedModel3D)
            {
                double workDiameter = motor.WorkDiameter;
                // With at least three profile points, the diameter comes from the closed polygon's
                // perimeter, including the wrap-around edge from last to first. For example, a 10
                // mm square gives a perimeter of 40 and a diameter of about 12.73. An edge that
                // touches a null point adds nothing. A null profile gives null >= 3, which is
                // false, so the motor's WorkDiameter is used.
                if (options.Source == RotarySurfaceSource.Frustum &&
                    options.Profile?.Count >= 3)
                {
                    double perimeter = 0;
                    for (int index = 0; index < options.Profile.Count; index++)
                    {
                        RotaryProfilePoint first = options.Profile[index];
                        RotaryProfilePoint second = options.Profile[(index + 1) % options.Profile.Count];
                        if (first is not null && second is not null)
                        {
                            perimeter += Math.Sqrt(
                                Math.Pow(first.RightMm - second.RightMm, 2) +
                                Math.Pow(first.FrontMm - second.FrontMm, 2));
                        }
                    }
                    workDiameter = perimeter / Math.PI;
                }
                // A null result means no work area applies, and the tracks stay unclipped.
                RotaryWorkArea? area = RotaryWorkAreaSession.GetWorkArea(
                    workDiameter,
                    circumferenceAlongY);
                if (area.HasValue)
                {
                    RotaryWorkArea workArea = area.Value;
                    foreach (TELVIBEXPenGroup group in pen)
                    {
                        // Each group's tracks are replaced in place, and the removal flag is
                        // reported once per group.
                        group.Tracks = workArea.ClipTracks(group.Tracks, out bool removed);
                        RotaryWorkAreaSession.ReportRemovedParts(removed);
                    }
                }
            }
            // Stage ordering is built only when some group has an engraving stage. Its Groups list
            // then replaces pen, so the planner and the later plan share the same order.
            OrderedSurfacePreparation ordered = pen.Any(static group => group.EngravingStage is not null)
                ? new OrderedSurfacePreparation(pen, ct)
                : null;
            if (ordered is not null)
            {
                pen = ordered.Groups;
            }
            IReadOnlyList<RotarySurfaceSegment> segment = RotarySurfaceFocusPlanner.Build(
                pen,
                motor,
                options,
                splitWidthMm,
                circumferenceAlongY,
                ct,
                splitPositions);
            // Visibility is checked against the filtered bodies and the planned segments. A notice
            // is only a warning, and the job also stores it.
            RotarySurfaceVisibilityResult visibility = RotarySurfaceVisibility.Validate(bodies, segment, options, ct);
            if (!string.IsNullOrEmpty(visibility.Notice))
            {
                Messages.Warning(visibility.Notice);
            }
            // The ordered plan is created from the same segments and the same returnToStart flag.
            // It is null when no stage ordering was needed.
            return new SurfaceJob(segment, motor, text, hatch, returnToStart, visibility.Notice,
                ordered?.CreatePlan(segment, returnToStart, ct));
        }
        catch
        {
            // On failure the job never takes ownership of text, so it is disposed here before the
            // original exception is rethrown.
            text.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds groups one body at a time, sharing the text and hatch states across all bodies. Body
    /// order is kept when the builder asks for it or any layer I/O snapshot is enabled. Otherwise
    /// the result is sorted by SourcePenNumber, with null treated as 0. OrderBy is stable, so
    /// bodies on the same pen keep their order; for example, pens 2, 1 and null come out as null,
    /// 1, 2.
    /// </summary>
    private static List<TELVIBEXPenGroup> BuildSurfacePenGroups(
        IReadOnlyList<Body> bodies,
        RotarySurfaceSource source,
        out AutoTextMarkingState text,
        out AutoRotateHatchMarkingState hatch)
    {
        text = new AutoTextMarkingState();
        hatch = new AutoRotateHatchMarkingState();
        PenConfigCollection pens = CoreContext.Current?.Document?.Pens;
        bool ordered = MarkJobBuilder.PreserveBodyOrderForExternalMarkingEntries();
        List<TELVIBEXPenGroup> surface = [];
        try
        {
            // The snapshot scope covers every body and is disposed when the try block exits, after
            // the result has been computed.
            using var snapshots = new LayerIoSnapshotScope(bodies);
            ordered |= snapshots.HasEnabled;
            foreach (Body body in bodies)
            {
                // Passing a one-element array keeps each body's groups together and lets the
                // projected-source step below act on that body alone.
                List<TELVIBEXPenGroup> group = MarkJobBuilder.BuildPenGroups(
                    [body],
                    pens,
                    LaserDeviceState.CurrentType,
                    double.PositiveInfinity,
                    0,
                    ordered,
                    false,
                    text,
                    true,
                    hatch,
                    respectLayerOutput: true);
                // For projected sources, the lift is removed from this body's groups in place
                // before they join the combined list.
                if (source == RotarySurfaceSource.ProjectedModel3D)
                {
                    RotarySurfaceLegacyProjectionLift.RemoveInPlace(body, group);
                }
                surface.AddRange(group);
            }
            return ordered
                ? surface
                : surface.OrderBy(static group => group.SourcePenNumber ?? 0).ToList();
        }
        catch
        {
            // The out parameter text is already assigned, so it is disposed here before the
            // exception leaves the method.
            text.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns a new config with each listed property copied from source. A property not listed
    /// keeps the default of a new ExtensionAxisConfig, so a property added to the type must be
    /// added here to be captured.
    /// </summary>
    internal static ExtensionAxisConfig CaptureSurfaceMotor(ExtensionAxisConfig source) => new()
    {
        IsEnabled = source.IsEnabled,
        IsRotaryAxis = source.IsRotaryAxis,
        AxisIndex = source.AxisIndex,
        PulsesPerRevolution = source.PulsesPerRevolution,
        ReductionRatio = source.ReductionRatio,
        ScaleCompensation = source.ScaleCompensation,
        InvertDirection = source.InvertDirection,
        LengthPerRevolution = source.LengthPerRevolution,
        WorkDiameter = source.WorkDiameter,
        WorkLength = source.WorkLength,
        FocusLength = source.FocusLength,
        RotaryAxisOrientation = source.RotaryAxisOrientation,
        MinSpeed = source.MinSpeed,
        MaxSpeed = source.MaxSpeed,
        StartSpeed = source.StartSpeed,
        RunSpeed = source.RunSpeed,
        AccelTime = source.AccelTime,
        DecelTime = source.DecelTime,
        SettleTimeMs = source.SettleTimeMs,
        LimitEnabled = source.LimitEnabled,
        MinCoord = source.MinCoord,
        MaxCoord = source.MaxCoord,
        Cc3dRStartActiveHigh = source.Cc3dRStartActiveHigh,
        Cc3dRStopActiveHigh = source.Cc3dRStopActiveHigh,
        Cc3dRHardwareVerified = source.Cc3dRHardwareVerified,
        Cc3dRotaryAxisConfigured = source.Cc3dRotaryAxisConfigured,
        Cc3dHomeInputIndex = source.Cc3dHomeInputIndex,
        HasZeroSignal = source.HasZeroSignal,
        ZeroSignalNormallyClosed = source.ZeroSignalNormallyClosed,
        HomeSpeed = source.HomeSpeed,
        HomeTimeout = source.HomeTimeout,
        HomeMode = source.HomeMode,
        ZeroOffset = source.ZeroOffset,
        ReturnToStartAfterMark = source.ReturnToStartAfterMark,
        BacklashCompensation = source.BacklashCompensation,
        MisalignmentCompensation = source.MisalignmentCompensation,
    };

    /// <summary>
    /// Holds one prepared plan per angle item. Marking an item passes that item's plan to the
    /// shared output.
    /// </summary>
    private sealed class AngleWorkpiece : IRotAngleMarkWorkpiece
    {
        private readonly IReadOnlyList<IReadOnlyList<TELVIBEXPenGroup>> _plans;
        private readonly PreparedWorkpieceOutput _output;

        public IReadOnlyList<RotAngleMarkItem> Items { get; }
        public int LastOutputItemIndex { get; }
        public bool HasConfirmedOutput => _output.HasConfirmedOutput;
        public bool CompletedOutputConfirmed => _output.CompletedOutputConfirmed;

        public AngleWorkpiece(IReadOnlyList<RotAngleMarkItem> items, IReadOnlyList<IReadOnlyList<TELVIBEXPenGroup>> plans, PreparedWorkpieceOutput output)
        {
            Items = items;
            _plans = plans;
            _output = output;
            LastOutputItemIndex = -1;
            // LastOutputItemIndex is the last index whose plan has groups, or -1 if every plan is
            // empty. For example, plan counts [2, 0, 3, 0] give 2.
            for (int index = 0; index < plans.Count; index++)
            {
                if (plans[index].Count > 0)
                {
                    LastOutputItemIndex = index;
                }
            }
        }

        public Task<bool> MarkAsync(int itemIndex, bool completesWorkpiece, CancellationToken ct)
            => MarkAsync(itemIndex, completesWorkpiece, null, ct);
        /// <summary>
        /// itemIndex indexes _plans directly, so it must be within the plan list.
        /// </summary>
        public Task<bool> MarkAsync(int itemIndex, bool completesWorkpiece,
            Func<CancellationToken, Task> position, CancellationToken ct)
            => _output.MarkAsync(_plans[itemIndex], completesWorkpiece, position, ct);
        public void Dispose() => _output.Dispose();
    }

    // --- 切分标刻准备 ---

    internal sealed class DivideWorkpiece : IDisposable
    {
        /// <summary>
        /// Holds the captured axis config and the text and hatch states shared by every segment of
        /// one divided workpiece.
        /// </summary>
        private readonly ExtensionAxisConfig _config;
        private readonly AutoTextMarkingState _text;
        private readonly AutoRotateHatchMarkingState _hatch;
        /// <summary>
        /// Makes Dispose run only once and makes ExecuteAsync throw once the object is disposed.
        /// </summary>
        private bool _disposed;
        internal bool HasConfirmedOutput { get; private set; }
        public IReadOnlyList<RotaryDividePreparedSegment> Items { get; }
        internal IReadOnlyList<TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment> Segments { get; }

        /// <summary>
        /// A field initializer, so the production-log workpiece begins as soon as the object is
        /// constructed, before the constructor body runs.
        /// </summary>
        private readonly RotaryProductionLogRun.Workpiece _production =
            RotaryProductionLogRun.BeginWorkpiece();

        internal DivideWorkpiece(IReadOnlyList<RotaryDividePreparedSegment> items,
            IReadOnlyList<TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment> segments, ExtensionAxisConfig config, AutoTextMarkingState text, AutoRotateHatchMarkingState hatch)
        {
            Items = items;
            Segments = segments;
            _config = config;
            _text = text;
            _hatch = hatch;
        }

        /// <summary>
        /// The completion callback sets HasConfirmedOutput and records production before it checks
        /// attribution. A missing output while text or hatch state is non-empty therefore throws
        /// after the output has already been marked confirmed. Dynamic state advances only when
        /// that check passes.
        /// </summary>
        public Task<bool> ExecuteAsync(Action<double> onMoveCommitted, CancellationToken ct)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return RotaryCc3dOutputHost.MarkSegmentsAsync(Segments, _config, onMoveCommitted, ct, autoTextState: _text,
                completedOutput: output =>
                {
                    HasConfirmedOutput = true;
                    _production.Complete(output);
                    if (output is null && (!_text.IsEmpty || !_hatch.IsEmpty))
                    {
                        throw new InvalidOperationException(
                            "Confirmed rotary output is missing variable source attribution.");
                    }
                    RotaryMarkHelper.AdvanceDynamicStateAfterSuccessfulMark(
                        _text, _hatch, ok: true, output: output);
                });
        }
        /// <summary>
        /// Only the text state is disposed. A second call returns at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _text.Dispose();
        }
    }

    // --- 层准备 ---

    internal sealed class LayerWorkpiece : ILayerMarkWorkpiece
    {
        /// <summary>
        /// Maps a layer index to that layer's transform. It is called once for each build of a
        /// layer.
        /// </summary>
        private readonly Func<int, Occt.Trsf> _transform;
        private readonly IReadOnlyList<TELVIBEXPenGroup> _groups;
        private readonly PreparedWorkpieceOutput _output;

        public bool HasConfirmedOutput => _output.HasConfirmedOutput;
        public bool CompletedOutputConfirmed => _output.CompletedOutputConfirmed;
        public bool LastSubmissionHadOutput => _output.LastSubmissionHadOutput;
        public bool SubmissionOutputConfirmed => _output.LastSubmissionHadOutput;
        public int LayerCount { get; }
        /// <summary>
        /// False when no groups were prepared, even though LayerCount can still be positive.
        /// </summary>
        public bool HasOutput => _groups.Count > 0;

        internal LayerWorkpiece(int layerCount, Func<int, Occt.Trsf> transform, IReadOnlyList<TELVIBEXPenGroup> groups, PreparedWorkpieceOutput output)
        {
            LayerCount = layerCount;
            _transform = transform;
            _groups = groups;
            _output = output;
        }

        /// <summary>
        /// Each track is deep-cloned before its points are transformed, so the stored groups stay
        /// untransformed and every layer starts from the originals instead of piling up transforms.
        /// </summary>
        internal IReadOnlyList<TELVIBEXPenGroup> BuildLayerGroups(int layer)
        {
            Occt.Trsf matrix = _transform(layer);
            TELVIBEXPenGroup[] moved = new TELVIBEXPenGroup[_groups.Count];
            int groupIndex = 0;
            foreach (TELVIBEXPenGroup group in _groups)
            {
                var tracks = new List<LaserTrack>(group.Tracks.Count);
                foreach (LaserTrack original in group.Tracks)
                {
                    LaserTrack clone = original.DeepClone();
                    for (int i = 0; i < clone.Points.Count; i++)
                    {
                        clone.Points[i] = clone.Points[i].Transformed(matrix);
                    }
                    tracks.Add(clone);
                }
                moved[groupIndex++] = group.WithTracks(tracks);
            }
            return moved;
        }

        public Task<bool> MarkAsync(int layer, CancellationToken ct)
            => MarkAsync(layer, null, ct);
        /// <summary>
        /// Output is validated before the layer is built. Only the final layer completes the
        /// workpiece; with LayerCount 3, only layer 2 passes true.
        /// </summary>
        public Task<bool> MarkAsync(int layer, Func<CancellationToken, Task> position, CancellationToken ct)
        {
            _output.Validate(ct);
            return _output.MarkAsync(BuildLayerGroups(layer), layer + 1 == LayerCount, position, ct);
        }
        public void Dispose() => _output.Dispose();
    }

    private sealed partial class OrderedSurfacePreparation
    {
        /// <summary>
        /// Captures the engraving schedule from the input groups and lays out the groups for repeat
        /// 0 of each batch, one batch after another.
        /// </summary>
        private readonly ObjectEngravingSchedule _schedule;
        private readonly List<(int Start, int Count)> _ranges = [];
        internal List<TELVIBEXPenGroup> Groups { get; } = [];

        internal OrderedSurfacePreparation(IReadOnlyList<TELVIBEXPenGroup> groups, CancellationToken ct)
        {
            _schedule = ObjectEngravingSchedule.Capture(groups, ct);
            foreach (ObjectEngravingStageBatch batch in _schedule.Batches)
            {
                // Each entry records the batch's start index and the list length after the batch.
                // For example, batches of 3 and then 2 groups record (0, 3) and then (3, 5).
                int start = Groups.Count;
                Groups.AddRange(batch.CreateGroupsForRepeat(0, ct));
                _ranges.Add((start, Groups.Count));
            }
        }
    }
}
