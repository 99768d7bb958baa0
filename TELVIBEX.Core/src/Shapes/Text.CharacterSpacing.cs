/*
 * Measures how wide each glyph really is, for SHX arc and line paths, TrueType outlines and
 * dot-matrix cells, after width scaling and italic shear are applied. These extents go into a
 * GlyphSpacingRun, which gives each glyph's origin in a run, and then each glyph is laid out on a
 * straight line, on an arc, or along a curve. For curves, the builders first collect the glyphs
 * and measure the run, then build a GlyphCurveRun fit and place each glyph in turn with Place(i).
 * Glyph spacing is switched on by a version number that is serialized and undoable, and edits
 * raise it unless that upgrade is suppressed.
 */
namespace TELVIBEX.Core.Shapes;

using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;
using OCCT = TELVIBEX.Occt;

/// <summary>
/// 文本
/// </summary>
public partial class Text : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, IDisplayPoint2DProvider
{
    /// <summary>
    /// Builds a measured glyph whose extent callback projects each point as x*width + y*shear and
    /// scales the result by height. For example, point (1,2) with width 1, shear 0.5 and height 10
    /// gives 20. When there are no points, the ink extent falls back to
    /// 0..automaticWidth*height*width. The Y range is 0..0 in that case, and the flag passed in is
    /// false.
    /// </summary>
    private static MeasuredGlyph PointGlyph(Pnt2d[] points, double automaticWidth, double advance, double shear) => new((height, width) => points.Length == 0 ? new GlyphHorizontalExtent(0, automaticWidth * height * width, advance * height * width, automaticWidth * height * width) : new GlyphHorizontalExtent(
        points.Min(p => height * (p.X * width + p.Y * shear)),
        points.Max(p => height * (p.X * width + p.Y * shear)),
        advance * height * width,
        automaticWidth * height * width), points.Length == 0 ? 0 : points.Min(p => p.Y), points.Length == 0 ? 0 : points.Max(p => p.Y), points.Length != 0);
    /// <summary>
    /// Writes the metric fields directly, with no undo entry, no Invalidate call and no property
    /// notification. A missing single height or single width falls back to the overall value.
    /// </summary>
    internal void InstallFittedGlyphMetrics(double height, double width, double? singleHeight = null, double? singleWidth = null)
    {
        _Height = height;
        _SingleHeight = singleHeight ?? height;
        _Width = width;
        _WidthScale = singleWidth ?? width;
    }
    [SerializeMember]
    public int GlyphSpacingVersion
    {
        get => _GlyphSpacingVersion;
        set
        {
            // Negative versions are rejected, and setting the current value again returns early,
            // so no undo entry is saved. SaveUndo runs before the assignment so that the old value
            // is the one recorded.
            if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
            if (_GlyphSpacingVersion == value) return;
            SaveUndo(nameof(GlyphSpacingVersion));
            _GlyphSpacingVersion = value;
            Invalidate();
            RaisePropertyChanged(nameof(GlyphSpacingVersion));
        }
    }
    /// <summary>
    /// Any positive version turns on glyph-based spacing, and zero keeps the older layout.
    /// </summary>
    protected bool UsesGlyphSpacing => _GlyphSpacingVersion > 0;
    public void EnableGlyphSpacing() => GlyphSpacingVersion = 1;
    private void UpgradeEditedGlyphSpacing()
    {
        // The upgrade to version 1 is skipped while deserializing, while the undo handler is
        // restoring, and while _SuppressGlyphSpacingUpgrade is nonzero. Loaded or restored
        // documents therefore keep their stored version.
        if (!IsDeserializing && CoreContext.Current?.UndoHandler?.IsRestoring != true && _SuppressGlyphSpacingUpgrade == 0)
            EnableGlyphSpacing();
    }
    protected IDisposable PreserveGlyphSpacingLayout() => new GlyphSpacingUpgradeScope(this);
    /// <summary>
    /// Sets all four spacing values together as one state. An undo snapshot is taken for each of
    /// them before any is written, the shape is invalidated once, and then all four changes are
    /// announced.
    /// </summary>
    public void RestoreGlyphSpacingState(int version, TextSpacingMode mode, double charSpacing, double textSpacing)
    {
        // The spacing values must be finite, so NaN and infinities are rejected along with a
        // negative version.
        if (version < 0 || !double.IsFinite(charSpacing) || !double.IsFinite(textSpacing)) throw new ArgumentOutOfRangeException(nameof(version));
        // An exact match on all four values is a no-op, so a restore with nothing to change
        // records no undo.
        if (_GlyphSpacingVersion == version && _SpacingMode == mode && _CharSpacing == charSpacing && _TextSpacing == textSpacing) return;
        SaveUndo(nameof(GlyphSpacingVersion));
        SaveUndo(nameof(SpacingMode));
        SaveUndo(nameof(CharSpacing));
        SaveUndo(nameof(TextSpacing));
        _GlyphSpacingVersion = version;
        _SpacingMode = mode;
        _CharSpacing = charSpacing;
        _TextSpacing = textSpacing;
        Invalidate();
        RaisePropertyChanged(nameof(GlyphSpacingVersion));
        RaisePropertyChanged(nameof(SpacingMode));
        RaisePropertyChanged(nameof(CharSpacing));
        RaisePropertyChanged(nameof(TextSpacing));
    }

