/*
 * Keeps a lock-guarded design state of pens, named entities and a top-level order, and turns it
 * into a validated planar marking task. Each public operation takes the state's SyncRoot lock and
 * checks readiness first. Mutating operations build their changes on copies and write to the
 * shared collections only after every check has passed, then advance the revision. Task building
 * walks the top-level order, flattens groups, and converts each entity kind into task entities
 * such as polylines, text, points and delays. A per-build dictionary shares one profile among all
 * entities with the same pen and fill.
 */
using System.Globalization;
using System.Text;

namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// Headless design workspace whose geometry is unified with the exclusive planar task builder.
/// </summary>
public sealed class PlanarWorkspace : IDisposable
{
    /// <summary>
    /// Holds the single state object that this class and every operations object built in the
    /// constructor read and change, always under its SyncRoot lock.
    /// </summary>
    private readonly PlanarWorkspaceState _state;

    private PlanarWorkspace(PlanarWorkspaceOptions options)
    {
        // The state is created first because each operations object below receives this same
        // instance, so changes made through any of them are visible to all the others.
        _state = new PlanarWorkspaceState(options);
        Entities = new PlanarEntityOperations(_state);
        PenProfiles = new PlanarPenOperations(_state);
        Measurements = new PlanarMeasurementOperations(_state);
        Documents = new PlanarDocumentOperations(_state);
        Previews = new PlanarPreviewOperations(_state);
        Images = new PlanarImageOperations(_state);
        Typography = new PlanarTypographyOperations(_state);
        Encoding = new PlanarEncodingOperations(_state);
    }

    /// <summary>Gets entity operations.</summary>
    public PlanarEntityOperations Entities { get; }

    /// <summary>Gets laser-pen operations.</summary>
    public PlanarPenOperations PenProfiles { get; }
    /// <summary>
    /// Internal, unlike the other operation groups, so callers outside the assembly cannot reach
    /// measurement operations through the workspace.
    /// </summary>
    internal PlanarMeasurementOperations Measurements { get; }

    /// <summary>Gets document import/export operations.</summary>
    public PlanarDocumentOperations Documents { get; }

    /// <summary>Gets preview operations.</summary>
    public PlanarPreviewOperations Previews { get; }

    /// <summary>Gets image processing and embedded-image operations.</summary>
    public PlanarImageOperations Images { get; }

    /// <summary>Gets text sequence and rotary-batch operations.</summary>
    public PlanarTypographyOperations Typography { get; }

    /// <summary>Gets Code 128 graphic and encoded-text operations.</summary>
    public PlanarEncodingOperations Encoding { get; }

    /// <summary>Creates a workspace; Initialize must be called before use.</summary>
    /// <param name="options">Resource limits and field size.</param>
    public static PlanarWorkspace Create(PlanarWorkspaceOptions options)
    {
        // A null options object fails here, before any state is allocated.
        ArgumentNullException.ThrowIfNull(options);
        return new PlanarWorkspace(options);
    }

    /// <summary>Initializes the workspace without changing geometry or revision.</summary>
    public PlanarWorkspaceInitializationResult Initialize()
    {
        // Every lifecycle method takes the same lock, so Initialize, Reset and Dispose cannot
        // interleave with each other or with array and build operations.
        lock (_state.SyncRoot)
        {
            if (_state.Disposed)
            {
                return new PlanarWorkspaceInitializationResult(
                    false, _state.Error(PlanarWorkspaceErrorCode.Disposed), _state.Revision, false);
            }
            // Only the first successful call flips the flag and advances the revision; later calls
            // report success with alreadyInitialized set and leave the revision unchanged.
            var alreadyInitialized = _state.Initialized;
            if (!alreadyInitialized)
            {
                _state.Initialized = true;
                _state.AdvanceRevision();
            }

            return new PlanarWorkspaceInitializationResult(true, PlanarWorkspaceError.None, _state.Revision, alreadyInitialized);
        }
    }

    /// <summary>Returns current public lifecycle status.</summary>
    public PlanarWorkspaceStatus GetStatus()
    {
        lock (_state.SyncRoot)
        {
            if (_state.Disposed)
            {
                // A disposed workspace reports an entity count of 0 and initialized false,
                // whatever it held before disposal.
                return new PlanarWorkspaceStatus(false, _state.Error(PlanarWorkspaceErrorCode.Disposed),
                    _state.Revision, false, true, 0);
            }

            return new PlanarWorkspaceStatus(true, PlanarWorkspaceError.None, _state.Revision,
                _state.Initialized, false, _state.Order.Count);
        }
    }

    /// <summary>Clears entities, entity names, and pen profiles while retaining the workspace.</summary>
    public PlanarWorkspaceResetResult Reset()
    {
        lock (_state.SyncRoot)
        {
            // TryReady supplies the error that is returned when the workspace is not ready; in
            // that case nothing is cleared and the removed count is 0.
            if (!_state.TryReady(out var error))
            {
                return new PlanarWorkspaceResetResult(false, error, _state.Revision, 0);
            }

            // The count is read before clearing and covers only top-level entries in Order, so the
            // children of a group are not counted separately.
            var removed = _state.Order.Count;
            _state.ResetContent();
            _state.AdvanceRevision();
            return new PlanarWorkspaceResetResult(true, PlanarWorkspaceError.None, _state.Revision, removed);
        }
    }

    /// <summary>Disposes current resources and permanently prevents future mutations.</summary>
    public void Dispose()
    {
        lock (_state.SyncRoot)
        {
            // A second Dispose returns at once, leaving the revision where the first call set it.
            if (_state.Disposed)
            {
                return;
            }

            // Content is cleared first, and the flags are then set so that later TryReady checks
            // fail.
            _state.ResetContent();
            _state.Initialized = false;
            _state.Disposed = true;
            _state.AdvanceRevision();
        }
    }

