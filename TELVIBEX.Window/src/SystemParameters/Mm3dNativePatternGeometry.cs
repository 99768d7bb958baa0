/*
 * Turns MM3D calibration wizard state and measurement rows into an ordered list of trial points,
 * each carrying X/Y, a focus tag taken from the caller's focus function, the row Id, a
 * stroke-start flag and the row's TargetZ. Applies decides whether this geometry serves a stage.
 * Build then picks a pattern by stage and method, and hands directional plane focus to
 * DirectionalFocus, which is also callable directly for marker squares. Straight strokes are split
 * into power-of-two steps of at most 0.1, circles are sampled so that no chord strays more than
 * 0.01 from the arc, and each list stops at 2,000,000 points. Invalid input throws
 * InvalidDataException.
 */
using System.Globalization;
using System.IO;

namespace TELVIBEX.Window.SystemParameters;

internal static class Mm3dNativePatternGeometry
{
    /// <summary>
    /// The &amp;&amp; terms bind before ||, so directional plane focus applies on its own, and the
    /// other cases also need NativeFactoryGeometry. Those cases are the two lowest stage values
    /// (the unsigned cast keeps the test to 0 and 1), a non-sparse XY fit with the proportional
    /// method or one of the four grid patterns, and a non-sparse plane fit without a local probe.
    /// </summary>
    internal static bool Applies(Mm3dWizardStage stage, Mm3dCalibrationWizardState state) =>
        stage == Mm3dWizardStage.PlaneFocus && state.PlaneFocusMethod == Mm3dPlaneFocusMethod.Directional
        || state.NativeFactoryGeometry
           && ((uint)stage <= 1
               || stage == Mm3dWizardStage.Xy && !state.SparseXyFit && (state.Method == Mm3dWizardMethod.Proportional || state.Trial.Pattern is Mm3dWizardPattern.Line or Mm3dWizardPattern.Cross or Mm3dWizardPattern.Point or Mm3dWizardPattern.ZSteps)
               || stage == Mm3dWizardStage.PlaneFocus && !state.SparsePlaneFit && !state.Trial.PlaneLocalProbe);