    /// <summary>
    /// Returns the horizontal ink range of an SHX glyph, with each point projected as u = x*scaleX
    /// + y*scaleY*shear. Lines add their endpoints. Arcs add their endpoints plus any interior
    /// angles where the projected coordinate reaches an extreme.
    /// </summary>
    private static GlyphHorizontalExtent MeasureShxGlyphExtent(IEnumerable<IEnumerable<ShxGeoSegment>> paths, double advance, double scaleX, double scaleY, double shear)
    {
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        void Include(double x, double y)
        {
            var u = x * scaleX + y * scaleY * shear;
            min = Math.Min(min, u);
            max = Math.Max(max, u);
        }
        foreach (var path in paths ?? [])
        {
            if (path == null) continue;
            foreach (var segment in path)
            {
                if (segment is ShxGeoLine line)
                {
                    Include(line.P1.X, line.P1.Y);
                    Include(line.P2.X, line.P2.Y);
                }
                else if (segment is ShxGeoArc arc)
                {
                    void At(double angle) => Include(arc.Center.X + arc.Radius * Math.Cos(angle), arc.Center.Y + arc.Radius * Math.Sin(angle));
                    // Arcs whose radius is 1e-9 or less are skipped entirely, endpoints included.
                    if (arc.Radius <= 1e-9) continue;
                    At(arc.StartAngle);
                    At(arc.EndAngle);
                    // On an arc, u varies as r*(scaleX*cos a + scaleY*shear*sin a), which is
                    // stationary where a = phase + kπ. The loop visits every such angle in [low,
                    // high). For example, with scaleX 1 and shear 0 the phase is 0, so an arc from
                    // 0.5 to 4 rad adds only a = π, its leftmost point.
                    var phase = Math.Atan2(scaleY * shear, scaleX);
                    var lowAngle = Math.Min(arc.StartAngle, arc.EndAngle);
                    var highAngle = Math.Max(arc.StartAngle, arc.EndAngle);
                    var firstMultiple =
                        phase + Math.Ceiling((lowAngle - phase) / Math.PI) * Math.PI;
                    for (var angle = firstMultiple; angle < highAngle; angle += Math.PI) At(angle);
                }
            }
        }
        // A glyph with no points at all measures as ink from 0 to advance, so it still takes up
        // its advance width.
        return !double.IsFinite(min) ? new GlyphHorizontalExtent(0, advance, advance) : new GlyphHorizontalExtent(min, max, advance);
    }
    /// <summary>
    /// Turns the justification into a starting offset and an extra gap between glyphs. For
    /// Distribute, the leftover width is shared across the gaps: a layout width of 50, a run width
    /// of 40 and 3 glyphs give +5 per gap. That share is negative when the run is too wide.
    /// Distribute with one glyph, a layout width of zero or less, or any other justification gives
    /// (0, 0).
    /// </summary>
    private (double Origin, double SpacingDelta) AlignGlyphRun(GlyphSpacingRun run)
    {
        var width = run.Width;
        return _Justification switch
        {
            TextJustification.Center => ((_LayoutWidth - width) * 0.5, 0),
            TextJustification.Right => (_LayoutWidth - width, 0),
            TextJustification.Distribute when _LayoutWidth > 0 && run.Glyphs.Length > 1 => (0, (_LayoutWidth - width) / (run.Glyphs.Length - 1)),
            _ => (0, 0)
        };
    }
    /// <summary>
    /// Characters whose glyph cannot be built are left out, so the measured run can hold fewer
    /// entries than the line has characters.
    /// </summary>
    private GlyphSpacingRun MeasureTtfGlyphRun(string line, nint face, double unitScale, double widthScale, double shear, double gap)
    {
        var result = new List<GlyphHorizontalExtent>();
        foreach (var ch in line)
        {
            var glyph = GetOrBuildGlyphPolylines(_FontPath, face, ch);
            if (glyph != null) result.Add(MeasureOutlineExtent(glyph.RawOutline, unitScale, widthScale, shear));
        }
        return new(result, SpacingMode, gap);
    }
    private static GlyphHorizontalExtent MeasureOutlineExtent(FreeTypeNative.OutlineData outline, double unitScale, double widthScale, double shear)
    {
        // AdvanceX is in 26.6 fixed point, so dividing by 64 gives font units. For example, 640
        // becomes 10, which is then scaled by unitScale and widthScale. A null outline gives an
        // advance of 0.
        var advance = outline?.AdvanceX / 64.0 * unitScale * widthScale ?? 0;
        // An outline with no points or no contours measures as ink from 0 to its advance.
        if (outline?.Points == null || outline.Contours == null || outline.Points.Length == 0)
            return new(0, advance, advance);
        var minimum = double.PositiveInfinity; var maximum = double.NegativeInfinity;
        void Include(double x) { minimum = Math.Min(minimum, x); maximum = Math.Max(maximum, x); }
        // The derivative of a quadratic Bézier curve is zero at t = (p0-p1)/(p0-2p1+p2), so that
        // interior extreme is added. For example, 0, 2, 0 gives t = 0.5 and a value of 1. The
        // start point is left out because the caller has already added it as the current point.
        void Conic(double p0, double p1, double p2)
        {
            Include(p2);
            var denominator = p0 - 2 * p1 + p2;
            if (Math.Abs(denominator) < 1e-12) return;
            var t = (p0 - p1) / denominator;
            if (t <= 0 || t >= 1) return;
            var u = 1 - t;
            Include(u * u * p0 + 2 * u * t * p1 + t * t * p2);
        }
        // The cubic's derivative divided by 3 is a*t² + b*t + c. Its real roots inside (0, 1) are
        // evaluated, and when a is near zero the quadratic falls back to a linear equation.
        void Cubic(double p0, double p1, double p2, double p3)
        {
            Include(p3);
            void At(double t)
            {
                if (t <= 0 || t >= 1) return;
                var u = 1 - t;
                Include(u * u * u * p0 + 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t * p3);
            }
            var a = -p0 + 3 * p1 - 3 * p2 + p3;
            var b = 2 * (p0 - 2 * p1 + p2);
            var c = p1 - p0;
            if (Math.Abs(a) < 1e-12)
            {
                if (Math.Abs(b) > 1e-12) At(-c / b);
                return;
            }
            var radical = b * b - 4 * a * c;
            if (radical < 0) return;
            radical = Math.Sqrt(radical);
            At((-b + radical) / (2 * a));
            At((-b - radical) / (2 * a));
        }
        // Each Contours entry is the inclusive index of a contour's last point, so start moves to
        // end+1 after each contour. Contours with fewer than two points are skipped.
        var start = 0;
        foreach (var end in outline.Contours)
        {
            var count = end - start + 1;
            if (count < 2) { start = end + 1; continue; }
            // Indices wrap modulo count, so the walk can close back onto the contour's first
            // point.
            double Point(int i)
            {
                var p = outline.Points[start + i % count];
                return p.x * widthScale * unitScale + p.y * unitScale * shear;
            }
            // Only the low two tag bits matter here: on-curve, conic control or cubic control.
            int Tag(int i) => outline.Tags[start + i % count] & 3;
            double first; int index;
            // The walk starts from an on-curve point: point 0 if it is on the curve, otherwise the
            // last point. If neither is, it starts at the midpoint between the two, which TrueType
            // implies between consecutive conic controls.
            if (Tag(0) == FT_CURVE_TAG_ON) { first = Point(0); index = 1; }
            else if (Tag(count - 1) == FT_CURVE_TAG_ON) { first = Point(count - 1); index = 0; }
            else { first = (Point(0) + Point(count - 1)) * 0.5; index = 0; }
            Include(first);
            double current = first;
            // Walking count steps from index closes the contour. When starting at point 0, the
            // final Point(count) wraps back to point 0.
            for (var last = count + index; index < last; index++)
            {
                var next = Point(index);
                if (Tag(index) == FT_CURVE_TAG_ON) { Include(next); current = next; continue; }
                if (Tag(index) == FT_CURVE_TAG_CONIC)
                {
                    var conic = Tag(index + 1) == FT_CURVE_TAG_ON;
                    // When two conic controls are in a row, the on-curve end is their midpoint and
                    // the next control is kept for the following segment. A conic followed by an
                    // on point consumes both points.
                    var onCurve = conic ? Point(index + 1) : (next + Point(index + 1)) * 0.5;
                    Conic(current, next, onCurve);
                    current = onCurve;
                    if (conic) index++;
                }
                else if (Tag(index) == FT_CURVE_TAG_CUBIC && Tag(index + 1) == FT_CURVE_TAG_CUBIC && Tag(index + 2) == FT_CURVE_TAG_ON)
                {
                    var after = Point(index + 2);
                    Cubic(current, next, Point(index + 1), after);
                    current = after;
                    index += 2;
                }
                else throw new InvalidOperationException("A font glyph contains an invalid outline.");
            }
            start = end + 1;
        }
        return !double.IsFinite(minimum) ? new(0, advance, advance) : new(minimum, maximum, advance);
    }
    /// <summary>
    /// Drops CR and LF, so all the text forms one run along the curve, and leaves out characters
    /// for which no glyph is built.
    /// </summary>
    private CachedGlyphPolylines[] SpacedTtfGlyphs(string text, nint face) =>
        [.. text.Where(ch => ch is not ('\r' or '\n'))
            .Select(ch => GetOrBuildGlyphPolylines(_FontPath, face, ch))
            .Where(g => g != null)];
    /// <summary>
    /// Uses _CharSpacing as the gap between glyphs.
    /// </summary>
    private GlyphSpacingRun MeasureTtfGlyphs(CachedGlyphPolylines[] glyphs, double scale, double width, double shear) => new(
        glyphs.Select(g => MeasureOutlineExtent(g.RawOutline, scale, width, shear)), SpacingMode, _CharSpacing);
    private OCCT.TopoDS_Shape BuildSpacedNativeTtfCurve(string text, nint face, double unitScale, double width, OCCT.Adaptor3d_Curve curve)
    {
        // The italic angle becomes a horizontal shear per unit of height; for example, 15° gives
        // about 0.268.
        var shear = Math.Tan(_ItalicAngle * Math.PI / 180.0);
        var glyphs = SpacedTtfGlyphs(text, face);
        var run = MeasureTtfGlyphs(glyphs, unitScale, width, shear);
        var metric = CreateCurveMetric(curve);
        _TryGetSegmentLengths(curve, metric, out var startLengths, out var endLengths);
        var fit = new GlyphCurveRun(this, run, metric.TotalLength,
            occupied => CalculateStartPathLength(metric, occupied), startLengths, endLengths);
        var builder = new OCCT.BRep_Builder();
        var compound = new OCCT.TopoDS_Compound();
        builder.MakeCompound(compound);

        for (var i = 0; i < glyphs.Length; i++)
        {
            // Place runs before the outline check, so glyphs without an outline, such as spaces,
            // still get a placement along the curve.
            var (origin, localOrigin, fittedWidth) = fit.Place(i);
            if (!glyphs[i].HasOutline) continue;
            var wires = GenerateCharWires(glyphs[i].RawOutline, localOrigin, 0, unitScale * fit.Scale, width);
            var fontShape = new OCCT.TopoDS_Compound();
            builder.MakeCompound(fontShape);
            foreach (var wire in wires) builder.Add(fontShape, wire);
            OCCT.TopoDS_Shape positionedShape = fontShape;
            // Mirroring is applied to the glyph on its own, before it is mapped onto the curve, so
            // each character flips around its own center.
            if (IsMirrored || IsFlippedY) positionedShape = MirrorShapeAroundCenter(fontShape, IsMirrored, IsFlippedY);
            // Half the fitted width is passed so that the glyph is positioned on the curve by its
            // middle rather than its left edge.
            var charShape = TransformToCurve(positionedShape, curve, origin, fittedWidth * 0.5, GetDistanceFromPath(), metric);
            if (charShape != null) builder.Add(compound, charShape);
        }

        return compound;
    }
    /// <summary>
    /// Does the same layout as the native builder but returns polylines. The hollowed outline of
    /// each glyph object is cached, so a repeated character is hollowed only once. Output goes
    /// through AppendWithVertexBudget with a shared running vertex count.
    /// </summary>
    private IReadOnlyList<Pnt2d[]> BuildSpacedTtfCurve(string text, nint face, double unitScale, double width, double shear, OCCT.Adaptor3d_Curve curve)
    {
        var glyphs = SpacedTtfGlyphs(text, face);
        var run = MeasureTtfGlyphs(glyphs, unitScale, width, shear);
        var metric = CreateCurveMetric(curve);
        _TryGetSegmentLengths(curve, metric, out var startLengths, out var endLengths);
        var fit = new GlyphCurveRun(this, run, metric.TotalLength,
            occupied => CalculateStartPathLength(metric, occupied), startLengths, endLengths);
        var scale = unitScale * fit.Scale;
        var tolerance = HollowGlyphTolerance(scale, width, shear, double.NaN);
        // The flip is only looked up for closed or periodic curves, and open curves never flip.
        var flip = curve.IsClosed() || curve.IsPeriodic() ? GetFlipForClosedCurve(curve) : false;
        var output = new List<Pnt2d[]>();
        var count = 0L;
        var cache = new Dictionary<CachedGlyphPolylines, List<Pnt2d[]>>();

        for (var i = 0; i < glyphs.Length; i++)
        {
            var (origin, localOrigin, fittedWidth) = fit.Place(i);
            // A glyph whose hollowed outline is null or empty is cached as it is and then skipped,
            // but its placement has already been taken.
            if (!cache.TryGetValue(glyphs[i], out var hollow)) cache[glyphs[i]] = hollow = HollowGlyph(glyphs[i], tolerance);
            if (hollow == null || hollow.Count == 0) continue;
            var placed = PlaceGlyphPolylines(hollow, localOrigin, 0, scale, width, shear);
            var mapped = MapCharPolylinesToCurve(placed, curve, metric,
                origin, fittedWidth * 0.5, GetDistanceFromPath(), flip);
            if (mapped == null) continue;
            foreach (var polyline in mapped) AppendWithVertexBudget(output, polyline, ref count, true);
        }
        return FinishHollowText(output);
    }
    /// <summary>
    /// A variant for a managed polyline path. The start of the layout depends on the kind of
    /// curveText: PathText and ArcText compute their own starts, and any other text centers the run
    /// with -occupied/2.
    /// </summary>
    private IReadOnlyList<Pnt2d[]> BuildSpacedManagedTtfCurve(string text, nint face, double unitScale, double width, double shear,
        ManagedPolylineMetric metric, bool closed, Text curveText, double rawTolerance)
    {
        var glyphs = SpacedTtfGlyphs(text, face);
        var run = MeasureTtfGlyphs(glyphs, unitScale, width, shear);
        var fit = new GlyphCurveRun(curveText, run, metric.TotalLength,
            occupied => curveText is PathText path ? path.CalculateLayoutStart(metric.TotalLength, occupied, closed) :
                curveText is ArcText arc ? arc.CalculateLayoutStart(metric.TotalLength, occupied) : -occupied * 0.5,
            curveText is ArcText ? null : metric.SegmentStarts, curveText is ArcText ? null : metric.SegmentEnds);
        var scale = unitScale * fit.Scale;
        var tolerance = HollowGlyphTolerance(scale, width, shear, rawTolerance);
        var output = new List<Pnt2d[]>();
        var count = 0L;
        var cache = new Dictionary<CachedGlyphPolylines, List<Pnt2d[]>>();
        for (var i = 0; i < glyphs.Length; i++)
        {
            var (origin, localOrigin, fittedWidth) = fit.Place(i);
            if (!cache.TryGetValue(glyphs[i], out var hollow)) cache[glyphs[i]] = hollow = HollowGlyph(glyphs[i], tolerance);
            if (hollow == null || hollow.Count == 0) continue;
            var placed = PlaceGlyphPolylines(hollow, localOrigin, 0, scale, width, shear);
            var mapped = MapCharPolylinesToManagedPathCore(placed, metric,
                origin + fittedWidth * 0.5, GetDistanceFromPath(), curveText, fittedWidth * 0.5);
            if (mapped == null) continue;
            foreach (var polyline in mapped) AppendWithVertexBudget(output, polyline, ref count, true);
        }
        return FinishHollowText(output);
    }