    /// <summary>Creates independent row-major copies of a source entity.</summary>
    public PlanarArrayResult CreateRectangularArray(RectangularArrayRequest request)
    {
        // A null request throws instead of returning a failure result, unlike the readiness and
        // lookup failures below.
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var error))
            {
                return ArrayFailure(error);
            }
            if (!_state.Entities.TryGetValue(request.SourceId, out var source))
            {
                return ArrayFailure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound));
            }

            // Copies gather here together with their metrics, and CommitArray adds them to the
            // workspace only after every copy has been built and measured.
            var generated = new List<(EntityState Entity, EntityMetrics Metrics)>();
            // The result id list starts with the source id, because the source fills the row 0,
            // column 0 slot and is never copied.
            var ids = new List<EntityId>(request.Rows * request.Columns) { source.Id };
            try
            {
                for (var row = 0; row < request.Rows; row++)
                {
                    for (var column = 0; column < request.Columns; column++)
                    {
                        // Skipping cell (0,0) means a request for one row and one column produces
                        // no copies.
                        if (row == 0 && column == 0)
                        {
                            continue;
                        }

                        // Row and column are 1-based and padded to three digits; with prefix "A",
                        // row 1 and column 2 give "A-r002-c003".
                        var name = ArrayName(request.NamePrefix, $"r{row + 1:D3}-c{column + 1:D3}");
                        // A name that already exists in the workspace fails the whole array before
                        // anything has been committed.
                        if (_state.Names.Contains(name.Value))
                        {
                            return ArrayFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
                        }

                        var copy = source.Clone(true, name);
                        // The linear part is the identity and only the second point varies. With
                        // ColumnSpacing 10 and RowSpacing 5, row 2 and column 1 give the point
                        // (10, 10).
                        copy.Transform(new AffineTransform2(1, 0, 0, 1, new Point2(0, 0),
                            new Point2(column * request.ColumnSpacing, row * request.RowSpacing)));
                        copy.Bounds(); // Reject a transformed copy before either collection mutation begins.
                        var copyMetrics = copy.Measure();
                        generated.Add((copy, copyMetrics));
                        ids.Add(copy.Id);
                    }
                }

                return CommitArray(generated, ids);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OverflowException)
            {
                return ArrayFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            }
        }
    }

    /// <summary>Creates independent angular copies around a source entity's bounds center.</summary>
    public PlanarArrayResult CreateCircularArray(CircularArrayRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var error))
            {
                return ArrayFailure(error);
            }
            if (!_state.Entities.TryGetValue(request.SourceId, out var source))
            {
                return ArrayFailure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound));
            }

            var generated = new List<(EntityState Entity, EntityMetrics Metrics)>();
            // The source counts as the first of Count items, so Count copies means Count - 1 new
            // entities.
            var ids = new List<EntityId>(request.Count) { source.Id };
            try
            {
                // The source's bounds center is used only when items are not rotated, to place
                // each copy's center on the circle.
                var bounds = source.Bounds();
                var sourceCenter = new Point2((bounds.Minimum.X + bounds.Maximum.X) * 0.5,
                    (bounds.Minimum.Y + bounds.Maximum.Y) * 0.5);
                // The sweep is split into Count equal steps. For Count 4 and a sweep of 360, step
                // is 90, so the copies sit at 90, 180 and 270 degrees. A Count of 1 gives step 0
                // and the loop never runs.
                var step = request.Count == 1 ? 0 : request.SweepDegrees / request.Count;
                for (var index = 1; index < request.Count; index++)
                {
                    // Names count from n0002 upward because the source holds position 1.
                    var name = ArrayName(request.NamePrefix, $"n{index + 1:D4}");
                    if (_state.Names.Contains(name.Value))
                    {
                        return ArrayFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
                    }

                    var copy = source.Clone(true, name);
                    var radians = step * index * Math.PI / 180;
                    var cosine = Math.Cos(radians);
                    var sine = Math.Sin(radians);
                    if (request.RotateItems)
                    {
                        // Rotate every affine member about the requested center.
                        copy.Transform(new AffineTransform2(cosine, -sine, sine, cosine, request.Center, request.Center));
                    }
                    else
                    {
                        // This rotates the source center about request.Center and then shifts the
                        // copy without turning it. A source center of (10, 0) around (0, 0) at 90
                        // degrees gives target (0, 10) and an offset of (-10, 10).
                        var dx = sourceCenter.X - request.Center.X;
                        var dy = sourceCenter.Y - request.Center.Y;
                        var target = new Point2(request.Center.X + dx * cosine - dy * sine, request.Center.Y + dx * sine + dy * cosine);
                        copy.Transform(new AffineTransform2(1, 0, 0, 1, new Point2(0, 0),
                            new Point2(target.X - sourceCenter.X, target.Y - sourceCenter.Y)));
                    }

                    // As in the rectangular array, this bounds call makes a bad transformed copy
                    // throw before any collection changes.
                    copy.Bounds();
                    var copyMetrics = copy.Measure();
                    generated.Add((copy, copyMetrics));
                    ids.Add(copy.Id);
                }

                return CommitArray(generated, ids);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OverflowException)
            {
                return ArrayFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            }
        }
    }

    private PlanarArrayResult CommitArray(
        IReadOnlyList<(EntityState Entity, EntityMetrics Metrics)> plans,
        IReadOnlyList<EntityId> ids)
    {
        // Totals use checked sums, so an overflow throws OverflowException, which the calling
        // array method turns into an InvalidState failure.
        var nodes = 0;
        var points = 0;
        var dataBytes = 0;
        foreach (var plan in plans)
        {
            var metrics = plan.Metrics;
            nodes = checked(nodes + metrics.Nodes);
            points = checked(points + metrics.Points);
            dataBytes = checked(dataBytes + metrics.DataBytes);
        }

        // The quota is checked against the combined totals of all copies, so either every copy is
        // added or none is.
        if (!_state.CanAdd(nodes, points, dataBytes))
        {
            return ArrayFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
        }

        foreach (var plan in plans)
        {
            var copy = plan.Entity;
            // Entities, Order and Names are updated together for each copy, which keeps the three
            // collections consistent with each other.
            _state.Entities.Add(copy.Id, copy);
            _state.Order.Add(copy.Id);
            _state.Names.Add(copy.Name.Value);
        }

        _state.AddTotals(nodes, points, dataBytes);
        // When there were no copies, the result is still a success but the revision does not move.
        if (plans.Count > 0)
        {
            _state.AdvanceRevision();
        }

        return new PlanarArrayResult(true, PlanarWorkspaceError.None, _state.Revision, ids);
    }

    /// <summary>
    /// A failure always returns an empty id list and the current revision.
    /// </summary>
    private PlanarArrayResult ArrayFailure(PlanarWorkspaceError error)
        => new(false, error, _state.Revision, []);

    private static EntityName ArrayName(string prefix, string suffix)
    {
        // Prefix and suffix are joined with a hyphen, and EntityName's constructor decides whether
        // the result is acceptable.
        var value = prefix + "-" + suffix;
        return new EntityName(value);
    }

    /// <summary>Builds, converts, and validates one complete planar task from all workspace entities.</summary>
    /// <param name="options">Files, task settings, fallback mark profile, and drawing behavior.</param>
    public PlanarJob BuildJob(PlanarWorkspaceJobOptions? options = null)
    {
        // Options are defaulted and validated before the lock is taken, so bad options throw
        // ArgumentException no matter what state the workspace is in.
        options ??= new PlanarWorkspaceJobOptions();
        ValidateJobOptions(options);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var error))
            {
                // Building a task throws instead of returning a result object; not-ready errors
                // are wrapped with the state's message.
                throw new PlanarSdkException("WORKSPACE_NOT_READY", error.Message);
            }
            var roots = new List<EntityState>(_state.Order.Count);
            // Roots are taken in Order sequence, and that sequence decides the order of entities
            // in the task.
            foreach (var id in _state.Order)
            {
                if (!_state.Entities.TryGetValue(id, out var entity))
                {
                    throw new PlanarSdkException("WORKSPACE_CORRUPT", "The workspace order references a missing entity.");
                }

                roots.Add(entity);
            }

            return BuildJobCore(roots, options);
        }
    }

    /// <summary>Builds a planar task for one addressable workspace entity or group.</summary>
    public PlanarJob BuildEntityJob(EntityId entityId, PlanarWorkspaceJobOptions? options = null)
    {
        if (!entityId.IsValid)
        {
            throw new ArgumentException("A valid entity id is required.", nameof(entityId));
        }
        options ??= new PlanarWorkspaceJobOptions();
        ValidateJobOptions(options);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var error))
            {
                throw new PlanarSdkException("WORKSPACE_NOT_READY", error.Message);
            }
            // Unlike BuildJob, the search also reaches the children of groups, so a nested entity
            // can be built on its own.
            var entity = FindEntity(entityId)
                ?? throw new PlanarSdkException("WORKSPACE_ENTITY_NOT_FOUND", "The selected workspace entity does not exist.");
            return BuildJobCore([entity], options);
        }
    }

    /// <summary>Commits one replacement per plain text while preserving its id and numeric format.</summary>
    public WorkspaceMutationResult CommitTextSequences(MarkResult markResult)
    {
        ArgumentNullException.ThrowIfNull(markResult);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var error))
            {
                return new WorkspaceMutationResult(false, error, _state.Revision, _state.Order.Count);
            }
            // Sequences advance only after a completed physical mark; any other mark result is
            // rejected as InvalidState with no change.
            if (!markResult.PhysicalMarkCompleted)
            {
                return new WorkspaceMutationResult(false,
                    _state.Error(PlanarWorkspaceErrorCode.InvalidState), _state.Revision, _state.Order.Count);
            }

            var replacements = new Dictionary<EntityId, EntityState>();
            var sequenceCount = 0;
            foreach (var id in _state.Order)
            {
                // Each root is cloned and advanced on the clone, so a failure part way through
                // leaves every live entity unchanged.
                var replacement = _state.Entities[id].Clone(false);
                if (!TryAdvanceSequences(replacement, ref sequenceCount))
                {
                    // Every failure inside TryAdvanceSequences is reported here as
                    // NumericOverflow, whatever caused it.
                    return new WorkspaceMutationResult(false,
                        _state.Error(PlanarWorkspaceErrorCode.NumericOverflow),
                        _state.Revision, _state.Order.Count);
                }

                replacements.Add(id, replacement);
            }
            // A workspace with no sequenced text anywhere in its trees reports
            // TextSequenceNotConfigured and keeps its revision.
            if (sequenceCount == 0)
            {
                return new WorkspaceMutationResult(false,
                    _state.Error(PlanarWorkspaceErrorCode.TextSequenceNotConfigured),
                    _state.Revision, _state.Order.Count);
            }
            // Clones replace live entities under the same ids only after every root has succeeded,
            // and Order and Names stay as they were.
            foreach (var (id, replacement) in replacements)
            {
                _state.Entities[id] = replacement;
            }
            _state.AdvanceRevision();
            return new WorkspaceMutationResult(true, PlanarWorkspaceError.None, _state.Revision, _state.Order.Count);
        }
    }

    private PlanarJob BuildJobCore(IReadOnlyList<EntityState> roots, PlanarWorkspaceJobOptions options)
    {
        var job = new PlanarJob
        {
            Name = options.Name,
            FieldWidthMm = options.FieldWidthMm,
            FieldHeightMm = options.FieldHeightMm,
        };
        // The profile list starts empty, so every profile in the task comes from GetProfile or
        // from the fallback added below.
        job.Profiles.Clear();
        var profiles = new Dictionary<ProfileKey, string>();
        foreach (var entity in roots)
        {
            AppendEntity(job, entity, options, profiles);
        }

        // When no entity asked for a profile, for example an empty selection, all-skipped entities
        // or only empty text, one default profile is added so the task still has one.
        if (job.Profiles.Count == 0)
        {
            job.Profiles.Add(CreateDefaultProfile("default", options));
        }

        // Validation runs on the finished task, and a failure throws with the full validation
        // result attached.
        var validation = PlanarJobValidator.Validate(job);
        if (!validation.IsValid)
        {
            throw new PlanarJobValidationException(validation);
        }

        return job;
    }

    private EntityState? FindEntity(EntityId entityId)
    {
        // This is a depth-first search seeded with every top-level entity that resolves; order ids
        // missing from Entities are skipped here instead of raising an error.
        var stack = new Stack<EntityState>();
        foreach (var id in _state.Order)
        {
            if (_state.Entities.TryGetValue(id, out var root))
            {
                stack.Push(root);
            }
        }

        while (stack.Count > 0)
        {
            var entity = stack.Pop();
            if (entity.Id.Equals(entityId))
            {
                return entity;
            }
            foreach (var child in entity.Children)
            {
                stack.Push(child);
            }
        }
        return null;
    }

    private void AppendEntity(PlanarJob job, EntityState entity, PlanarWorkspaceJobOptions options,
        Dictionary<ProfileKey, string> profiles)
    {
        // A group adds no task entity of its own; its children are converted recursively, and the
        // group's pen is never looked up.
        if (entity.Kind == EntityKind.Group)
        {
            foreach (var child in entity.Children)
            {
                AppendEntity(job, child, options, profiles);
            }
            return;
        }

        // Looking up the pen by index assumes the entity's pen value is a valid key in Pens.
        var pen = _state.Pens[entity.Pen.Value];
        // A disabled pen drops the entity only when SkipDisabledPenEntities is set; otherwise it
        // is converted like any other.
        if (pen.Disabled && options.SkipDisabledPenEntities)
        {
            return;
        }

        switch (entity.Kind)
        {
            case EntityKind.Text:
                AddText(job, entity, options, profiles);
                break;
            case EntityKind.Circle:
                AddCircle(job, entity, options, profiles);
                break;
            case EntityKind.Curve:
                AddCurve(job, entity, options, profiles);
                break;
            case EntityKind.PointSet:
                AddPointSet(job, entity, options, profiles);
                break;
            case EntityKind.TimedPause:
                AddDelay(job, entity, options, profiles);
                break;
            case EntityKind.EmbeddedImage:
                AddImage(job, entity, options, profiles);
                break;
            case EntityKind.EncodedGraphic:
                AddEncodedGraphic(job, entity, options, profiles);
                break;
            case EntityKind.ArcText:
                AddArcText(job, entity, options, profiles);
                break;
            default:
                throw new PlanarSdkException("WORKSPACE_ENTITY_UNSUPPORTED",
                    $"Workspace entity kind '{entity.Kind}' cannot be converted to a planar task.");
        }
    }

    private void AddText(PlanarJob job, EntityState source, PlanarWorkspaceJobOptions options,
        Dictionary<ProfileKey, string> profiles)
    {
        // The geometry check comes before the empty-text check, so empty text with incomplete
        // points still throws.
        if (source.Points.Count < 4)
        {
            throw Corrupt(source, "Text geometry is incomplete.");
        }
        // An entity with no style or layout of its own uses the workspace defaults.
        var style = source.TextStyle ?? _state.DefaultTextStyle;
        var layout = source.TextLayout ?? _state.DefaultTextLayout;
        if (source.Text.Value.Length == 0)
        {
            // Empty text adds nothing and requests no profile.
            return;
        }

        var profile = GetProfile(job, source, options, profiles, EffectiveFill(source));
        job.Entities.AddRange(CreatePlainTextJobEntities(source, style, layout, options, profile));
    }

    private static IEnumerable<TextEntity> CreatePlainTextJobEntities(EntityState source, TextStyle style,
        TextLayout layout, PlanarWorkspaceJobOptions options, string profileId)
    {
        // Text is split into runes, so a surrogate pair counts as one character for indexing and
        // ids.
        var characters = source.Text.Value.EnumerateRunes().ToArray();
        var fontFamily = ResolveFontFamily(style, options);
        // This is an iterator, so the text frame is resolved and any exceptions are thrown only
        // when the caller enumerates, which happens during AddRange.
        ResolveTextFrame(source, layout, out var origin, out var glyphX, out var glyphY, out var progression);
        if (layout.FlowDirection == TextFlowDirection.LeftToRight)
        {
            var text = source.Text.Value;
            // Left-to-right text without a line break becomes one text entity that keeps the
            // source entity's own id.
            if (!text.Contains('\n'))
            {
                var single = CreateTextEntity(Id(source), profileId, text, fontFamily, source.TextHeight,
                    origin, glyphX, glyphY, style);
                // Spacing is divided by WidthScale because CreateTextEntity scales the glyph x
                // axis by WidthScale. A spacing of 0.5 with WidthScale 2 is stored as 0.25 and
                // comes back to 0.5 after the transform.
                single.CharacterSpacingMm = style.CharacterSpacing / style.WidthScale;
                yield return single;
                yield break;
            }

            // Carriage returns are removed before splitting, so "\r\n" and "\n" both end a line.
            var lines = text.Replace("\r", string.Empty).Split('\n', StringSplitOptions.None);
            var slant = Math.Tan(style.SlantDegrees * Math.PI / 180);
            // Lines are 1.35 text heights apart, scaled by LineSpacing. A height of 10 with
            // LineSpacing 1 gives 13.5 per line.
            var lineDistance = source.TextHeight * 1.35 * layout.LineSpacing;
            for (var line = 0; line < lines.Length; line++)
            {
                // Blank lines produce no entity but still take up their line index, so the lines
                // after them keep their spacing.
                if (string.IsNullOrWhiteSpace(lines[line]))
                {
                    continue;
                }

                var lineOrigin = new Point2(origin.X - (glyphY.X + glyphX.X * slant) * lineDistance * line,
                    origin.Y - (glyphY.Y + glyphX.Y * slant) * lineDistance * line);
                var lineEntity = CreateTextEntity(ChildId(source, "line", line), profileId, lines[line], fontFamily,
                    source.TextHeight, lineOrigin, glyphX, glyphY, style);
                lineEntity.CharacterSpacingMm = style.CharacterSpacing / style.WidthScale;
                yield return lineEntity;
            }
            yield break;
        }

        // Right-to-left and top-to-bottom flows place each character separately. The typeface
        // table is indexed directly by TypefaceIndex.
        var typeface = SafeDataDefaults.Typefaces[style.TypefaceIndex];
        // In horizontal flows a character advances by height × the typeface's AverageAdvance ×
        // WidthScale, plus the character spacing.
        var advance = source.TextHeight * typeface.AverageAdvance * style.WidthScale + style.CharacterSpacing;
        if (layout.FlowDirection == TextFlowDirection.TopToBottom)
        {
            // In top-to-bottom flow a character advances by height × LineSpacing plus spacing,
            // ignoring the typeface's advance.
            advance = source.TextHeight * layout.LineSpacing + style.CharacterSpacing;
        }
        var characterInLine = 0;
        var lineIndex = 0;
        var slantTangent = Math.Tan(style.SlantDegrees * Math.PI / 180);
        // In vertical flow a new column moves along -glyphX by height × WidthScale × LineSpacing.
        // Otherwise a new line moves against glyphY by the same 1.35-height distance used for
        // left-to-right text.
        var lineStep = layout.FlowDirection == TextFlowDirection.TopToBottom
            ? new Point2(-glyphX.X * source.TextHeight * style.WidthScale * layout.LineSpacing,
                -glyphX.Y * source.TextHeight * style.WidthScale * layout.LineSpacing)
            : new Point2(-(glyphY.X + glyphX.X * slantTangent) * source.TextHeight * 1.35 * layout.LineSpacing,
                -(glyphY.Y + glyphX.Y * slantTangent) * source.TextHeight * 1.35 * layout.LineSpacing);
        for (var index = 0; index < characters.Length; index++)
        {
            var rune = characters[index];
            // A carriage return is skipped entirely; only a line feed starts a new line and sets
            // the column back to 0.
            if (rune.Value == '\r')
            {
                continue;
            }
            if (rune.Value == '\n')
            {
                lineIndex++;
                characterInLine = 0;
                continue;
            }

            var glyphOrigin = new Point2(origin.X + progression.X * advance * characterInLine + lineStep.X * lineIndex,
                origin.Y + progression.Y * advance * characterInLine + lineStep.Y * lineIndex);
            // The counter moves forward before the whitespace check, so a space takes up an
            // advance but produces no entity.
            characterInLine++;
            if (Rune.IsWhiteSpace(rune))
            {
                continue;
            }

            // Ids use the rune's index in the whole text, so whitespace and line breaks leave gaps
            // in the numbering.
            yield return CreateTextEntity(ChildId(source, "text", index), profileId, rune.ToString(), fontFamily,
                source.TextHeight, glyphOrigin, glyphX, glyphY, style);
        }
    }

    private void AddCircle(PlanarJob job, EntityState source, PlanarWorkspaceJobOptions options,
        Dictionary<ProfileKey, string> profiles)
    {
        var circle = source.Circle ?? throw Corrupt(source, "Circle geometry is missing.");
        // The circle is always closed, so it receives the effective fill when one exists.
        var polyline = new PolylineEntity { Id = Id(source), ProfileId = GetProfile(job, source, options, profiles, EffectiveFill(source)), Closed = true };
        // The ellipse is approximated by 128 points at equal parameter steps of 2π/128. U and V
        // are used as the axis vectors at angle 0 and at a quarter turn.
        const int segments = 128;
        for (var index = 0; index < segments; index++)
        {
            var angle = index * 2 * Math.PI / segments;
            polyline.Points.Add(new Point2D(
                circle.Center.X + circle.Ux * Math.Cos(angle) + circle.Vx * Math.Sin(angle),
                circle.Center.Y + circle.Uy * Math.Cos(angle) + circle.Vy * Math.Sin(angle)));
        }

        job.Entities.Add(polyline);
    }

    private void AddCurve(PlanarJob job, EntityState source, PlanarWorkspaceJobOptions options,
        Dictionary<ProfileKey, string> profiles)
    {
        if (source.Points.Count < 2)
        {
            throw Corrupt(source, "Curve geometry is incomplete.");
        }

        // A curve counts as closed when it has at least three points and its last point lies
        // within 1e-9 of its first.
        var closed = source.Points.Count >= 3
                     && Distance(source.Points[0], source.Points[^1]) <= 1e-9;
        // Only closed curves are hatched; open curves always request a profile with no fill.
        var fill = closed ? EffectiveFill(source) : null;
        var polyline = new PolylineEntity
        {
            Id = Id(source),
            ProfileId = GetProfile(job, source, options, profiles, fill),
            Closed = closed,
        };
        // For a closed curve the repeated end point is dropped, because the polyline's Closed flag
        // already joins the ends. Four points with first equal to last give three points.
        foreach (var point in source.Points.Take(closed ? source.Points.Count - 1 : source.Points.Count))
        {
            polyline.Points.Add(ToPoint(point));
        }

        job.Entities.Add(polyline);
    }

    private void AddPointSet(PlanarJob job, EntityState source, PlanarWorkspaceJobOptions options,
        Dictionary<ProfileKey, string> profiles)
    {
        // The profile is requested even when there are no points, so an empty point set can still
        // add a profile to the task.
        var profile = GetProfile(job, source, options, profiles, EffectiveFill(source));
        for (var i = 0; i < source.Points.Count; i++)
        {
            // Every point gets its own child id and the same dwell time from the task options.
            job.Entities.Add(new PointEntity
            {
                Id = ChildId(source, "point", i),
                ProfileId = profile,
                Position = ToPoint(source.Points[i]),
                DurationMilliseconds = options.PointDurationMilliseconds,
            });
        }
    }

    private void AddDelay(PlanarJob job, EntityState source, PlanarWorkspaceJobOptions options,
        Dictionary<ProfileKey, string> profiles)
    {
        // Pauses never request a fill, and their duration comes from the entity, not from the
        // options.
        job.Entities.Add(new DelayEntity
        {
            Id = Id(source),
            ProfileId = GetProfile(job, source, options, profiles, null),
            DurationMilliseconds = source.TimedPauseMilliseconds,
        });
    }

    private void AddImage(PlanarJob job, EntityState source, PlanarWorkspaceJobOptions options,
        Dictionary<ProfileKey, string> profiles)
    {
        var image = source.Image ?? throw Corrupt(source, "Image data is missing.");
        // Raster output is always unfilled scan lines, so the image profile never carries
        // hatching.
        var profileId = GetProfile(job, source, options, profiles, null);
        var data = image.Source;
        var pixels = data.PixelSpan;
        var bpp = SafeDataRules.BytesPerPixel(data.PixelFormat);
        var outputIndex = 0;
        for (var y = 0; y < data.Height; y++)
        {
            var runStart = -1;
            // The loop runs one step past the last pixel, with that extra step counted as light,
            // so a run that reaches the right edge is still closed and emitted.
            for (var x = 0; x <= data.Width; x++)
            {
                var dark = x < data.Width && IsDarkPixel(data, pixels, bpp, image.Processing, x, y);
                if (dark && runStart < 0)
                {
                    runStart = x;
                }

                if (!dark || x == data.Width)
                {
                    if (runStart >= 0)
                    {
                        // The end passed here is the first pixel after the run. Dark pixels 1 to 3
                        // in a row of width 5 give start 1 and end 4. The index goes up even when
                        // AddRasterRun drops a zero-length run, so scan ids can skip numbers.
                        AddRasterRun(job, source, profileId, image.Placement, runStart, x, y,
                            data.Width, data.Height, outputIndex++);
                        runStart = -1;
                    }
                }
            }
        }
    }

    private static void AddRasterRun(PlanarJob job, EntityState source, string profileId, ImagePlacement placement,
        int startX, int endX, int y, int width, int height, int outputIndex)
    {
        // Each scan line is placed at its row's vertical center; with height 4, row 0 maps to v =
        // 0.125.
        var v = (y + 0.5) / height;
        var start = Map(placement, startX / (double)width, v);
        var end = Map(placement, endX / (double)width, v);
        // A run that maps to almost zero length, for example under a collapsed placement axis,
        // adds no polyline.
        if (Distance(start, end) <= 1e-9)
        {
            return;
        }

        var polyline = new PolylineEntity
        {
            Id = ChildId(source, "scan", outputIndex),
            ProfileId = profileId,
            Closed = false,
        };
        polyline.Points.Add(ToPoint(start));
        polyline.Points.Add(ToPoint(end));
        job.Entities.Add(polyline);
    }

    private void AddEncodedGraphic(PlanarJob job, EntityState source, PlanarWorkspaceJobOptions options,
        Dictionary<ProfileKey, string> profiles)
    {
        var graphic = source.EncodedGraphic ?? throw Corrupt(source, "Encoded graphic data is missing.");
        // Bars are drawn as unfilled strokes with the entity's own pen; the optional text below
        // may use another pen and a fill.
        var profileId = GetProfile(job, source, options, profiles, null);
        var matrix = graphic.Matrix;
        var outputIndex = 0;
        for (var row = 0; row < matrix.Height; row++)
        {
            var runStart = -1;
            // As in AddImage, the loop runs one step past the last column so a run touching the
            // right edge is closed.
            for (var column = 0; column <= matrix.Width; column++)
            {
                var dark = column < matrix.Width && matrix.IsDark(column, row);
                if (dark && runStart < 0)
                {
                    runStart = column;
                }

                if (!dark || column == matrix.Width)
                {
                    if (runStart >= 0)
                    {
                        var polyline = new PolylineEntity
                        {
                            Id = ChildId(source, "code", outputIndex++),
                            ProfileId = profileId,
                            Closed = false,
                        };
                        // Each dark run becomes one six-point polyline that crosses the run three
                        // times, at 1/4, 2/4 and 3/4 of the row height, changing direction on each
                        // pass so the path is continuous.
                        for (var sample = 1; sample <= 3; sample++)
                        {
                            var v = (row + sample / 4.0) / matrix.Height;
                            var start = Map(graphic.Placement, runStart / (double)matrix.Width, v);
                            var end = Map(graphic.Placement, column / (double)matrix.Width, v);
                            polyline.Points.Add(ToPoint(sample % 2 == 1 ? start : end));
                            polyline.Points.Add(ToPoint(sample % 2 == 1 ? end : start));
                        }
                        job.Entities.Add(polyline);
                        runStart = -1;
                    }
                }
            }
        }

        var textOptions = graphic.TextOptions;
        if (textOptions == null || !textOptions.ShowText)
        {
            return;
        }
        // A negative TextPenIndex means the text uses the graphic's own pen.
        var textPen = textOptions.TextPenIndex < 0 ? source.Pen.Value : textOptions.TextPenIndex;
        // The text is dropped on its own when its pen is disabled and skipping is on, even though
        // the bars were already added.
        if (options.SkipDisabledPenEntities && _state.Pens[textPen].Disabled)
        {
            return;
        }

        try
        {
            // A null layout result adds no text and is not treated as an error.
            var text = EncodedGraphicTextLayout.Create(source, options);
            if (text != null)
            {
                var textFill = textOptions.FillText
                    ? new FillProfile(textOptions.HatchSpacingMm, textOptions.HatchAngleDegrees, textOptions.CrossHatch)
                    : null;
                // Passing the text pen as an override gives the text its own pen-and-fill profile
                // key, separate from the bars.
                text.ProfileId = GetProfile(job, source, options, profiles, textFill, textPen);
                job.Entities.Add(text);
            }
        }
        catch (PlanarWorkspaceTextBounds.TextBoundsException exception)
        {
            // Text-bounds failures are rethrown as a task-building error with their message kept.
            throw new PlanarSdkException("WORKSPACE_TEXT_LAYOUT_UNAVAILABLE", exception.Message);
        }
    }

    private void AddArcText(PlanarJob job, EntityState source, PlanarWorkspaceJobOptions options,
        Dictionary<ProfileKey, string> profiles)
    {
        // Empty arc text adds nothing and requests no profile.
        if (source.Text.Value.Length == 0)
        {
            return;
        }

        var style = source.TextStyle ?? _state.DefaultTextStyle;
        var profile = GetProfile(job, source, options, profiles, EffectiveFill(source));
        job.Entities.AddRange(CreateArcTextJobEntities(source, style, options, profile));
    }

    private static IEnumerable<TextEntity> CreateArcTextJobEntities(EntityState source, TextStyle style,
        PlanarWorkspaceJobOptions options, string profileId)
    {
        // The layout is checked when enumeration begins; AddArcText's AddRange starts that
        // enumeration at once, so the error comes up during the build.
        var layout = source.ArcText?.Layout ?? throw Corrupt(source, "Arc-text layout is missing.");
        var characters = source.Text.Value.EnumerateRunes().ToArray();
        var fontFamily = ResolveFontFamily(style, options);
        // Counter-clockwise keeps the sweep sign and clockwise reverses it; a 180-degree clockwise
        // sweep becomes -180.
        var direction = layout.Direction == ArcTextDirection.CounterClockwise ? 1d : -1d;
        var sweep = layout.SweepAngleDegrees * direction;
        // A non-empty basis snapshot maps the live layout axes back to reference coordinates;
        // no snapshot means the current geometry is the reference.
        var referenceHorizontal = layout.HorizontalAxis;
        // Without a basis the live axes serve as the reference axes. With one, both axes are
        // mapped through its inverse, and a singular basis makes the entity corrupt.
        var referenceVertical = layout.VerticalAxis;
        if (source.TextBasis is { } referenceBasis
            && (!referenceBasis.TryInverseVector(layout.HorizontalAxis, out referenceHorizontal)
                || !referenceBasis.TryInverseVector(layout.VerticalAxis, out referenceVertical)))
        {
            throw Corrupt(source, "The arc-text transform is singular.");
        }
        // Radii are kept at 1e-6 or above so the baseline-offset division below never divides by
        // zero.
        var referenceRadiusX = Math.Max(Length(referenceHorizontal), 1e-6);
        var referenceRadiusY = Math.Max(Length(referenceVertical), 1e-6);
        for (var index = 0; index < characters.Length; index++)
        {
            var rune = characters[index];
            // Line breaks are rejected here and are not skipped like whitespace.
            if (rune.Value is '\r' or '\n')
            {
                throw new PlanarSdkException("WORKSPACE_ARC_TEXT_LINE_BREAK_UNSUPPORTED",
                    "Arc text must fit on a single line.");
            }
            if (Rune.IsWhiteSpace(rune))
            {
                continue;
            }
            // Each character sits at the middle of its equal share of the sweep. Four characters
            // from 0 over 180 degrees land at 22.5, 67.5, 112.5 and 157.5 degrees. Whitespace
            // keeps its share without producing an entity.
            var t = (index + 0.5) / characters.Length;
            var angle = (layout.StartAngleDegrees + sweep * t) * Math.PI / 180;
            // The baseline offset scales each axis by its reference radius; an offset of 2 on a
            // radius of 20 gives a factor of 1.1.
            var radialScale = 1 + layout.BaselineOffset / referenceRadiusX;
            var orthogonalScale = 1 + layout.BaselineOffset / referenceRadiusY;
            var center = new Point2(
                layout.Center.X + layout.HorizontalAxis.X * Math.Cos(angle) * radialScale
                + layout.VerticalAxis.X * Math.Sin(angle) * orthogonalScale,
                layout.Center.Y + layout.HorizontalAxis.Y * Math.Cos(angle) * radialScale
                + layout.VerticalAxis.Y * Math.Sin(angle) * orthogonalScale);
            // The tangent is the derivative of the reference ellipse at this angle. It is reversed
            // for clockwise text so glyphs still read along the direction of travel.
            var tangentX = -referenceHorizontal.X * Math.Sin(angle) + referenceVertical.X * Math.Cos(angle);
            var tangentY = -referenceHorizontal.Y * Math.Sin(angle) + referenceVertical.Y * Math.Cos(angle);
            if (direction < 0)
            {
                tangentX = -tangentX;
                tangentY = -tangentY;
            }
            var length = Math.Sqrt(tangentX * tangentX + tangentY * tangentY);
            // A near-zero tangent falls back to the +X axis. glyphY is then glyphX turned a
            // quarter turn counter-clockwise.
            var glyphX = length <= 1e-12
                ? new Point2(1, 0)
                : new Point2(tangentX / length, tangentY / length);
            var glyphY = new Point2(-glyphX.Y, glyphX.X);
            // The basis is applied again so the glyph axes computed in reference space follow the
            // entity's current transform.
            if (source.TextBasis is { } basis)
            {
                glyphX = basis.ApplyVector(glyphX);
                glyphY = basis.ApplyVector(glyphY);
            }
            yield return CreateTextEntity(ChildId(source, "arc", index), profileId, rune.ToString(), fontFamily,
                source.TextHeight, center, glyphX, glyphY, style);
        }
    }

    /// <summary>Builds the task representation used for plain-text marking bounds.</summary>
    internal static IEnumerable<TextEntity> CreateTextJobEntitiesForBounds(EntityState source, PlanarWorkspaceJobOptions options)
    {
        // This path uses the built-in defaults instead of the workspace defaults, because it is
        // static and has no workspace state.
        var style = source.TextStyle ?? SafeDataDefaults.TextStyle;
        if (source.Kind == EntityKind.Text)
        {
            var layout = source.TextLayout ?? SafeDataDefaults.TextLayout;
            // The fixed profile id "bounds" is used for this representation, so no profile is ever
            // allocated here.
            return CreatePlainTextJobEntities(source, style, layout, options, "bounds");
        }
        // Kinds other than plain and arc text yield an empty sequence.
        return source.Kind == EntityKind.ArcText
            ? CreateArcTextJobEntities(source, style, options, "bounds")
            : [];
    }

    private FillProfile? EffectiveFill(EntityState source)
        => source.FillSnapshot ?? source.Fill ?? _state.DefaultFill;

    private static bool TryAdvanceSequences(EntityState root, ref int sequenceCount)
    {
        // The whole tree under the root is walked depth first, so sequences inside groups also
        // advance.
        var stack = new Stack<EntityState>();
        stack.Push(root);
        try
        {
            while (stack.Count > 0)
            {
                var entity = stack.Pop();
                foreach (var child in entity.Children)
                {
                    stack.Push(child);
                }
                if (entity.TextSequence is null)
                {
                    continue;
                }
                // The checked addition makes a step past the value range throw, and the catch
                // below turns that into a false result.
                var nextValue = checked(entity.TextSequence.CurrentValue + entity.TextSequence.Definition.Step);
                var nextText = entity.TextSequence.Definition.Format(nextValue);
                // If the text cannot be replaced, the current value is left alone for this entity,
                // but the caller throws away the whole clone anyway.
                if (!TryReplaceSequenceText(entity, nextText))
                {
                    return false;
                }
                entity.TextSequence.CurrentValue = nextValue;
                sequenceCount = checked(sequenceCount + 1);
            }
            return true;
        }
        catch (Exception exception) when (exception is OverflowException or ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    private static bool TryReplaceSequenceText(EntityState entity, TextContent nextText)
    {
        // Only plain text with exactly four frame points can be resized; any other entity carrying
        // a sequence fails the commit.
        if (entity.Kind != EntityKind.Text || entity.Points.Count != 4)
        {
            return false;
        }
        var currentWidth = EstimateTextWidth(entity.Text, entity.TextHeight, entity.TextStyle);
        var nextWidth = EstimateTextWidth(nextText, entity.TextHeight, entity.TextStyle);
        // A zero or non-finite current width would make the factor undefined, so the replacement
        // is refused.
        if (!double.IsFinite(currentWidth) || currentWidth <= 0 || !double.IsFinite(nextWidth))
        {
            return false;
        }
        // The frame's width edge is stretched by the ratio of the estimated widths, with the
        // origin and height edge fixed. With height 10, "9" estimates 6 and "10" estimates 12, so
        // a frame with Points[1] = (6, 0) and Points[3] = (0, 10) gets Points[1] = (12, 0) and
        // Points[2] = (12, 10).
        var factor = nextWidth / currentWidth;
        var origin = entity.Points[0];
        var widthVector = entity.Points[1];
        var heightVector = entity.Points[3];
        var deltaX = (widthVector.X - origin.X) * factor;
        var deltaY = (widthVector.Y - origin.Y) * factor;
        entity.Points[1] = new Point2(origin.X + deltaX, origin.Y + deltaY);
        entity.Points[2] = new Point2(heightVector.X + deltaX, heightVector.Y + deltaY);
        entity.Text = nextText;
        // Bounds recomputes the frame's extent; anything it throws is caught in
        // TryAdvanceSequences.
        entity.Bounds();
        return true;
    }

    /// <summary>
    /// The estimate is 0.6 height per rune, scaled by WidthScale, plus spacing between runes. It
    /// never drops below 0.2 height, so empty text with height 10 estimates 2.
    /// </summary>
    private static double EstimateTextWidth(TextContent text, double height, TextStyle? style)
    {
        var count = text.Value.EnumerateRunes().Count();
        var widthScale = style?.WidthScale ?? 1;
        var spacing = style?.CharacterSpacing ?? 0;
        return Math.Max(height * 0.2, count * height * 0.6 * widthScale + Math.Max(0, count - 1) * spacing);
    }

    /// <summary>
    /// Index 1 selects the serif family and 2 the monospace family; every other index, including
    /// out-of-range values, falls back to FontFamily.
    /// </summary>
    private static string ResolveFontFamily(TextStyle style, PlanarWorkspaceJobOptions options) => style.TypefaceIndex switch
    {
        1 => options.SerifFontFamily,
        2 => options.MonospaceFontFamily,
        _ => options.FontFamily,
    };

    private static TextEntity CreateTextEntity(string id, string profileId, string text, string fontFamily,
        double height, Point2 origin, Point2 glyphX, Point2 glyphY, TextStyle style)
    {
        var slant = Math.Tan(style.SlantDegrees * Math.PI / 180);
        // The text sits at the local origin with no rotation, and all placement is carried by the
        // transform. Its x column is glyphX × WidthScale, its y column is glyphY plus a slant
        // share of glyphX, and its translation is the glyph origin.
        return new TextEntity
        {
            Id = id,
            ProfileId = profileId,
            Text = text,
            FontFamily = fontFamily,
            HeightMm = height,
            Origin = new Point2D(0, 0),
            RotationDegrees = 0,
            Transform = new Transform2D(glyphX.X * style.WidthScale, glyphX.Y * style.WidthScale,
                glyphY.X + glyphX.X * slant, glyphY.Y + glyphX.Y * slant, origin.X, origin.Y),
        };
    }

    /// <summary>Resolves the first text glyph origin and glyph-advance direction, including mirrored and vertical flow.</summary>
    /// <remarks>
    /// New entities store the text layout and an independent frame basis. Points[0] is logical text start and Points[1]
    /// defines font width/advance. Legacy rectangle snapshots retain their existing orientation. Internal so bounds preview
    /// and real marking use the same coordinate mapping.
    /// </remarks>
    internal static void ResolveTextFrame(EntityState source, TextLayout layout,
        out Point2 origin, out Point2 glyphX, out Point2 glyphY, out Point2 progression)
    {
        // Vertical flow starts at Points[1] instead of Points[0].
        origin = layout.FlowDirection == TextFlowDirection.TopToBottom ? source.Points[1] : source.Points[0];
        // A stored basis supplies the glyph axes directly. Progression is reversed glyphX for
        // right-to-left flow and reversed glyphY for top-to-bottom flow.
        if (source.TextBasis is { } basis)
        {
            glyphX = basis.GlyphX;
            glyphY = basis.GlyphY;
            progression = layout.FlowDirection switch
            {
                TextFlowDirection.RightToLeft => new Point2(-glyphX.X, -glyphX.Y),
                TextFlowDirection.TopToBottom => new Point2(-glyphY.X, -glyphY.Y),
                _ => glyphX,
            };
            return;
        }

        // Without a basis the axes come from the frame points. Width is the unit vector from
        // Points[0] to Points[1], with +X as the fallback when the two points coincide.
        var originPoint = source.Points[0];
        var rawWidth = Subtract(source.Points[1], originPoint);
        var width = Normalize(rawWidth, new Point2(1, 0));
        var height = Subtract(source.Points[3], originPoint);
        var heightAlongWidth = height.X * width.X + height.Y * width.Y;
        // The normal is turned to lie on the same side of the width axis as Points[3], so a
        // mirrored frame keeps its height direction.
        var normal = new Point2(-width.Y, width.X);
        if (normal.X * height.X + normal.Y * height.Y < 0)
        {
            normal = new Point2(-normal.X, -normal.Y);
        }
        // Only the part of the height vector perpendicular to the width is kept and normalized.
        // With width (1, 0) and height (2, 5), that gives (0, 1).
        var heightPerpendicular = Normalize(new Point2(height.X - width.X * heightAlongWidth,
            height.Y - width.Y * heightAlongWidth), normal);
        progression = width;
        switch (layout.FlowDirection)
        {
            case TextFlowDirection.RightToLeft:
                glyphX = new Point2(-width.X, -width.Y);
                glyphY = heightPerpendicular;
                break;
            case TextFlowDirection.TopToBottom:
                // In vertical flow glyphs are laid along the reversed height axis, their up
                // direction follows the width, and progression runs backward along the width.
                glyphX = new Point2(-heightPerpendicular.X, -heightPerpendicular.Y);
                glyphY = width;
                progression = new Point2(-width.X, -width.Y);
                break;
            default:
                glyphX = width;
                glyphY = heightPerpendicular;
                break;
        }
    }

    private static Point2 Normalize(Point2 value, Point2 fallback)
    {
        var length = Length(value);
        // Lengths of 1e-12 or less return the fallback, so a degenerate frame never produces NaN
        // axes.
        return length <= 1e-12 ? fallback : new Point2(value.X / length, value.Y / length);
    }

    private string GetProfile(PlanarJob job, EntityState entity, PlanarWorkspaceJobOptions options,
        Dictionary<ProfileKey, string> profiles, FillProfile? fill, int? overridePen = null)
    {
        var penIndex = overridePen ?? entity.Pen.Value;
        // The key is the pen plus the fill settings; a null fill maps to null spacing and angle
        // and no cross fill, so entities with matching pen and fill share one profile.
        var key = new ProfileKey(penIndex, fill?.Spacing, fill?.Degrees, fill?.CrossFill ?? false);
        if (profiles.TryGetValue(key, out var existing))
        {
            return existing;
        }
        // Once 256 profiles exist, any entity that needs a new pen-and-fill pair makes the whole
        // build fail.
        if (job.Profiles.Count >= 256)
        {
            throw new PlanarSdkException("WORKSPACE_PROFILE_LIMIT",
                "The workspace requires more task profiles than the planar task limit permits.");
        }

        var pen = _state.Pens[penIndex];
        // The identifier joins the pen index and the profile's position in the task; pen 3 as the
        // sixth profile gives "pen-003-005".
        var identifier = $"pen-{penIndex:D3}-{job.Profiles.Count:D3}";
        var profile = CreateDefaultProfile(identifier, options);
        // The pen's basic settings replace the defaults only when at least one of them is
        // non-zero. Speed and frequency are clamped to the same ranges ValidateJobOptions
        // requires, while power is copied as it is.
        if (pen.Basic.StrengthPercent != 0 || pen.Basic.NominalRate != 0 || pen.Basic.PulseRate != 0)
        {
            profile.PowerPercent = pen.Basic.StrengthPercent;
            profile.SpeedMmPerSecond = Math.Clamp(pen.Basic.NominalRate, 0.1, 50_000);
            profile.FrequencyKhz = Math.Clamp(pen.Basic.PulseRate, 0.1, 10_000);
        }
        // Pause values of zero become null, which leaves those delays out of the profile.
        profile.LaserOnDelayMicroseconds = OptionalDelay(pen.Extended.StartPause);
        profile.MarkDelayMicroseconds = OptionalDelay(pen.Extended.EndPause);
        profile.PolygonDelayMicroseconds = OptionalDelay(pen.Extended.CornerPause);
        if (fill != null)
        {
            // A fill turns hatching on with one contour pass, and its spacing is clamped to
            // between 0.001 and 100.
            profile.Hatch = new HatchSettings
            {
                Enabled = true,
                SpacingMm = Math.Clamp(fill.Spacing, 0.001, 100),
                AngleDegrees = fill.Degrees,
                CrossHatch = fill.CrossFill,
                ContourPasses = 1,
            };
        }

        job.Profiles.Add(profile);
        // The new key is recorded so later entities with the same pen and fill reuse this
        // identifier.
        profiles.Add(key, identifier);
        return identifier;
    }

    private static double? OptionalDelay(double value) => value == 0 ? (double?)null : value;

    /// <summary>
    /// The options supply every value of the fallback profile; GetProfile then overrides these with
    /// pen settings where a pen has them.
    /// </summary>
    private static MarkProfile CreateDefaultProfile(string id, PlanarWorkspaceJobOptions options) => new()
    {
        Id = id,
        SpeedMmPerSecond = options.DefaultSpeedMmPerSecond,
        PowerPercent = options.DefaultPowerPercent,
        FrequencyKhz = options.DefaultFrequencyKhz,
        PulseWidthMicroseconds = options.DefaultPulseWidthMicroseconds,
        PassCount = options.DefaultPassCount,
    };

    /// <summary>
    /// DitherOffset indexes this table with (y mod 2) × 2 + (x mod 2).
    /// </summary>
    private static readonly byte[] Dither2x2 = [0, 2, 3, 1];
    /// <summary>
    /// DitherOffset indexes this table with (y mod 4) × 4 + (x mod 4).
    /// </summary>
    private static readonly byte[] Dither4x4 = [0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5];

    private static bool IsDarkPixel(EmbeddedImageData data, ReadOnlySpan<byte> pixels, int bytesPerPixel,
        ImageProcessingSettings settings, int x, int y)
    {
        // The pixel's byte offset is row × Stride plus column × bytes per pixel; the checked
        // multiply turns an overflow into an exception.
        var offset = checked(y * data.Stride + x * bytesPerPixel);
        var alpha = data.PixelFormat == ImagePixelFormat.Rgba32 ? pixels[offset + 3] : (byte)255;
        // Only RGBA pixels carry alpha; a fully transparent pixel is never dark, whatever its
        // color.
        if (alpha == 0)
        {
            return false;
        }

        // Color pixels are turned to gray using Rec. 709 luma weights on the first three bytes;
        // Gray8 uses its single byte.
        double gray = data.PixelFormat == ImagePixelFormat.Gray8
            ? pixels[offset]
            : 0.2126 * pixels[offset] + 0.7152 * pixels[offset + 1] + 0.0722 * pixels[offset + 2];
        // Contrast stretches around mid-gray and brightness shifts the result, which is clamped
        // back into 0 to 255. A gray of 100 with contrast 1 and brightness 0 stays 100.
        var adjusted = Math.Clamp((gray / 255.0 - 0.5) * settings.Contrast + 0.5 + settings.Brightness, 0, 1) * 255.0;
        var threshold = settings.Threshold + DitherOffset(settings.DitherMode, x, y);
        // A pixel is dark when its adjusted value is at or below the threshold plus the dither
        // offset, clamped to 0 to 255. With threshold 128 and no dither, 100 is dark; Invert swaps
        // the result.
        var belowOrEqualThreshold = adjusted <= Math.Clamp(threshold, 0, 255);
        return settings.Invert ? !belowOrEqualThreshold : belowOrEqualThreshold;
    }

    /// <summary>
    /// The table entry is centred and scaled, so ordered modes move the threshold up or down
    /// depending on the pixel's position in the repeating 2x2 or 4x4 tile.
    /// </summary>
    private static double DitherOffset(ImageDitherMode mode, int x, int y) => mode switch
    {
        ImageDitherMode.None => 0,
        ImageDitherMode.Ordered2x2 => (Dither2x2[(y & 1) * 2 + (x & 1)] - 1.5) * 32,
        ImageDitherMode.Ordered4x4 => (Dither4x4[(y & 3) * 4 + (x & 3)] - 7.5) * 8,
        _ => throw new InvalidOperationException("The image dither mode is invalid."),
    };

    /// <summary>
    /// This is an affine map from unit image coordinates: u runs along the horizontal axis and v
    /// along the vertical axis, starting from the placement origin.
    /// </summary>
    private static Point2 Map(ImagePlacement placement, double u, double v) => new(
        placement.Origin.X + placement.HorizontalAxis.X * u + placement.VerticalAxis.X * v,
        placement.Origin.Y + placement.HorizontalAxis.Y * u + placement.VerticalAxis.Y * v);

    internal static void ValidateJobOptions(PlanarWorkspaceJobOptions options)
    {
        // Names and all three font families must be non-blank and at most 256 characters; each
        // failure throws ArgumentException.
        if (string.IsNullOrWhiteSpace(options.Name) || options.Name.Length > 256)
        {
            throw new ArgumentException("A task name of at most 256 characters is required.", nameof(options));
        }

        if (string.IsNullOrWhiteSpace(options.FontFamily) || options.FontFamily.Length > 256)
        {
            throw new ArgumentException("A font family of at most 256 characters is required.", nameof(options));
        }
        if (string.IsNullOrWhiteSpace(options.SerifFontFamily) || options.SerifFontFamily.Length > 256)
        {
            throw new ArgumentException("A serif font family of at most 256 characters is required.", nameof(options));
        }
        if (string.IsNullOrWhiteSpace(options.MonospaceFontFamily) || options.MonospaceFontFamily.Length > 256)
        {
            throw new ArgumentException("A monospaced font family of at most 256 characters is required.", nameof(options));
        }

        // Every numeric option must be finite and within its inclusive range; otherwise
        // ArgumentOutOfRangeException names the option.
        RequireRange(options.FieldWidthMm, 0.001, 1000, nameof(options.FieldWidthMm));
        RequireRange(options.FieldHeightMm, 0.001, 1000, nameof(options.FieldHeightMm));
        RequireRange(options.DefaultSpeedMmPerSecond, 0.1, 50_000, nameof(options.DefaultSpeedMmPerSecond));
        RequireRange(options.DefaultPowerPercent, 0, 100, nameof(options.DefaultPowerPercent));
        RequireRange(options.DefaultFrequencyKhz, 0.1, 10_000, nameof(options.DefaultFrequencyKhz));
        RequireRange(options.DefaultPulseWidthMicroseconds, 0, 10_000,
            nameof(options.DefaultPulseWidthMicroseconds));
        RequireRange(options.PointDurationMilliseconds, 0.001, 60_000,
            nameof(options.PointDurationMilliseconds));
        // The pass count is an integer and is checked separately, from 1 to 10 000 inclusive.
        if (options.DefaultPassCount is < 1 or > 10_000)
        {
            throw new ArgumentOutOfRangeException(nameof(PlanarWorkspaceJobOptions.DefaultPassCount));
        }
    }

    private static void RequireRange(double value, double minimum, double maximum, string name)
    {
        // NaN and infinities fail even when the bounds would allow them, because finiteness is
        // checked first.
        if (!double.IsFinite(value) || value < minimum || value > maximum)
        {
            throw new ArgumentOutOfRangeException(name);
        }
    }

    private static PlanarSdkException Corrupt(EntityState source, string message)
        => new("WORKSPACE_CORRUPT", $"Entity '{source.Name.Value}' is invalid. {message}");

    private static string Id(EntityState source) => source.Id.ToString();
    /// <summary>
    /// Child ids join the source id, a kind tag and a five-digit index with invariant culture, for
    /// example "…-text-00003", which keeps them distinct among siblings of one source.
    /// </summary>
    private static string ChildId(EntityState source, string kind, int index)
        => string.Create(CultureInfo.InvariantCulture, $"{source.Id:N}-{kind}-{index:D5}");
    private static Point2D ToPoint(Point2 point) => new(point.X, point.Y);
    private static Point2 Subtract(Point2 left, Point2 right) => new(left.X - right.X, left.Y - right.Y);
    private static double Length(Point2 value) => Math.Sqrt(value.X * value.X + value.Y * value.Y);
    private static double Distance(Point2 a, Point2 b) => Length(Subtract(a, b));

    /// <summary>
    /// Record struct value equality lets entities with equal pen and fill settings land on the same
    /// dictionary entry in GetProfile.
    /// </summary>
    private readonly record struct ProfileKey(int Pen, double? FillSpacing, double? FillDegrees, bool CrossFill);
}