    /// <summary>
    /// Builds the points for one stage. Every shape goes through the local Emit, so one focus tag
    /// per row, the finiteness checks and the point budget hold for all branches.
    /// </summary>
    internal static IReadOnlyList<Mm3dWizardTrialPoint> Build(Mm3dWizardStage stage, Mm3dCalibrationWizardState state,
        IReadOnlyList<Mm3dWizardMeasurementRow> all, IReadOnlyList<Mm3dWizardMeasurementRow> selected, Func<Mm3dWizardMeasurementRow, double> focus)
    {
        // Directional plane focus uses its own field geometry and never draws the marker-only
        // variant from here.
        if (stage == Mm3dWizardStage.PlaneFocus && state.PlaneFocusMethod == Mm3dPlaneFocusMethod.Directional)
            return DirectionalFocus(state, all, focus, false);
        var points = new List<Mm3dWizardTrialPoint>();
        // Emits the first vertex as a stroke start, then every subdivision end of each segment.
        // For example, a segment of length 1 is split into 16 steps of 0.0625 and adds 16 points.
        void Path(Mm3dWizardMeasurementRow row, (double X, double Y)[] vertices)
        {
            Emit(row, vertices[0], true);
            for (var i = 1; i < vertices.Length; i++)
            {
                var (x1, y1) = vertices[i - 1];
                var (x2, y2) = vertices[i];
                var n = LinearSubdivisionCount((x1, y1), (x2, y2));
                for (var j = 1; j <= n; j++) Emit(row, (x1 + (x2 - x1) * j / n, y1 + (y2 - y1) * j / n), false);
            }
        }
        // Emits the given vertices unchanged, for outlines that are already finely sampled.
        void Polyline(Mm3dWizardMeasurementRow row, (double X, double Y)[] vertices)
        {
            for (var i = 0; i < vertices.Length; i++) Emit(row, vertices[i], i == 0);
        }
        // Compact form of Path. Of each segment's subdivisions it keeps only the end sample and
        // the samples on either side of an X or Y zero crossing. For example, X from -5 to 5 with
        // n = 128 emits samples 63, 64 and 128. Sorting the five indices and skipping values not
        // above the previous one drops the -1 "no crossing" entries, sample 0 and duplicates.
        void Square(Mm3dWizardMeasurementRow row, (double X, double Y)[] vertices)
        {
            Emit(row, vertices[0], true);
            var transitions = new int[5];
            for (var i = 1; i < vertices.Length; i++)
            {
                var (x1, y1) = vertices[i - 1];
                var (x2, y2) = vertices[i];
                var n = LinearSubdivisionCount((x1, y1), (x2, y2));
                var signX = SignTransitionSamples(x1, x2, n);
                var signY = SignTransitionSamples(y1, y2, n);
                transitions[0] = n;
                transitions[1] = signX.Low;
                transitions[2] = signX.High;
                transitions[3] = signY.Low;
                transitions[4] = signY.High;
                Array.Sort(transitions);
                var previous = 0;
                foreach (var sample in transitions)
                {
                    if (sample <= previous) continue;
                    Emit(row, (x1 + (x2 - x1) * sample / n, y1 + (y2 - y1) * sample / n), false);
                    previous = sample;
                }
            }
        }
        // Starts at one step and doubles until each step is at most 0.1, so a zero-length span
        // gives 1 and a span of 1 gives 16. The cap keeps a huge span from looping or overflowing.
        static int LinearSubdivisionCount((double X, double Y) p1, (double X, double Y) p2)
        {
            var distance = Math.Sqrt(Math.Pow(p2.X - p1.X, 2) + Math.Pow(p2.Y - p1.Y, 2));
            if (!double.IsFinite(distance)) throw new InvalidDataException("Invalid trial span.");
            var count = 1;
            while (distance / count > .1)
            {
                count *= 2;
                if (count > 2000000) throw new InvalidDataException("The native trial exceeds the shared CC3D point budget.");
            }
            return count;
        }
        // Returns the two adjacent sample indices between which the coordinate changes sign, or
        // (-1, -1) when both ends share a sign. Zero counts as positive. The binary search keeps
        // low on the starting sign and high on the other.
        static (int Low, int High) SignTransitionSamples(double first, double second, int count)
        {
            double Sample(int index) => first + (second - first) * index / count;
            var firstPositive = first >= 0;
            if ((Sample(count) >= 0) == firstPositive) return (-1, -1);
            var low = 0;
            var high = count;
            while (high - low > 1)
            {
                var mid = low + (high - low) / 2;
                if ((Sample(mid) >= 0) == firstPositive) low = mid; else high = mid;
            }
            return (low, high);
        }
        // The two lowest stages draw a premark frame of side CenterLineCommandMm centred on the
        // origin. Every stroke is tagged with the first selected row.
        if ((uint)stage <= 1)
        {
            if (state.Trial.SelectedOnly || !double.IsFinite(state.CenterLineCommandMm) || state.CenterLineCommandMm <= 0)
                throw new InvalidDataException("MM3D premarking requires the complete frame and a positive length.");
            var half = state.CenterLineCommandMm / 2;
            var row = selected[0];
            // Grid method draws the square outline in one circuit, then the centre cross. The
            // other methods draw the three horizontals top to bottom, the right edge, the centre
            // vertical and the left edge.
            if (state.Method == Mm3dWizardMethod.Grid)
            {
                Path(row, [(-half, half), (half, half)]);
                Path(row, [(half, half), (half, -half)]);
                Path(row, [(half, -half), (-half, -half)]);
                Path(row, [(-half, -half), (-half, half)]);
                Path(row, [(-half, 0), (half, 0)]);
                Path(row, [(0, -half), (0, half)]);
            }
            else
            {
                Path(row, [(-half, half), (half, half)]);
                Path(row, [(-half, 0), (half, 0)]);
                Path(row, [(-half, -half), (half, -half)]);
                Path(row, [(half, -half), (half, half)]);
                Path(row, [(0, -half), (0, half)]);
                Path(row, [(-half, -half), (-half, half)]);
            }
        }
        else if (stage == Mm3dWizardStage.Xy && state.Method == Mm3dWizardMethod.Grid)
        {
            // In Normal speed mode a first, discarding pass through Grid counts how many points
            // Path would emit. Each path counts its start plus its subdivisions, and each sampled
            // path counts its vertices. The third callback lets the Line pattern stop counting
            // once the threshold is passed.
            long nativeSampleCount = 0;
            const long compactThreshold = 200_000;
            if (state.Trial.SpeedMode == Mm3dWizardSpeedMode.Normal)
                Grid(
                    state, all, selected,
                    (_, vertices) =>
                    {
                        nativeSampleCount++;
                        for (var i = 1; i < vertices.Length; i++) nativeSampleCount += LinearSubdivisionCount(vertices[i - 1], vertices[i]);
                    },
                    (_, vertices) => nativeSampleCount += vertices.Length,
                    () => nativeSampleCount > compactThreshold);
            // Above 200,000 counted samples the real pass swaps Path for Square. Sampled outlines
            // always stay as polylines.
            var compact = state.Trial.SpeedMode == Mm3dWizardSpeedMode.Normal && nativeSampleCount > compactThreshold;
            Grid(state, all, selected, (row, vertices) => { if (compact) Square(row, vertices); else Path(row, vertices); }, (row, vertices) => Polyline(row, vertices));
        }
        else if (stage == Mm3dWizardStage.Xy)
        {
            // Every selected row draws a frame at its absolute X/Y target; a zero Y uses the X span.
            foreach (var row in selected)
            {
                var absoluteX = Math.Abs(row.TargetX);
                var absoluteY = row.TargetY == 0 ? absoluteX : Math.Abs(row.TargetY);
                Arrow(row, absoluteX, absoluteY);
            }
            // The row with the largest absolute X anchors the axis cross and the small stroke
            // marks. All selected rows must share its focus value because those marks carry only
            // its tag.
            var outer = selected.MaxBy(r => Math.Abs(r.TargetX))!;
            var outerX = Math.Abs(outer.TargetX);
            var outerY = outer.TargetY == 0 ? outerX : Math.Abs(outer.TargetY);
            if (selected.Any(r => focus(r) != focus(outer)))
                throw new InvalidDataException("XY proportional frames require one reference focus signal.");
            Path(outer, [(-outerX, 0), (outerX, 0)]);
            Path(outer, [(0, outerY), (0, -outerY)]);
            // u is 1/200 of the smaller half-extent of the outer frame. Each Spot stroke is a
            // small vertex list scaled by u and placed near one end of the axis cross, inside the
            // frame.
            var u = Math.Min(outerX, outerY) / 200;
            void Spot(double x, double y, (double X, double Y)[] v) =>
                Path(outer, v.Select(p => (x + u * p.X, y + u * p.Y)).ToArray());
            Spot(outerX - 11 * u, 5 * u, [(0, 0), (0, 2), (2, 6), (4, 2), (4, 0)]);
            Spot(outerX - 11 * u, 5 * u, [(0, 2), (4, 2)]);
            Spot(5 * u, outerY - 11 * u, [(0, 0), (3, 0), (4, 1), (4, 2), (3, 3), (1, 3)]);
            Spot(5 * u, outerY - 11 * u, [(3, 3), (4, 4), (4, 5), (3, 6), (0, 6)]);
            Spot(5 * u, outerY - 11 * u, [(1, 6), (1, 0)]);
            Spot(-outerX + 5 * u, 5 * u, [(4, 1), (3, 0), (1, 0), (0, 1), (0, 5), (1, 6), (3, 6), (4, 5)]);
            Spot(5 * u, -outerY + 5 * u, [(0, 0), (3, 0), (4, 1), (4, 5), (3, 6), (0, 6)]);
            Spot(5 * u, -outerY + 5 * u, [(1, 6), (1, 0)]);
        }
        else
        {
            // u0, the smallest positive TargetX in the whole table, sets the size of the first
            // row's centre cross (u0 long in each axis).
            var u0 = all.Where(r => r.TargetX > 0).Min(r => r.TargetX);
            // The first row draws a centre cross, the last a square frame, and every other row a closed ring.
            foreach (var row in selected)
            {
                // The shape is chosen by position in the full table, not in the selection.
                var index = all.ToList().IndexOf(row);
                if (index == 0) { Path(row, [(-u0 / 2, 0), (u0 / 2, 0)]); Path(row, [(0, -u0 / 2), (0, u0 / 2)]); }
                else if (index == all.Count - 1) Arrow(row, Math.Abs(row.TargetX) / Math.Sqrt(2), Math.Abs(row.TargetX) / Math.Sqrt(2));
                else
                {
                    var radius = Math.Abs(row.TargetX);
                    if (radius <= 0) throw new InvalidDataException("A positive focus ring radius is required.");
                    // acos(1 - 0.01/r) is the half-angle whose chord lies 0.01 inside the arc, so
                    // this many samples keeps the ring within 0.01. For example, r = 1 gives
                    // ceil(pi / 0.1415) = 23. The Min keeps acos defined for radii below 0.01, and
                    // the floor of 4 keeps tiny rings closed polygons.
                    var samples = checked((int)Math.Ceiling(Math.PI / Math.Acos(1 - Math.Min(.01 / radius, 1))));
                    samples = Math.Max(4, samples);
                    for (var sample = 0; sample <= samples; sample++)
                    {
                        // The last sample reuses angle 0 so the ring closes exactly on its first
                        // point.
                        var angle = sample == samples ? 0 : 2 * Math.PI * sample / samples;
                        Emit(row, (radius * Math.Cos(angle), radius * Math.Sin(angle)), sample == 0);
                    }
                }
            }
        }
        return points.AsReadOnly();

        // Draws an axis-aligned rectangle of half-size x by y as four separate strokes: top,
        // bottom, left, right.
        void Arrow(Mm3dWizardMeasurementRow row, double x, double y)
        {
            Path(row, [(-x, y), (x, y)]);
            Path(row, [(-x, -y), (x, -y)]);
            Path(row, [(-x, y), (-x, -y)]);
            Path(row, [(x, y), (x, -y)]);
        }

        // The focus tag is clamped to the short range before it is stored. TargetZ comes from the
        // row passed in, which is how ZSteps offset rows shift the height.
        void Emit(Mm3dWizardMeasurementRow row, (double X, double Y) p, bool start)
        {
            var tag = focus(row);
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(tag))
                throw new InvalidDataException("Native trial coordinates and focus must be finite.");
            if (points.Count >= 2_000_000) throw new InvalidDataException("The native trial exceeds the shared CC3D point budget.");
            points.Add(new(p.X, p.Y, Math.Clamp(tag, short.MinValue, short.MaxValue), row.Id, start, row.TargetZ));
        }
    }

    /// <summary>
    /// Draws either the directional focus field (cross, concentric rings clipped to the square, and
    /// the square outline) or filled marker squares. The field is a square of half-size
    /// CalibrationSpanMm times K over 2. Unlike Build, the focus tag is stored unclamped.
    /// </summary>
    internal static IReadOnlyList<Mm3dWizardTrialPoint> DirectionalFocus(
        Mm3dCalibrationWizardState state,
        IReadOnlyList<Mm3dWizardMeasurementRow> rows,
        Func<Mm3dWizardMeasurementRow, double> focus,
        bool allMarkers = false)
    {
        // Missing settings fall back to a default-constructed settings object.
        var s = state.DirectionalFocus ?? new Mm3dDirectionalFocusSettings();
        var half = state.CalibrationSpanMm * state.K / 2;
        if (!double.IsFinite(half) || half <= 0 || s.RingCount < 1)
            throw new InvalidDataException("Invalid directional focus field.");
        var points = new List<Mm3dWizardTrialPoint>();
        void Emit(Mm3dWizardMeasurementRow row, double x, double y, bool start)
        {
            var tag = focus(row);
            if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(tag))
                throw new InvalidDataException("Focus pattern coordinates must be finite.");
            if (points.Count >= 2_000_000) throw new InvalidDataException("Focus pattern exceeds the controller point budget.");
            points.Add(new(x, y, tag, row.Id, start, row.TargetZ));
        }
        // Each line is a stroke of its own and emits its start point too, so it adds steps + 1
        // points. Steps double until each is at most 0.1. The check runs before doubling, so the
        // count tops out at 1,048,576.
        void DrawLine(Mm3dWizardMeasurementRow row, double x1, double y1, double x2, double y2)
        {
            var distance = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            var wholeMicrons = 1;
            while (distance / wholeMicrons > .1)
            {
                if (wholeMicrons > 1_000_000) throw new InvalidDataException("Focus pattern exceeds the controller point budget.");
                wholeMicrons *= 2;
            }
            for (var sample = 0; sample <= wholeMicrons; sample++)
                Emit(row, x1 + (x2 - x1) * sample / wholeMicrons, y1 + (y2 - y1) * sample / wholeMicrons, sample == 0);
        }
        // Uses the same 0.01 chord tolerance as Build's rings, but over any angle range from begin
        // to end. At least one subdivision is kept, so even a tiny arc emits both ends.
        void DrawArc(Mm3dWizardMeasurementRow row, double radius, double begin, double end)
        {
            var chordStep = 2 * Math.Acos(1 - Math.Min(.01 / radius, 1));
            var samples = Math.Ceiling((end - begin) / chordStep);
            if (!double.IsFinite(samples) || samples > 2_000_000)
                throw new InvalidDataException("Focus arc exceeds the controller point budget.");
            var subdivisions = Math.Max(1, (int)samples);
            for (var sample = 0; sample <= subdivisions; sample++)
            {
                var angle = begin + (end - begin) * sample / subdivisions;
                Emit(row, radius * Math.Cos(angle), radius * Math.Sin(angle), sample == 0);
            }
        }
        // Marker mode covers either every row (allMarkers) or exactly one selected row for a point
        // trial.
        if (state.Trial.SelectedOnly || allMarkers)
        {
            // Every marker square is clamped so that it stays inside the field.
            var squareEdge = s.MarkerSizeMm;
            var fillPitch = s.FillSpacingMm;
            if (!double.IsFinite(squareEdge) || squareEdge <= 0 || squareEdge > 2 * half || !double.IsFinite(fillPitch) || fillPitch <= 0)
                throw new InvalidDataException("Focus square size must fit the field, and its spacing must be positive.");
            var rowsToMark = allMarkers
                ? rows
                : rows.Where(row => row.Selected).ToArray();
            if (!allMarkers && rowsToMark.Count() != 1) throw new InvalidDataException("Select one focus point for a point trial.");
            foreach (var row in rowsToMark)
            {
                // Clamping the centre to half minus half the edge keeps the square inside the
                // field. The earlier size check keeps this range non-empty.
                var centreX = Math.Clamp(row.TargetX, squareEdge / 2 - half, half - squareEdge / 2);
                var centreY = Math.Clamp(row.TargetY, squareEdge / 2 - half, half - squareEdge / 2);
                // Fill lines are spaced by the pitch and centred on the square. For example, edge
                // 1 and pitch 0.3 give floor(3.33) + 1 = 4 lines at offsets -0.45, -0.15, 0.15 and
                // 0.45. Even lines run left to right and odd lines right to left.
                var columns = Math.Floor(squareEdge / fillPitch) + 1;
                if (columns > 1_000_000) throw new InvalidDataException("Focus fill exceeds the controller point budget.");
                var lineCount = Math.Max(1, (int)columns);
                for (var line = 0; line < lineCount; line++)
                {
                    var y = centreY + (line - (lineCount - 1) / 2d) * fillPitch;
                    var left = centreX - squareEdge / 2;
                    var right = centreX + squareEdge / 2;
                    if (line % 2 == 0) DrawLine(row, left, y, right, y);
                    else DrawLine(row, right, y, left, y);
                }
            }
            return points.AsReadOnly();
        }
        // Single requires exactly one row with Id 0, and every field stroke carries that row's
        // tag.
        var fieldRow = rows.Single(row => row.Id == 0);
        DrawLine(fieldRow, -half, 0, half, 0);
        DrawLine(fieldRow, 0, -half, 0, half);
        for (var ring = 1; ring <= s.RingCount; ring++)
        {
            // Rings are evenly spaced up to half times the square root of 2, so the outermost ring
            // passes through the square's corners.
            var radius = Math.Sqrt(2) * half * ring / s.RingCount;
            // Rings reaching beyond the square field keep only the arcs that lie inside it.
            if (radius <= half)
            {
                DrawArc(fieldRow, radius, 0, 2 * Math.PI);
            }
            else
            {
                // A ring of radius r meets the edge x = half at y = sqrt(r² - half²). The arc
                // inside the square in the first quadrant runs from that angle to its mirror about
                // the diagonal. For example, half 1 and r 1.2 give about 0.586 to 0.985 rad.
                // Rotating by quarter turns covers the other sides. The corner ring has zero span
                // and is skipped.
                var annulusSide = Math.Sqrt(Math.Max(0, radius * radius - half * half));
                var sideBegin = Math.Atan2(annulusSide, half);
                var sideEnd = Math.Atan2(half, annulusSide);
                if (sideEnd - sideBegin > 1e-12)
                    for (var quadrant = 0; quadrant < 4; quadrant++)
                        DrawArc(fieldRow, radius, sideBegin + quadrant * Math.PI / 2, sideEnd + quadrant * Math.PI / 2);
            }
        }
        // The square outline closes the field.
        DrawLine(fieldRow, -half, half, half, half);
        DrawLine(fieldRow, -half, -half, half, -half);
        DrawLine(fieldRow, -half, half, -half, -half);
        DrawLine(fieldRow, half, half, half, -half);
        return points.AsReadOnly();
    }

    /// <summary>
    /// Stroke lists for the digits 0 to 9, indexed by digit value, drawn in a cell about 4 units
    /// wide and 6 high with Y pointing up.
    /// </summary>
    private static readonly (double X, double Y)[][][] Digits =
    [
        [[(2,0),(1,0),(0,1),(0,5),(1,6),(2,6),(3,5),(3,1),(2,0)]],
        [[(1,5),(2,6),(2,0)],[(1,0),(3,0)]],
        [[(0,5),(1,6),(3,6),(4,5),(4,4),(3,3),(1,3),(0,2),(0,0),(4,0)]],
        [[(0,5),(1,6),(3,6),(4,5),(4,4),(3,3),(2,3)],[(3,3),(4,2),(4,1),(3,0),(1,0),(0,1)]],
        [[(4,2),(0,2),(3,6),(3,0)]],
        [[(0,1),(1,0),(3,0),(4,1),(4,3),(3,4),(0,4),(0,6),(4,6)]],
        [[(0,3),(3,3),(4,2),(4,1),(3,0),(1,0),(0,1),(0,4),(2,6),(3,6)]],
        [[(0,6),(4,6),(1,0)]],
        [[(1,0),(0,1),(0,2),(1,3),(3,3),(4,4),(4,5),(3,6),(1,6),(0,5),(0,4),(1,3)],[(3,3),(4,2),(4,1),(3,0),(1,0)]],
        [[(1,0),(2,0),(4,2),(4,5),(3,6),(1,6),(0,5),(0,4),(1,3),(4,3)]]
    ];
    /// <summary>
    /// Leftmost X and ink width of each digit, so that labels can pack glyphs without their left
    /// margins.
    /// </summary>
    private static readonly (double Minimum, double Width)[] DigitWidths = Digits.Select(glyph =>
    {
        var minimum = glyph.SelectMany(stroke => stroke).Min(p => p.X);
        var maximum = glyph.SelectMany(stroke => stroke).Max(p => p.X);
        return (minimum, maximum - minimum);
    }).ToArray();
    /// <summary>
    /// Draws one grid trial pattern through the supplied callbacks. path receives straight strokes
    /// for the caller to subdivide, and sampledPath receives the already sampled spot outline.
    /// countIsSufficient is checked only between Line strokes, so a counting pass can stop early.
    /// </summary>
    private static void Grid(Mm3dCalibrationWizardState state, IReadOnlyList<Mm3dWizardMeasurementRow> all, IReadOnlyList<Mm3dWizardMeasurementRow> selected, Action<Mm3dWizardMeasurementRow, (double X, double Y)[]> path, Action<Mm3dWizardMeasurementRow, (double X, double Y)[]> sampledPath, Func<bool>? countIsSufficient = null)
    {
        // The table must be a full rectangle of at least 2 by 2 distinct X and Y values, with each
        // position occurring once. Labels and row numbering rely on that.
        var columns = all.Select(r => r.TargetX).Distinct().OrderBy(x => x).ToArray();
        var lines = all.Select(r => r.TargetY).Distinct().OrderBy(y => y).ToArray();
        if (columns.Length < 2 || lines.Length < 2 || all.Count != columns.Length * lines.Length
            || all.Select(r => (r.TargetX, r.TargetY)).Distinct().Count() != all.Count)
            throw new InvalidDataException("The native grid requires a complete rectangular measurement table.");
        // Sorting selected rows by Y, then X, gives row-major drawing order.
        var targetRows = selected.OrderBy(r => r.TargetY).ThenBy(r => r.TargetX).ToArray();
        if (state.Trial.Pattern == Mm3dWizardPattern.Line)
        {
            if (state.Trial.SelectedOnly) throw new InvalidDataException("The native line grid uses all measurement positions.");
            // MM3D draws every distinct Y series by sweeping X, then every distinct X series by sweeping Y.
            foreach (var y in lines)
            {
                // Each full-width line is tagged with the first sorted row on that Y (or, below,
                // on that X).
                path(targetRows.First(r => r.TargetY == y), [(columns[0], y), (columns[^1], y)]);
                if (countIsSufficient?.Invoke() == true) return;
            }
            foreach (var x in columns)
            {
                path(targetRows.First(r => r.TargetX == x), [(x, lines[0]), (x, lines[^1])]);
                if (countIsSufficient?.Invoke() == true) return;
            }
        }
        else if (state.Trial.Pattern == Mm3dWizardPattern.Cross)
        {
            // FeatureSizeMm is the full arm length, so each arm reaches half of it on either side
            // of the target.
            var half = state.Trial.FeatureSizeMm / 2;
            if (!double.IsFinite(half) || half <= 0) throw new InvalidDataException("Enter a positive cross size.");
            foreach (var row in targetRows)
            {
                path(row, [(row.TargetX - half, row.TargetY), (row.TargetX + half, row.TargetY)]);
                path(row, [(row.TargetX, row.TargetY - half), (row.TargetX, row.TargetY + half)]);
            }
        }
        else if (state.Trial.Pattern == Mm3dWizardPattern.Point)
        {
            var size = state.Trial.FeatureSizeMm / 2;
            var pitch = state.Trial.FillSpacingMm;
            if (!double.IsFinite(size) || size <= 0 || !double.IsFinite(pitch) || pitch <= 0)
                throw new InvalidDataException("Enter a positive point diameter and fill spacing.");
            // Same 0.01 chord rule as the rings, applied to the spot radius. Fill lines number
            // floor(diameter / pitch). For example, diameter 1 and pitch 0.3 give 3 lines at y =
            // 0.3, 0 and -0.3 around the target.
            var roundness = checked((int)Math.Ceiling(Math.PI / Math.Acos(1 - Math.Min(.01 / size, 1))));
            var segments = Math.Max(4, roundness);
            var lineCount = checked((int)Math.Floor(2 * size / pitch));
            if (segments > 2_000_000 || lineCount > 2_000_000) throw new InvalidDataException("The native point fill exceeds the shared CC3D point budget.");
            var circle = Enumerable.Range(0, segments + 1).Select(i =>
            {
                var angle = i == segments ? 0 : 2 * Math.PI * i / segments;
                return (size * Math.Cos(angle), size * Math.Sin(angle));
            }).ToArray();
            foreach (var row in targetRows)
            {
                // Each fill line is clipped to the spot polygon.
                for (var filledLine = 0; filledLine < lineCount; filledLine++)
                {
                    var y = (lineCount - 1) * pitch / 2 - filledLine * pitch;
                    var intersections = new List<double>();
                    for (var v = 1; v < circle.Length; v++)
                    {
                        var leave = circle[v - 1];
                        var enter = circle[v];
                        // The half-open test counts a vertex lying exactly on the fill line only
                        // once, so a line through a shared vertex does not produce a doubled
                        // crossing.
                        if ((leave.Item2 <= y && enter.Item2 > y) || (enter.Item2 <= y && leave.Item2 > y))
                            intersections.Add(leave.Item1 + (enter.Item1 - leave.Item1) * (y - leave.Item2) / (enter.Item2 - leave.Item2));
                    }
                    // Lines that touch the polygon at fewer than two crossings are skipped rather
                    // than drawn as points.
                    if (intersections.Count < 2) continue;
                    var left = intersections.Min() + row.TargetX;
                    var right = intersections.Max() + row.TargetX;
                    // Adjacent fill lines run in opposite directions.
                    path(row, filledLine % 2 == 0 ? [(left, y + row.TargetY), (right, y + row.TargetY)] : [(right, y + row.TargetY), (left, y + row.TargetY)]);
                }
                // The outline of the spot follows its fill.
                sampledPath(row, circle.Select(p => (p.Item1 + row.TargetX, p.Item2 + row.TargetY)).ToArray());
            }
        }
        else if (state.Trial.Pattern == Mm3dWizardPattern.ZSteps)
        {
            // Unset spacing and height default to 0.1 and 5.
            var lineSpacing = state.Trial.GridZLineSpacingMm ?? .1;
            var lineHeight = state.Trial.GridZLineHeightMm ?? 5;
            var focusStep = state.FocusSearchStepMm;
            var sideLines = state.Trial.FocusHalfCount;
            if (!double.IsFinite(lineSpacing) || lineSpacing <= 0 || !double.IsFinite(lineHeight) || lineHeight <= 0
                || !double.IsFinite(focusStep) || sideLines < 0)
                throw new InvalidDataException("Enter positive line spacing and height, a finite Z step, and a non-negative side-line count.");
            // Each row draws 1 + 2 × sideLines lines. Comparing against 1,000,000 divided by the
            // row count bounds the total without multiplying, so it cannot overflow.
            var scaleSections = 1 + 2L * sideLines;
            if (targetRows.Length != 0 && scaleSections > 1_000_000 / targetRows.Length)
                throw new InvalidDataException("The native trial exceeds the shared CC3D point budget.");
            foreach (var row in targetRows)
            {
                // The central reference line is 1.5 times the line height at the row's own Z. The
                // side lines are one line height tall.
                path(row, [(row.TargetX, row.TargetY - lineHeight * .75), (row.TargetX, row.TargetY + lineHeight * .75)]);
                for (var side = 1; side <= sideLines; side++)
                    foreach (var sign in new[] { 1, -1 })
                    {
                        var offset = side * focusStep;
                        var z = row.TargetZ + sign * offset;
                        if (!double.IsFinite(z)) throw new InvalidDataException("The native optical design height is not finite.");
                        // A copy of the row with a shifted TargetZ makes Emit record the stepped
                        // height while keeping the row's Id and position. For example, side 2 with
                        // step 0.05 and spacing 0.1 gives lines at X ± 0.2 with Z ± 0.1, plus side
                        // first.
                        var offsetRow = new Mm3dWizardMeasurementRow
                        {
                            Id = row.Id,
                            TargetX = row.TargetX,
                            TargetY = row.TargetY,
                            TargetZ = z
                        };
                        var x = row.TargetX + sign * side * lineSpacing;
                        path(offsetRow, [(x, row.TargetY - lineHeight / 2), (x, row.TargetY + lineHeight / 2)]);
                    }
            }
        }
        // Labels are added for every pattern. In a counting pass they are reached only when the
        // pattern did not return early.
        if (!state.Trial.ShowPointNumbers) return;
        // Labels scale with the smaller span of the measurement grid.
        var unified = Math.Min(lines[^1] - lines[0], columns[^1] - columns[0]);
        var unit = unified / 400;
        var advancePad = 2 + unified / 100;
        foreach (var row in targetRows)
        {
            // 1-based row-major number over the full table. For example, in a 3 by 3 grid the
            // second X on the third Y is 2 × 3 + 1 + 1 = 8.
            var orderNumber = Array.IndexOf(lines, row.TargetY) * columns.Length + Array.IndexOf(columns, row.TargetX) + 1;
            var digits = new List<(double X, double Y)[]>();
            var cursor = 0d;
            foreach (var c in orderNumber.ToString(CultureInfo.InvariantCulture))
            {
                var glyph = Digits[c - '0'];
                var (minimum, width) = DigitWidths[c - '0'];
                foreach (var stroke in glyph) digits.Add(stroke.Select(p => (p.X - minimum + cursor, p.Y)).ToArray());
                cursor += width + advancePad;
            }
            // Labels sit 7 units right and 5 up from the target, or 9 left and 11 down on the last
            // column and last line, so they stay inside the grid. The text is centred on that X
            // using its width, the cursor less the trailing gap.
            var centre = row.TargetX + ((row.TargetX == columns[^1] ? -9 : 7) * unit);
            var bottom = row.TargetY + ((row.TargetY == lines[^1] ? -11 : 5) * unit);
            foreach (var stroke in digits)
                path(row, stroke.Select(p => (centre + (p.X - (cursor - advancePad) / 2) * unit, bottom + p.Y * unit)).ToArray());
        }
    }
}
