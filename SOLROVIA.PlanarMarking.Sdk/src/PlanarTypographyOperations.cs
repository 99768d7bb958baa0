/*
 * Reads the typeface catalog and reads or changes text style and layout, both the workspace
 * defaults and those of single text entities. Each public call takes the shared state's SyncRoot
 * lock and then checks TryReady. An entity edit clones the stored entity and changes the clone.
 * For plain text it then rebuilds the four corner points, computes bounds and checks shape and
 * child quota. The stored entity is replaced and the revision advanced only after all of that
 * succeeds. Results carry a success flag, an error and the current revision, and failures return
 * null or empty payloads.
 */
namespace SOLROVIA.PlanarMarking.Sdk;

public sealed class PlanarTypographyOperations
{
    /// <summary>
    /// Workspace state holding entities, defaults, options and revision. Every access in this class
    /// happens inside its SyncRoot lock.
    /// </summary>
    private readonly PlanarWorkspaceState _state;
    internal PlanarTypographyOperations(PlanarWorkspaceState state) { _state = state; }
    public TypefaceRecordResult GetTypefaceRecord(int index)
    {
        lock(_state.SyncRoot)
        {
            if(!_state.TryReady(out var error))return TypefaceFailure(error);
            // Valid indexes run from zero to Count minus one, so with three typefaces only 0, 1
            // and 2 pass.
            if(index<0||index>=SafeDataDefaults.Typefaces.Count)return TypefaceFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidIndex));
            return new(true,PlanarWorkspaceError.None,_state.Revision,SafeDataDefaults.Typefaces[index]);
        }
    }
    public TypefaceCatalogResult GetTypefaceCatalog()
    {
        lock(_state.SyncRoot)
        {
            if(!_state.TryReady(out var error))return CatalogFailure(error);
            return new(true,PlanarWorkspaceError.None,_state.Revision,SafeDataDefaults.Typefaces);
        }
    }

    public CountQueryResult GetTypefaceCount()
    {
        lock (_state.SyncRoot)
            return _state.TryReady(out var error)
                ? new CountQueryResult(true, PlanarWorkspaceError.None, _state.Revision, SafeDataDefaults.Typefaces.Count)
                : new CountQueryResult(false, error, _state.Revision, 0);
    }

    /// <summary>
    /// Only the typeface index of the style is checked here. Entities that already exist keep their
    /// own styles, and the revision changes only when the new default is stored.
    /// </summary>
    public TextStyleResult SetDefaultTextStyle(SetDefaultTextStyleRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var error)) return StyleFailure(error);
            if (!IsSupportedTypeface(request.Style.TypefaceIndex))
                return StyleFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidIndex));
            _state.DefaultTextStyle = request.Style;
            _state.AdvanceRevision();
            return new TextStyleResult(true, PlanarWorkspaceError.None, _state.Revision, request.Style);
        }
    }

    public TextLayoutResult GetDefaultTextLayout()
    {
        lock (_state.SyncRoot)
            return _state.TryReady(out var error)
                ? new TextLayoutResult(true, PlanarWorkspaceError.None, _state.Revision, _state.DefaultTextLayout)
                : LayoutFailure(error);
    }

    /// <summary>
    /// The layout is stored as given, with no field checks, and the revision is then advanced.
    /// </summary>
    public TextLayoutResult SetDefaultTextLayout(SetDefaultTextLayoutRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var error)) return LayoutFailure(error);
            _state.DefaultTextLayout = request.Layout;
            _state.AdvanceRevision();
            return new TextLayoutResult(true, PlanarWorkspaceError.None, _state.Revision, request.Layout);
        }
    }

    public TextStyleResult SetEntityTextStyle(SetEntityTextStyleRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var error)) return StyleFailure(error);
            if (!IsSupportedTypeface(request.Style.TypefaceIndex))
                return StyleFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidIndex));
            // Besides finding the entity, this rejects entities that are not Text or ArcText, that
            // lack a style or layout, or that already fail the shape and quota check.
            if (!TryGetTextEntity(request.Id, out var current, out error)) return StyleFailure(error);
            var candidate = current.Clone();
            candidate.TextStyle = request.Style;
            // The stored layout is passed as the previous layout because a style change leaves the
            // layout as it is. The rebuild reads the old line spacing and flow direction from it
            // to recover the character height.
            if (!TryFinalizeTextCandidate(candidate, current.TextLayout!))
                return StyleFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            // The stored entity is swapped only after the candidate passes. A failure at any
            // earlier step therefore leaves the workspace and its revision untouched.
            _state.Entities[request.Id] = candidate;
            _state.AdvanceRevision();
            return new TextStyleResult(true, PlanarWorkspaceError.None, _state.Revision, request.Style);
        }
    }

    public TextLayoutResult SetEntityTextLayout(SetEntityTextLayoutRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var error)) return LayoutFailure(error);
            if (!TryGetTextEntity(request.Id, out var current, out error)) return LayoutFailure(error);
            var candidate = current.Clone();
            candidate.TextLayout = request.Layout;
            // The old layout goes in as previousLayout and the new one is on the candidate. This
            // lets the rebuild turn the box from the old flow direction to the new one.
            if (!TryFinalizeTextCandidate(candidate, current.TextLayout!))
                return LayoutFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            _state.Entities[request.Id] = candidate;
            _state.AdvanceRevision();
            return new TextLayoutResult(true, PlanarWorkspaceError.None, _state.Revision, request.Layout);
        }
    }
    public TextLayoutDetailsResult GetEntityTextLayoutDetails(EntityId id)
    {
        RequestRules.RequireId(id);
        lock(_state.SyncRoot)
        {
            if(!_state.TryReady(out var error))return DetailsFailure(error);
            if(!TryGetTextEntity(id,out var entity,out error))return DetailsFailure(error);
            return new(true,PlanarWorkspaceError.None,_state.Revision,new(entity.Id,entity.Kind,entity.Text!,entity.TextStyle!,entity.TextLayout!,entity.Bounds()));
        }
    }

    public TextStyleResult GetEntityTextStyle(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
            return _state.TryReady(out var error) && TryGetTextEntity(id, out var entity, out error)
                ? new TextStyleResult(true, PlanarWorkspaceError.None, _state.Revision, entity.TextStyle)
                : StyleFailure(error);
    }

    public TextLayoutResult GetEntityTextLayout(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
            return _state.TryReady(out var error) && TryGetTextEntity(id, out var entity, out error)
                ? new TextLayoutResult(true, PlanarWorkspaceError.None, _state.Revision, entity.TextLayout)
                : LayoutFailure(error);
    }

    public ArcTextLayoutResult GetArcTextLayout(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var error)) return ArcFailure(error);
            if (!TryGetArcText(id, out var entity, out error)) return ArcFailure(error);
            // Returns a clone of the stored arc layout, with bounds computed from the entity's
            // TextHeight.
            return new ArcTextLayoutResult(true, PlanarWorkspaceError.None,
                _state.Revision, entity.ArcText!.Layout.Clone(), entity.ArcText.Bounds(entity.TextHeight));
        }
    }

    public ArcTextLayoutResult SetArcTextLayout(SetArcTextLayoutRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var error)) return ArcFailure(error);
            if (!TryGetArcText(request.Id, out var current, out error)) return ArcFailure(error);
            try
            {
                var candidate = current.Clone();
                candidate.ArcText!.Layout = request.Layout.Clone();
                // Bounds are computed before the quota check so that a layout producing bad
                // geometry throws here. The catch below then reports it as InvalidState.
                var bounds = candidate.ArcText.Bounds(candidate.TextHeight);
                if (!EntityTreeRules.HasValidShapeAndChildQuota(candidate, _state.Options))
                    return ArcFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
                _state.Entities[request.Id] = candidate;
                _state.AdvanceRevision();
                return new ArcTextLayoutResult(true, PlanarWorkspaceError.None, _state.Revision, candidate.ArcText.Layout.Clone(), bounds);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OverflowException)
            {
                return ArcFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            }
        }
    }

    /// <summary>
    /// Looks up an entity and accepts it only as usable text. A missing id gives EntityNotFound;
    /// the wrong kind, a null style or layout, or a failed shape and quota check gives
    /// InvalidState.
    /// </summary>
    private bool TryGetTextEntity(EntityId id, out EntityState entity, out PlanarWorkspaceError error)
    {
        entity = null!;
        if (!_state.Entities.TryGetValue(id, out var found))
        {
            error = _state.Error(PlanarWorkspaceErrorCode.EntityNotFound);
            return false;
        }
        if ((found.Kind != EntityKind.Text && found.Kind != EntityKind.ArcText)
            || found.TextStyle == null || found.TextLayout == null
            || !EntityTreeRules.HasValidShapeAndChildQuota(found, _state.Options))
        {
            error = _state.Error(PlanarWorkspaceErrorCode.InvalidState);
            return false;
        }
        entity = found;
        error = PlanarWorkspaceError.None;
        return true;
    }

    /// <summary>
    /// Narrows TryGetTextEntity to ArcText entities that carry an ArcText payload. On failure it
    /// resets the out entity to null.
    /// </summary>
    private bool TryGetArcText(EntityId id, out EntityState entity, out PlanarWorkspaceError error)
    {
        if (!TryGetTextEntity(id, out entity, out error)) return false;
        if (entity.Kind != EntityKind.ArcText || entity.ArcText == null)
        {
            error = _state.Error(PlanarWorkspaceErrorCode.InvalidState);
            entity = null!;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Only plain Text gets its corner points rebuilt; ArcText goes straight to the bounds and
    /// quota check. The result of Bounds() is discarded, and the call is there so that geometry it
    /// cannot handle throws and is caught as a failure.
    /// </summary>
    private bool TryFinalizeTextCandidate(EntityState candidate, TextLayout previousLayout)
    {
        try
        {
            if (candidate.Kind == EntityKind.Text &&
                !TryRebuildPlainTextGeometry(candidate, previousLayout)) return false;
            candidate.Bounds();
            return EntityTreeRules.HasValidShapeAndChildQuota(candidate, _state.Options);
        }
        catch (Exception exception) when
            (exception is ArgumentException or InvalidOperationException or OverflowException)
        { return false; }
    }

    /// <summary>
    /// With a TextBasis, the points are taken relative to point 0 and mapped into the basis's local
    /// space. The rebuild runs there, and the results are mapped back and offset by the same
    /// origin. Without a basis the rebuild runs directly in workspace coordinates. Four points and
    /// an invertible basis are required.
    /// </summary>
    internal static bool TryRebuildPlainTextGeometry(EntityState entity, TextLayout previousLayout)
    {
        if (entity.TextBasis is { } basis)
        {
            if (entity.Points.Count != 4 || !basis.IsInvertible) return false;
            var origin = entity.Points[0];
            var candidate = entity.Clone();
            for (var index = 0; index < candidate.Points.Count; index++)
            {
                var local = new Point2(
                    entity.Points[index].X - origin.X,
                    entity.Points[index].Y - origin.Y);
                if (!basis.TryInverseVector(local, out var workPointLocal)) return false;
                candidate.Points[index] = workPointLocal;
            }
            if (!TryRebuildPlainTextGeometryCore(candidate, previousLayout)) return false;
            for (var index = 0; index < entity.Points.Count; index++)
            {
                var transformedLocal = basis.ApplyVector(candidate.Points[index]);
                entity.Points[index] = new Point2(
                    origin.X + transformedLocal.X,
                    origin.Y + transformedLocal.Y);
            }
            return true;
        }
        return TryRebuildPlainTextGeometryCore(entity, previousLayout);
    }

    /// <summary>
    /// Uses point 0 as the origin, point 1 as the end of the reading direction and point 3 as the
    /// height corner. The up axis is the height vector minus its projection onto the unit reading
    /// vector. Example: origin (0,0), reading (10,0) and height (1,2) give reading (1,0), reference
    /// 1, up (0,2), heightLength 2 and unit up (0,1).
    /// </summary>
    private static bool TryRebuildPlainTextGeometryCore(EntityState entity, TextLayout previousLayout)
    {
        if (entity.Points.Count != 4 || entity.TextStyle == null || entity.TextLayout == null ||
            !IsSupportedTypeface(entity.TextStyle.TypefaceIndex)) return false;
        var origin = entity.Points[0];
        var reading = entity.Points[1];
        var heightPoint = entity.Points[3];
        var dx = reading.X - origin.X;
        var dy = reading.Y - origin.Y;
        var dxx = heightPoint.X - origin.X;
        var dyy = heightPoint.Y - origin.Y;
        var readingLength = SafeDataRules.VectorLength(new Point2(dx, dy));
        if (readingLength <= 0) return false;
        dx /= readingLength;
        dy /= readingLength;
        var reference = dxx * dx + dyy * dy;
        var upx = dxx - dx * reference;
        var upy = dyy - dy * reference;
        var heightLength = SafeDataRules.VectorLength(new Point2(upx, upy));
        if (heightLength <= 0) return false;
        upx /= heightLength;
        upy /= heightLength;
        (double xx, double xy, double yx, double yy) = previousLayout.FlowDirection switch
        {
            TextFlowDirection.RightToLeft => (-dx, -dy, upx, upy),
            TextFlowDirection.TopToBottom => (-upx, -upy, dx, dy),
            _ => (dx, dy, upx, upy)
        };
        // The new box is centered on the average of the four old corners, so a change of style or
        // layout keeps the text in place.
        var centerX = 0.0;
        var centerY = 0.0;
        foreach (var point in entity.Points)
        {
            centerX += point.X * 0.25;
            centerY += point.Y * 0.25;
        }
        var graphemes = 0;
        // Counts Unicode scalar values with EnumerateRunes; this count drives both the extent and
        // the height.
        foreach (var _ in entity.Text!.Value.EnumerateRunes()) graphemes++;
        // For top-to-bottom text the reading length spans one cell per rune times the line
        // spacing. Otherwise the height length is one line spacing of character height, so
        // heightLength 2 with LineSpacing 1.25 gives 1.6. Max(1, …) keeps the divisor at one or
        // more, for example with no runes.
        var sourceHeight = previousLayout.FlowDirection == TextFlowDirection.TopToBottom
            ? readingLength / Math.Max(1, graphemes * previousLayout.LineSpacing)
            : heightLength / previousLayout.LineSpacing;
        // A zero line spacing makes this infinite and a negative one makes it negative, and both
        // cases stop the rebuild.
        if (!double.IsFinite(sourceHeight) || sourceHeight <= 0) return false;
        var face = SafeDataDefaults.Typefaces[entity.TextStyle.TypefaceIndex];
        // Cell width is height × AverageAdvance × WidthScale. With height 2, advance 0.5 and scale
        // 1 the cell is 1, and four runes with spacing 0.1 give 4 + 3 × 0.1 = 4.3. The extent is
        // never less than 20% of the height.
        var cellReading = sourceHeight * face.AverageAdvance * entity.TextStyle.WidthScale;
        var readingExtent = graphemes * cellReading
            + Math.Max(0, graphemes - 1) * entity.TextStyle.CharacterSpacing;
        readingExtent = Math.Max(sourceHeight * 0.2, readingExtent);
        var cellHeight = sourceHeight * entity.TextLayout.LineSpacing;
        double nextXx, nextXy, nextYx, nextYy;
        // For vertical flow the new reading axis is the old up axis and the cell axis is the
        // negated old reading axis. The extent becomes one line-spaced height per rune, and the
        // cell height becomes the character width, with a floor of 20% of the height.
        if (entity.TextLayout.FlowDirection == TextFlowDirection.TopToBottom)
        {
            (nextXx, nextXy, nextYx, nextYy) = (yx, yy, -xx, -xy);
            readingExtent = Math.Max(sourceHeight, graphemes * sourceHeight * entity.TextLayout.LineSpacing);
            cellHeight = Math.Max(sourceHeight * 0.2, cellReading);
        }
        else
        {
            // For right-to-left flow the reading axis is negated; left-to-right keeps it.
            var sign = entity.TextLayout.FlowDirection == TextFlowDirection.RightToLeft ? -1.0 : 1.0;
            (nextXx, nextXy, nextYx, nextYy) = (xx * sign, xy * sign, yx, yy);
        }
        // Slant becomes a shear of the top edge along the reading axis. At 45° with cell height 2
        // the top edge shifts by 2.
        var tangent = Math.Tan(entity.TextStyle.SlantDegrees * Math.PI / 180.0) * cellHeight;
        // The half diagonal includes the shear, so the slanted parallelogram stays centered on the
        // old center.
        var halfReadingX = (nextXx * readingExtent + nextXx * tangent) / 2.0;
        var halfReadingY = (nextXy * readingExtent + nextXy * tangent) / 2.0;
        var halfCellX = nextYx * cellHeight / 2.0;
        var halfCellY = nextYy * cellHeight / 2.0;
        var nextOrigin = new Point2(
            centerX - halfReadingX - halfCellX,
            centerY - halfReadingY - halfCellY);
        var nextReading = new Point2(
            nextOrigin.X + nextXx * readingExtent,
            nextOrigin.Y + nextXy * readingExtent);
        var cellOffset = new Point2(
            nextYx * cellHeight + nextXx * tangent,
            nextYy * cellHeight + nextXy * tangent);
        // Points are written back in the order they were read: origin, reading end, opposite
        // corner, then the corner above the origin.
        entity.Points[0] = nextOrigin;
        entity.Points[1] = nextReading;
        entity.Points[2] = new Point2(nextReading.X + cellOffset.X, nextReading.Y + cellOffset.Y);
        entity.Points[3] = new Point2(nextOrigin.X + cellOffset.X, nextOrigin.Y + cellOffset.Y);
        return true;
    }

    /// <summary>
    /// Same range rule as GetTypefaceRecord's index check.
    /// </summary>
    private static bool IsSupportedTypeface(int index) =>
        index >= 0 && index < SafeDataDefaults.Typefaces.Count;
    /// <summary>
    /// Failure results still report the current revision, so callers see which state the failure
    /// was judged against.
    /// </summary>
    private TypefaceRecordResult TypefaceFailure(PlanarWorkspaceError error) => new(false,error,_state.Revision,null);
    private TypefaceCatalogResult CatalogFailure(PlanarWorkspaceError error) => new(false,error,_state.Revision,Array.Empty<TypefaceRecord>());

    private TextStyleResult StyleFailure(PlanarWorkspaceError error) =>
        new(false, error, _state.Revision, null);
    private TextLayoutResult LayoutFailure(PlanarWorkspaceError error) =>
        new(false, error, _state.Revision, null);
    private TextLayoutDetailsResult DetailsFailure(PlanarWorkspaceError error) =>
        new(false, error, _state.Revision, null);
    private ArcTextLayoutResult ArcFailure(PlanarWorkspaceError error) =>
        new(false, error, _state.Revision, null, default);

    internal PlanarWorkspaceState State => _state;
}