    /// <summary>
    /// Lays out dot-matrix text as a compound of dots and returns false if there is no path length
    /// or a glyph cannot be transformed onto the path. Otherwise it turns on point-cloud mode and
    /// calls the base build.
    /// </summary>
    private bool MakeSpacedDotMatrix(Shape.MakeFlags flags, Auxiliary.JczDmfFont font, string text, double pitch, double pitchX, double halfArm)
    {
        text = text.Replace("\r\n", "\n").Replace("\r", "\n");
        // Text marked for reverse order is reversed character by character after line endings are
        // made uniform, so the last character is placed first.
        var reverseLabel = this is PathText { ReverseOrder: true } || this is ArcText { ReverseOrder: true } || (_ArcEnabled && _ArcReverse);
        if (reverseLabel) text = new string(text.Reverse().ToArray());
        var shear = Math.Tan(_ItalicAngle * Math.PI / 180.0);
        // A cell defaults to 5 dots wide when the font gives no positive width, and the advance
        // adds one dot pitch of gap. For example, a width of 5 at pitchX 0.2 gives a cell of 1.0
        // and an advance of 1.2.
        var cellWidth = (font.CellWidth > 0 ? font.CellWidth : 5f) * pitchX;
        var advance = cellWidth + pitchX;
        var cache = new Dictionary<char, (OCCT.Pnt2d[] Points, GlyphHorizontalExtent Extent)>();
        (OCCT.Pnt2d[] Points, GlyphHorizontalExtent Extent) Entry(char ch) => cache.TryGetValue(ch, out var old) ? old
            : cache[ch] = ((font.TryGetDots(ch, out var dots) ? dots.Select(d => new OCCT.Pnt2d((d.X + 0.5) * pitchX, (d.Y + 0.5) * pitch)).ToArray() : null) ?? [], new GlyphHorizontalExtent(0, cellWidth, advance));
        var builder = new OCCT.BRep_Builder(); var shape = new OCCT.TopoDS_Compound(); builder.MakeCompound(shape);
        var arc = GetPathAdaptor();
        if (arc != null)
        {
            var glyphs = text.Where(ch => ch != '\n').ToArray();
            var run = new GlyphSpacingRun(glyphs.Select(ch => Entry(ch).Extent), SpacingMode, _CharSpacing);
            var metric = CreateCurveMetric(arc);
            if (metric.TotalLength <= 1e-9) return false;
            var rawWidth = run.Width;
            var fitWidth = AdjustCurveRunWidth(ref rawWidth, glyphs.Length, metric.TotalLength);
            var scale = GetCurveTextFitScale(rawWidth, metric.TotalLength);
            var stationOffset = CalculateStartPathLength(metric, rawWidth * scale);
            var segmentMapCorrection = 0.0;
            _TryGetSegmentLengths(arc, metric, out var startLengths, out var endLengths);
            for (var i = 0; i < glyphs.Length; i++)
            {
                var entry = Entry(glyphs[i]);
                var extent = run.Glyphs[i];
                // The station adds the glyph's run origin, its ink minimum and any per-glyph width
                // adjustment, all scaled to fit. It also carries forward earlier shifts from
                // segment fitting.
                var logicalStation = stationOffset + (run.Origins[i] + extent.Minimum + i * fitWidth) * scale + segmentMapCorrection;
                var arcStation = _AdjustArcLenForSegmentFit(logicalStation, extent.Width * scale, startLengths, endLengths);
                // Collecting each shift makes later glyphs move with an earlier one that was
                // pushed past a segment join, which keeps the gaps between them.
                segmentMapCorrection += arcStation - logicalStation;
                if (entry.Points.Length > 0)
                {
                    var char2d = new OCCT.TopoDS_Compound(); builder.MakeCompound(char2d);
                    foreach (var p in entry.Points)
                    {
                        // Dots are offset by extent.Minimum, so the glyph's left ink edge sits at
                        // local x = 0 before it is mapped to the path.
                        DotAt(char2d, new OCCT.Pnt((p.X - extent.Minimum) * scale, p.Y * scale, 0), new OCCT.Vec(1, 0, 0), new OCCT.Vec(0, 1, 0), halfArm * scale);
                    }
                    OCCT.TopoDS_Shape positionedShape = char2d;
                    if (IsMirrored || IsFlippedY) positionedShape = MirrorShapeAroundCenter(char2d, IsMirrored, IsFlippedY);
                    var charShape = TransformToCurve(positionedShape, arc, arcStation,
                        extent.Width * scale * 0.5, GetDistanceFromPath(), metric);
                    if (charShape == null || charShape.IsNull()) return false;
                    builder.Add(shape, charShape);
                }
            }
        }
        else
        {
            var y = 0.0;
            foreach (var raw in text.Split('\n'))
            {
                var run = new GlyphSpacingRun(raw.Select(ch => Entry(ch).Extent), SpacingMode, _CharSpacing);
                var (originX, spacingStep) = AlignGlyphRun(run);
                _CurArcCursorScale = _ArcEnabled ? _ArcCursorScale(run.Width) : 1;
                for (var i = 0; i < raw.Length; i++)
                {
                    // Each glyph starts at the alignment offset plus its run origin, plus one
                    // distribute step for each glyph before it.
                    var originCursor = originX + run.Origins[i] + i * spacingStep;
                    foreach (var p in Entry(raw[i]).Points)
                    {
                        var cursor = originCursor + p.X;
                        var ty = y + p.Y;
                        if (_ArcEnabled)
                        {
                            var loc = _ArcTransform(cursor, ty);
                            // The angle decreases as the cursor grows, so the text runs clockwise.
                            // A diameter near zero falls back to a radius of 1 to avoid dividing
                            // by zero.
                            var radius = _ArcDiameter * 0.5; if (radius < 1e-6) radius = 1;
                            var angle = _ArcBaseAngle * Math.PI / 180.0 - cursor * _CurArcCursorScale / radius;
                            var vx = -Math.Sin(angle); var vy = Math.Cos(angle);
                            // The dot's up vector is the outward radial direction (cos, sin). Text
                            // inside the arc points it inward, and upside-down text flips both it
                            // and the tangent.
                            var normX = vy; var normY = -vx;
                            if (_ArcTextInside) { normX = -normX; normY = -normY; }
                            if (_ArcTextUpsideDown) { vx = -vx; vy = -vy; normX = -normX; normY = -normY; }
                            DotAt(shape, loc, new OCCT.Vec(vx, vy, 0), new OCCT.Vec(normX, normY, 0), halfArm);
                        }
                        else DotAt(shape, new OCCT.Pnt(cursor, ty, 0), new OCCT.Vec(1, 0, 0), new OCCT.Vec(0, 1, 0), halfArm);
                    }
                }
                // Lines move downward. If _SingleHeight is not positive, 5 is used to work out the
                // line advance.
                y -= GetLineAdvanceMm(_SingleHeight > 0 ? _SingleHeight : 5d, _LineSpacing);
            }
        }
        // The arc cursor scale is reset to 1 so that it does not carry into later layouts, and
        // point-cloud mode is set before the base build.
        BRep = shape; IsPointCloudMode = true; IsWireCloudMode = false; _CurArcCursorScale = 1;
        return base.MakeInternal(flags);
    }
}
