/*
 * Turns calibration wizard state and measurement rows into a marking trial plan of polyline
 * points, and writes such plans as DXF, SVG or JSON. Build validates the state and rows, then does
 * one of two things. For the native range frame it hands off to Mm3dNativePatternGeometry.
 * Otherwise it draws stage-specific geometry through a GeometryBuilder, which clamps every stroke
 * to the square field of half-width half and stamps each point with the current design Z. The
 * local FocusOf helper sets that design Z as a side effect before it returns the focus signal, so
 * it must be evaluated before each drawing call it feeds. Export and both encoders first run the
 * plan through Segments, which rejects malformed strokes before any text is produced.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Linq;
using SOLROVIA;

namespace TELVIBEX.Window.SystemParameters;

internal static class Mm3dCalibrationPatternBuilder
{
    /// <summary>
    /// Upper bound on the points one GeometryBuilder may hold; Stroke and NativeSample throw rather
    /// than exceed it.
    /// </summary>
    private const int MaximumPoints = 2_000_000;
    /// <summary>
    /// Indented output is used only by the JSON branch of Export.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Validates inputs in a fixed order, picks geometry by stage, and returns a plan stamped with
    /// the state's revisions. Every rejected configuration throws InvalidDataException instead of
    /// producing partial geometry. focusSignal may be called several times for the same row, and
    /// the single-signal checks compare those results, so a signal that varies between calls for
    /// one row makes proportional and grid-line output throw.
    /// </summary>
    internal static Mm3dWizardTrialPlan Build(Mm3dWizardStage stage, Mm3dCalibrationWizardState state, IReadOnlyList<Mm3dWizardMeasurementRow> rows, Func<Mm3dWizardMeasurementRow, double> focusSignal)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(focusSignal);
        ArgumentNullException.ThrowIfNull(state.Trial);
        // Enum.IsDefined rejects numeric values cast into the enums that have no named member, so
        // the switch below only sees declared stages.
        if (!Enum.IsDefined(typeof(Mm3dWizardStage), stage) || !Enum.IsDefined(typeof(Mm3dWizardPattern), state.Trial.Pattern)) { throw new InvalidDataException("Unknown calibration stage or trial pattern."); }
        Positive(state.FieldMm, "Field size");
        Positive(state.CalibrationSpanMm, "Calibration span");
        // The native height sample and the native range frame get their geometry elsewhere, so
        // feature size and fill spacing are validated only for patterns drawn here.
        var nativeHeightSample = stage == Mm3dWizardStage.Height && state.Trial.Pattern == Mm3dWizardPattern.Mm3dSample;
        var nativeRangeFrame = Mm3dNativePatternGeometry.Applies(stage, state);
        if (!nativeHeightSample && !nativeRangeFrame) { Positive(state.Trial.FeatureSizeMm, "Feature size"); Positive(state.Trial.FillSpacingMm, "Fill spacing"); if (state.Trial.FillSpacingMm < .001 || state.Trial.FillSpacingMm > state.Trial.FeatureSizeMm) { throw new InvalidDataException("Fill spacing must be at least 0.001 mm and no larger than the feature."); } }
        // half is half of the larger of field size and calibration span. For example, field 100
        // and span 80 give half 50, and every Stroke vertex is then clamped to ±50.
        var half = Math.Max(state.FieldMm, state.CalibrationSpanMm) / 2d;
        if (!nativeHeightSample && !nativeRangeFrame && state.Trial.FeatureSizeMm > 2 * half) { throw new InvalidDataException("The marker feature must fit within the calibration field."); }
        // These row checks look at the complete row list, even when only selected rows are drawn.
        if (rows.Count == 0 || rows.Any(row => row == null)) { throw new InvalidDataException("Generate calibration rows before creating the pattern."); }
        // IDs tag every stroke point and exported segment, so each ID must identify one row.
        if (rows.Select(row => row.Id).Distinct().Count() != rows.Count) { throw new InvalidDataException("Calibration pattern row IDs must be unique."); }
        var trialRows = state.Trial.SelectedOnly ? rows.Where(row => row.Selected).ToArray() : rows.ToArray();
        if (trialRows.Length == 0) { throw new InvalidDataException("Select at least one calibration position for selected-only trials."); }
        // On the PlaneFocus stage the last row of the full list may reach √2·half in X, because it
        // describes the corner square whose half-side is X/√2. With half 50 its X may reach about
        // 70.71. Y is always limited to half, and a 1e-8 slack absorbs rounding.
        foreach (var target in trialRows) { if (!double.IsFinite(target.TargetX) || !double.IsFinite(target.TargetY) || !double.IsFinite(target.TargetZ)) { throw new InvalidDataException("Calibration target coordinates must be finite."); } var outerHalf = stage == Mm3dWizardStage.PlaneFocus && IndexOf(rows, target) == rows.Count - 1 ? Math.Sqrt(2) * half : half; if (Math.Abs(target.TargetX) > outerHalf + 1e-8 || Math.Abs(target.TargetY) > half + 1e-8) { throw new InvalidDataException("The trial target is outside the configured calibration field."); } }
        // The native range frame bypasses GeometryBuilder; its points come from
        // Mm3dNativePatternGeometry.Build, and the plan is flagged NativeMm3dDac.
        if (nativeRangeFrame)
        {
            return new Mm3dWizardTrialPlan(
                Mm3dNativePatternGeometry.Build(stage, state, rows, trialRows, focusSignal),
                "MM3D native " + stage + " trial",
                stage,
                state.Revision,
                state.BaselineRevision ?? "") { NativeMm3dDac = true };
        }
        var builder = new GeometryBuilder(half);
        string description;
        switch (stage)
        {
            case Mm3dWizardStage.Baseline:
            case Mm3dWizardStage.Range:
                // Range pre-marking is sized by the commanded centre line length, not by the row
                // targets. For example, a 60 mm command gives horizontal lines at y = 30, 0 and
                // -30 and vertical lines at x = 30, 0 and -30, each 60 mm long.
                Positive(state.CenterLineCommandMm, "Centre line command length");
                if (state.CenterLineCommandMm > 2 * half) { throw new InvalidDataException("The commanded centre reference line exceeds the calibration field."); }
                if (state.Trial.SelectedOnly) { throw new InvalidDataException("MM3D range pre-marking uses the complete frame and centre lines, not selected points."); }
                var centre = state.CenterLineCommandMm / 2;
                // FocusOf runs once here, so all six lines share rows[0]'s focus signal and design
                // Z.
                var frameFocus = FocusOf(rows[0]);
                var frameId = rows[0].Id;
                builder.Line(-centre, centre, centre, centre, frameFocus, frameId);
                builder.Line(-centre, 0, centre, 0, frameFocus, frameId);
                builder.Line(-centre, -centre, centre, -centre, frameFocus, frameId);
                builder.Line(centre, -centre, centre, centre, frameFocus, frameId);
                builder.Line(0, -centre, 0, centre, frameFocus, frameId);
                builder.Line(-centre, -centre, -centre, centre, frameFocus, frameId);
                description = "MM3D range frame with two centre lines (six independent lines)";
                break;
            case Mm3dWizardStage.Xy:
                // For each row, proportional mode draws a rectangle centred on the origin with
                // half-width |X| and half-height |Y|, or a square when Y is zero. A row at X = 0
                // becomes a centre cross instead.
                if (state.Method == Mm3dWizardMethod.Proportional)
                {
                    foreach (var row in trialRows)
                    {
                        var x = Math.Abs(row.TargetX);
                        var y = Math.Abs(row.TargetY) < 1e-12 ? x : Math.Abs(row.TargetY);
                        if (x < 1e-12)
                        {
                            builder.Cross(0, 0, state.Trial.FeatureSizeMm, FocusOf(row), row.Id);
                            continue;
                        }
                        builder.Line(-x, y, x, y, FocusOf(row), row.Id);
                        builder.Line(-x, -y, x, -y, FocusOf(row), row.Id);
                        builder.Line(-x, y, -x, -y, FocusOf(row), row.Id);
                        builder.Line(x, y, x, -y, FocusOf(row), row.Id);
                    }
                    // The outermost rectangle also carries the axis lines and direction letters,
                    // so every drawn row must share its focus signal. The check runs after the
                    // rectangles are drawn, but it still aborts the whole plan.
                    var outermost = trialRows.MaxBy(row => Math.Abs(row.TargetX));
                    var outerX = Math.Abs(outermost.TargetX);
                    var outerY = Math.Abs(outermost.TargetY) < 1e-12 ? outerX : Math.Abs(outermost.TargetY);
                    if (outerX > 0 && outerY > 0)
                    {
                        var signal = FocusOf(outermost);
                        if (trialRows.Any(row => FocusOf(row) != signal)) { throw new InvalidDataException("XY proportional frames require one reference focus signal."); }
                        builder.Line(-outerX, 0, outerX, 0, signal, outermost.Id);
                        builder.Line(0, outerY, 0, -outerY, signal, outermost.Id);
                        // gapX and gapY are the largest half-sizes strictly inside the outer ones,
                        // or 0 if there are none, so the letters fit in the band between the two
                        // outermost rectangles. For example, X targets 10, 20 and 30 with Y = 0
                        // give a 10 mm band.
                        var gapX = trialRows.Where(row => Math.Abs(row.TargetX) < outerX).Select(row => Math.Abs(row.TargetX)).DefaultIfEmpty(0).Max();
                        var gapY = trialRows.Select(row => Math.Abs(row.TargetY) < 1e-12 ? Math.Abs(row.TargetX) : Math.Abs(row.TargetY)).Where(y => y < outerY).DefaultIfEmpty(0).Max();
                        builder.DirectionLetters(outerX, outerY, Math.Min(outerX - gapX, outerY - gapY), signal, outermost.Id);
                    }
                    description = "Proportional nested rectangles: A +X, B +Y, C -X, D -Y cumulative measurements";
                    break;
                }
                // Full grid lines need every row, so selected-only trials, other patterns and
                // single-row lists fall back to one marker per target.
                if (state.Method == Mm3dWizardMethod.Grid && state.Trial.Pattern == Mm3dWizardPattern.Line && !state.Trial.SelectedOnly && rows.Count > 1)
                {
                    GridLines();
                    description = "Grid calibration: complete horizontal and vertical grid lines";
                    break;
                }
                foreach (var row in trialRows) AddTarget(row);
                description = "Grid calibration " + state.Trial.Pattern;
                break;
            case Mm3dWizardStage.PlaneFocus:
                foreach (var row in trialRows)
                {
                    // IndexOf gives the position in the complete row list, not in trialRows, so
                    // the centre, ring and corner roles stay fixed when only some rows are
                    // selected.
                    var index = IndexOf(rows, row);
                    var signal = FocusOf(row);
                    // Sparse plane fitting marks each target with a short cross whose arms are the
                    // smaller of feature/2 and half/20, cut at the field edge. For example,
                    // feature 4 and half 50 give 2 mm arms.
                    if (state.SparsePlaneFit)
                    {
                        if (state.Trial.PlaneLocalProbe && (!state.Trial.SelectedOnly || trialRows.Length != 1)) { throw new InvalidDataException("Select one spatial focus position for continuous trials."); }
                        // A tiny cross makes the intended location visible without creating a false distortion cue.
                        var gap = Math.Min(state.Trial.FeatureSizeMm / 2, half / 20);
                        builder.Line(Math.Max(-half, row.TargetX - gap), row.TargetY, Math.Min(half, row.TargetX + gap), row.TargetY, signal, row.Id);
                        builder.Line(row.TargetX, Math.Max(-half, row.TargetY - gap), row.TargetX, Math.Min(half, row.TargetY + gap), signal, row.Id);
                        continue;
                    }
                    if (state.Trial.PlaneLocalProbe)
                    {
                        // Edit one explicit table location on one discoverable plane; do not contaminate other points.
                        if (!state.Trial.SelectedOnly || trialRows.Length != 1) { throw new InvalidDataException("A local focus probe requires exactly one selected position."); }
                        // For the last row, X is treated as a diagonal radius and mapped onto the
                        // 45° diagonal, so X = 70.71 becomes (50, 50). The probe is then pulled
                        // inward by its own half-size so the whole cross stays inside the field.
                        var outerLimit = index == rows.Count - 1;
                        var probeX = outerLimit ? row.TargetX / Math.Sqrt(2) : row.TargetX;
                        var probeY = outerLimit ? row.TargetX / Math.Sqrt(2) : row.TargetY;
                        var probeHalf = Math.Min(state.Trial.FeatureSizeMm / 2, half / 20);
                        probeX = Math.Clamp(probeX, -half + probeHalf, half - probeHalf);
                        probeY = Math.Clamp(probeY, -half + probeHalf, half - probeHalf);
                        builder.Cross(probeX, probeY, probeHalf * 2, signal, row.Id);
                    }
                    else if (index == 0)
                    {
                        // Without a probe, the first row is a centre cross, the last row is a
                        // square whose corners lie at radius |X|, and every other row is a ring of
                        // radius |X|.
                        builder.Cross(0, 0, state.Trial.FeatureSizeMm, signal, row.Id);
                    }
                    else if (index == rows.Count - 1)
                    {
                        var corner = Math.Abs(row.TargetX) / Math.Sqrt(2);
                        // A last row with X = 0 would give a zero-size square, so it is rejected.
                        Positive(corner, "Corner radius");
                        builder.Rectangle(-corner, -corner, corner, corner, signal, row.Id);
                    }
                    else
                    {
                        builder.Circle(0, 0, Math.Abs(row.TargetX), signal, row.Id);
                    }
                }
                description = state.SparsePlaneFit
                    ? "Spatial focus: nine fitting positions and four independent validation positions; Z = Focus S"
                    : "Planar focus: centre cross, concentric rings, corner frame; Z = Focus S";
                break;
            case Mm3dWizardStage.Height:
                // The unsigned cast folds the negative and past-the-end checks into one
                // comparison.
                if ((uint)state.CurrentHeightLayerIndex >= (uint)rows.Count) { throw new InvalidDataException("The current height layer is invalid."); }
                var layer = rows[state.CurrentHeightLayerIndex];
                if (state.Trial.SelectedOnly && !layer.Selected) { throw new InvalidDataException("Select the current mechanical height layer before trialling it."); }
                // The native sample draws the contours that Mm3dCalibrationSampleDocument reads
                // for the object chosen by the substep, passing the centre line command length as
                // sideMm; the plan is then flagged NativeMm3dDac.
                if (nativeHeightSample)
                {
                    var objectName = state.HeightSubstep == Mm3dWizardHeightSubstep.XyScale ? "__Mark2" : "__Mark1";
                    builder.NativeSample(objectName, state.CenterLineCommandMm, FocusOf(layer), layer.Id, state.HeightSamplePath);
                    description = objectName + ": " + (string.IsNullOrWhiteSpace(state.HeightSamplePath)
                        ? "MM3D 4.11 calibration sample geometry"
                        : Path.GetFileName(state.HeightSamplePath));
                    break;
                }
                // The XY scale substep draws a square of side CenterLineCommandMm with a centre
                // cross through the origin, all at the current layer's focus.
                if (state.HeightSubstep == Mm3dWizardHeightSubstep.XyScale)
                {
                    var frame = state.CenterLineCommandMm;
                    Positive(frame, "XY scale frame side");
                    if (frame > 2 * half) { throw new InvalidDataException("The height XY frame exceeds the calibration field."); }
                    builder.Rectangle(-frame / 2, -frame / 2, frame / 2, frame / 2, FocusOf(layer), layer.Id);
                    builder.Line(-frame / 2, 0, frame / 2, 0, FocusOf(layer), layer.Id);
                    builder.Line(0, -frame / 2, 0, frame / 2, FocusOf(layer), layer.Id);
                    description = "__Mark2: current-height four-direction XY scale frame and origin";
                    break;
                }
                // Other height trials draw one centred feature at the current layer. The last
                // branch draws five parallel lines at y = -2 to 2 fill spacings; for example,
                // spacing 0.5 gives y = -1, -0.5, 0, 0.5 and 1.
                if (state.Trial.Pattern == Mm3dWizardPattern.ZSteps) { AddZSteps(layer); }
                else if (state.Trial.Pattern == Mm3dWizardPattern.Frame) { var d = state.Trial.FeatureSizeMm / 2; builder.Rectangle(-d, -d, d, d, FocusOf(layer), layer.Id); }
                else if (state.Trial.Pattern == Mm3dWizardPattern.Circle) { builder.Circle(0, 0, state.Trial.FeatureSizeMm / 2, FocusOf(layer), layer.Id); }
                else { var d = state.Trial.FeatureSizeMm / 2; for (var y = -2; y <= 2; y++) builder.Line(-d, y * state.Trial.FillSpacingMm, d, y * state.Trial.FillSpacingMm, FocusOf(layer), layer.Id); }
                description = "__Mark1: " + state.Trial.Pattern + "; current-height focus trial, no mechanical movement in the plan";
                break;
            default:
                // Stages without their own case, including Validation, draw one marker per trial
                // target.
                foreach (var row in trialRows) AddTarget(row);
                description = stage == Mm3dWizardStage.Validation ? "Independent verification targets" : "Grid calibration " + state.Trial.Pattern;
                break;
        }
        // && binds tighter than ||, so numbers are added for XY grid trials or for any Validation
        // trial, unless the pattern already numbers each target.
        if (state.Trial.ShowPointNumbers && state.Trial.Pattern != Mm3dWizardPattern.Numbered && (stage == Mm3dWizardStage.Xy && state.Method == Mm3dWizardMethod.Grid || stage == Mm3dWizardStage.Validation))
        {
            foreach (var row in trialRows)
            {
                var feature = state.Trial.FeatureSizeMm;
                // Labels sit up and to the right of the target, offset by 0.65 feature and 0.55
                // feature tall. For example, feature 2 gives a 1.3 mm offset and 1.1 mm digits.
                builder.Number(row.Id, row.TargetX + feature * .65, row.TargetY + feature * .65, feature * .55, FocusOf(row), row.Id);
            }
        }
        // NativeMm3dDac is set only for the native height sample; every plan drawn here otherwise
        // leaves it false.
        return new Mm3dWizardTrialPlan(builder.Finish(), description, stage, state.Revision, state.BaselineRevision ?? "") { NativeMm3dDac = nativeHeightSample };

        // Sets builder.DesignZMm to the row's target Z before returning, so each call used as a
        // drawing argument stamps that row's design height on the stroke that follows. Outside the
        // Height stage the signal is clamped to the signed 16-bit range that Segments enforces;
        // for example, 40000 becomes 32767.
        double FocusOf(Mm3dWizardMeasurementRow row) { builder.DesignZMm = row.TargetZ; var signal = focusSignal(row); if (!double.IsFinite(signal)) { throw new InvalidDataException("The calibration trial Focus S must be finite."); } return stage == Mm3dWizardStage.Height ? signal : Math.Clamp(signal, -32768, 32767); }
        // Draws one marker centred on a row's target according to the trial pattern; patterns
        // without a case fall back to a cross of the feature size.
        void AddTarget(Mm3dWizardMeasurementRow row)
        {
            var feature = state.Trial.FeatureSizeMm;
            var d = feature / 2;
            var signal = FocusOf(row);
            switch (state.Trial.Pattern)
            {
                case Mm3dWizardPattern.Frame: builder.Rectangle(row.TargetX - d, row.TargetY - d, row.TargetX + d, row.TargetY + d, signal, row.Id); break;
                case Mm3dWizardPattern.Line: builder.Line(row.TargetX - d, row.TargetY, row.TargetX + d, row.TargetY, signal, row.Id); break;
                // Point fills a disc of radius feature/2 with hatch lines spaced by the fill
                // spacing.
                case Mm3dWizardPattern.Point: builder.FilledDisc(row.TargetX, row.TargetY, d, state.Trial.FillSpacingMm, signal, row.Id); break;
                case Mm3dWizardPattern.Numbered: builder.Cross(row.TargetX, row.TargetY, feature, signal, row.Id); builder.Number(row.Id, row.TargetX + feature * .65, row.TargetY + feature * .65, feature * .55, signal, row.Id); break;
                case Mm3dWizardPattern.ZSteps: AddZSteps(row); break;
                default: builder.Cross(row.TargetX, row.TargetY, feature, signal, row.Id); break;
            }
        }
        void GridLines()
        {
            // Normal grid calibration uses the complete rectangular sample set. Native MM3D and independent
            // points use feature-specific geometry above; this method intentionally refuses partial grids so
            // focus never changes within a line contrary to the calibration method.
            var xs = rows.Select(r => r.TargetX).Distinct().OrderBy(v => v).ToArray();
            var ys = rows.Select(r => r.TargetY).Distinct().OrderBy(v => v).ToArray();
            // A complete grid has a count of distinct X values times distinct Y values equal to
            // the row count, with no repeated (X, Y) pair. For example, 3 X and 3 Y values need
            // exactly 9 rows, one per crossing. The long cast keeps the product from overflowing.
            if (xs.Length < 2 || ys.Length < 2 || (long)xs.Length * ys.Length != rows.Count || rows.Select(r => (r.TargetX, r.TargetY)).Distinct().Count() != rows.Count) { throw new InvalidDataException("Full grid-line output requires a complete rectangular target grid."); }
            var signal = FocusOf(rows[0]);
            // Every row must share rows[0]'s focus signal, since each line spans several rows.
            if (rows.Any(r => FocusOf(r) != signal)) { throw new InvalidDataException("XY grid lines require one reference focus signal."); }
            // Each line runs from the smallest to the largest coordinate and takes the design Z
            // and ID of the first row in its group.
            foreach (var y in rows.GroupBy(r => r.TargetY).OrderBy(g => g.Key)) builder.Line(xs[0], y.Key, xs[^1], y.Key, FocusOf(y.First()), y.First().Id);
            foreach (var x in rows.GroupBy(r => r.TargetX).OrderBy(g => g.Key)) builder.Line(x.Key, ys[0], x.Key, ys[^1], FocusOf(x.First()), x.First().Id);
        }
        void AddZSteps(Mm3dWizardMeasurementRow row)
        {
            Positive(state.FocusSearchStepMm, "Focus search step");
            var xyGrid = stage == Mm3dWizardStage.Xy && state.Method == Mm3dWizardMethod.Grid;
            if (!xyGrid) Positive(state.FocusSearchHalfRangeMm, "Focus search half-range");
            // XY grid trials use the configured step count; other workflows derive it from the editable half-range.
            var steps = xyGrid ? state.Trial.FocusHalfCount : Math.Floor(state.FocusSearchHalfRangeMm / state.FocusSearchStepMm);
            // For example, half-range 1.0 and step 0.2 give 5 steps, so 11 lines at Z offsets from
            // -1.0 to +1.0. A half-range below one step gives 0 and is rejected.
            if (steps < 1 || steps > 50) { throw new InvalidDataException("Focus search requires 1 to 50 steps in each direction."); }
            // Rungs are stacked at least a quarter feature apart. count × spacing must fit in half
            // so that y0 can be clamped to keep every rung inside the field.
            int count = (int)steps; var spacing = Math.Max(state.Trial.FillSpacingMm, state.Trial.FeatureSizeMm / 4); var span = count * spacing;
            if (span > half) { throw new InvalidDataException("Reduce the focus-search steps or feature size to fit the field."); }
            var y0 = Math.Clamp(row.TargetY, -half + span, half - span);
            for (var i = -count; i <= count; i++)
            {
                // Each rung passes a copy of the row with a shifted TargetZ through FocusOf, so
                // both its focus signal and its stamped design Z follow that step.
                var step = CloneTarget(row, row.TargetZ + i * state.FocusSearchStepMm); var y = y0 + i * spacing; builder.Line(row.TargetX - state.Trial.FeatureSizeMm / 2, y, row.TargetX + state.Trial.FeatureSizeMm / 2, y, FocusOf(step), row.Id);
            }
        }
    }

    /// <summary>
    /// Writes a plan to a file whose extension picks the format; the output is UTF-8 without a byte
    /// order mark.
    /// </summary>
    internal static void Export(string path, Mm3dWizardTrialPlan plan)
    {
        if (string.IsNullOrWhiteSpace(path)) { throw new ArgumentException("A pattern export path is required.", nameof(path)); }
        ArgumentNullException.ThrowIfNull(plan);
        // Segments is a lazy iterator, so forcing it here validates the whole plan before the
        // format is chosen and before any file is written.
        _ = Segments(plan).Count();
        // The JSON branch wraps the plan in an envelope naming units and coordinate space. An
        // unsupported extension throws before the file is touched.
        string text = Path.GetExtension(path).ToLowerInvariant() switch { ".dxf" => EncodeDxf(plan), ".svg" => EncodeSvg(plan), ".json" => JsonSerializer.Serialize(new { Format = "SOLROVIA.CalibrationTrial/1", XYUnits = "mm", ZUnits = "FocusSControllerUnits", DesignZUnits = "mm", CoordinateSpace = "SOURCE_GEOMETRY_BEFORE_STF_XY_AND_COR", HardwareExecuted = false, Plan = plan }, JsonOptions), _ => throw new InvalidDataException("Export the trial pattern as DXF, SVG or JSON.") };
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }
    /// <summary>
    /// Emits a minimal DXF with a fixed header and one LINE entity per segment on layer 0 at Z 0.
    /// The focus signal, design Z and row ID travel in a 999 comment before each line, and every
    /// line ends in CRLF.
    /// </summary>
    internal static string EncodeDxf(Mm3dWizardTrialPlan plan)
    {
        var text = new StringBuilder("0\r\nSECTION\r\n2\r\nHEADER\r\n9\r\n$ACADVER\r\n1\r\nAC1015\r\n9\r\n$INSUNITS\r\n70\r\n4\r\n0\r\nENDSEC\r\n0\r\nSECTION\r\n2\r\nENTITIES\r\n");
        foreach (var (start, end) in Segments(plan)) text.Append("999\r\nSOLROVIA SOURCE_GEOMETRY FocusS=").Append(I(start.Z)).Append(" DesignZmm=").Append(I(start.DesignZMm)).Append(" Id=").Append(start.Id).Append("\r\n0\r\nLINE\r\n100\r\nAcDbEntity\r\n8\r\n0\r\n100\r\nAcDbLine\r\n10\r\n").Append(I(start.X)).Append("\r\n20\r\n").Append(I(start.Y)).Append("\r\n30\r\n0\r\n11\r\n").Append(I(end.X)).Append("\r\n21\r\n").Append(I(end.Y)).Append("\r\n31\r\n0\r\n");
        return text.Append("0\r\nENDSEC\r\n0\r\nEOF\r\n").ToString();
    }
    /// <summary>
    /// Emits one SVG line per segment, carrying the ID, focus signal and design Z as data
    /// attributes.
    /// </summary>
    internal static string EncodeSvg(Mm3dWizardTrialPlan plan)
    {
        // ToArray runs Segments first, so Min and Max below never see an empty or invalid point
        // list.
        var segments = Segments(plan).ToArray();
        var points = plan.Points;
        // Bounds cover every point plus a 1 mm margin, and Y is negated because SVG Y grows
        // downward. For example, points from -50 to 50 give a 102 mm wide viewBox starting at -51.
        var minX = points.Min(p => p.X) - 1;
        var maxX = points.Max(p => p.X) + 1;
        var minY = points.Min(p => -p.Y) - 1;
        var maxY = points.Max(p => -p.Y) + 1;
        var text = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"")
            .Append(I(maxX - minX)).Append("mm\" height=\"").Append(I(maxY - minY)).Append("mm\" viewBox=\"")
            .Append(I(minX)).Append(' ').Append(I(minY)).Append(' ').Append(I(maxX - minX)).Append(' ').Append(I(maxY - minY))
            .Append("\">\n<metadata>XY: millimetres, Y up. data-focus-s: controller units, not millimetres.</metadata>\n<g stroke=\"black\" fill=\"none\" stroke-width=\"0.025\">\n");
        foreach (var (start, end) in segments) text.Append("<line x1=\"").Append(I(start.X)).Append("\" y1=\"").Append(I(-start.Y)).Append("\" x2=\"").Append(I(end.X)).Append("\" y2=\"").Append(I(-end.Y)).Append("\" data-id=\"").Append(start.Id).Append("\" data-focus-s=\"").Append(I(start.Z)).Append("\" data-design-z-mm=\"").Append(I(start.DesignZMm)).Append("\"/>\n");
        return text.Append("</g>\n</svg>\n").ToString();
    }
    /// <summary>
    /// Pairs each point that does not start a stroke with the point before it. The first point must
    /// start a stroke, and every point within a stroke must share the ID, focus signal and design
    /// Z, as GeometryBuilder strokes do because each is stamped with one value. Outside the Height
    /// stage the focus signal must fit the signed 16-bit range.
    /// </summary>
    private static IEnumerable<(Mm3dWizardTrialPoint Start, Mm3dWizardTrialPoint End)> Segments(Mm3dWizardTrialPlan plan)
    {
        if (plan?.Points == null || plan.Points.Count < 2 || !plan.Points[0].StartStroke) { throw new InvalidDataException("A trial pattern must contain explicit stroke starts and segments."); }
        for (var i = 0; i < plan.Points.Count; i++)
        {
            var point = plan.Points[i];
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z) || !double.IsFinite(point.DesignZMm) || (plan.Stage != Mm3dWizardStage.Height && (point.Z is < -32768 or > 32767))) { throw new InvalidDataException("Invalid trial plan point."); }
            if (i != 0 && !point.StartStroke)
            {
                var previous = plan.Points[i - 1];
                if (previous.Id != point.Id || previous.Z != point.Z || previous.DesignZMm != point.DesignZMm) { throw new InvalidDataException("Calibration strokes must have a single row, design height and focus signal."); }
                yield return (previous, point);
            }
        }
    }
    /// <summary>
    /// The round-trip format with the invariant culture keeps a dot decimal separator and full
    /// precision in every export.
    /// </summary>
    private static string I(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// NaN and infinities fail double.IsFinite, so they are rejected along with zero and negative
    /// values.
    /// </summary>
    private static void Positive(double value, string name) { if (!double.IsFinite(value) || value <= 0) { throw new InvalidDataException(name + " must be finite and positive."); } }
    /// <summary>
    /// Matches by reference, so only the same row object counts, and a row not in the list throws.
    /// </summary>
    private static int IndexOf(IReadOnlyList<Mm3dWizardMeasurementRow> rows, Mm3dWizardMeasurementRow value) { for (var i = 0; i < rows.Count; i++) if (ReferenceEquals(rows[i], value)) return i; throw new InvalidDataException("Unknown sample."); }
    /// <summary>
    /// Copies a row with a new target Z; AddZSteps uses it so focusSignal sees the shifted height.
    /// </summary>
    private static Mm3dWizardMeasurementRow CloneTarget(Mm3dWizardMeasurementRow row, double z) => new() { Id = row.Id, TargetX = row.TargetX, TargetY = row.TargetY, TargetZ = z, Selected = row.Selected, FocusCompensationS = row.FocusCompensationS, Label = row.Label, ReferenceRevision = row.ReferenceRevision, Source = row.Source };

    /// <summary>
    /// Collects stroke points in draw order; half is the clamp limit for every vertex passed
    /// through Stroke.
    /// </summary>
    private sealed class GeometryBuilder(double half)
    {
        /// <summary>
        /// Stamped onto each point as it is added, so it must be set before drawing; Build does
        /// this through FocusOf.
        /// </summary>
        public double DesignZMm { get; set; }
        private readonly List<Mm3dWizardTrialPoint> _points = [];

        public void Line(double x1, double y1, double x2, double y2, double s, int id) => Stroke([(x1, y1), (x2, y2)], s, id);
        /// <summary>
        /// Appends the contours read from the sample file as strokes, without clamping or duplicate
        /// removal. Each contour's first vertex starts a stroke.
        /// </summary>
        public void NativeSample(string objectName, double sideMm, double s, int id, string samplePath)
        {
            foreach (var vertices in Mm3dCalibrationSampleDocument.ReadContours(samplePath, objectName, sideMm))
            {
                if (vertices.Any(point => !double.IsFinite(point.Item1) || !double.IsFinite(point.Item2))) { throw new InvalidDataException("Native sample coordinates must be finite."); }
                if (_points.Count + vertices.Length > MaximumPoints) { throw new InvalidDataException("The trial exceeds the shared CC3D point budget."); }
                for (var i = 0; i < vertices.Length; i++) { _points.Add(new Mm3dWizardTrialPoint(vertices[i].Item1, vertices[i].Item2, s, id, i == 0, DesignZMm)); }
            }
        }

        /// <summary>
        /// Clamps each vertex into the field and drops any vertex within 1e-12 Manhattan distance
        /// of the previous kept one. A stroke left with fewer than two vertices is skipped
        /// silently; for example, with half 50 a line from (60, 0) to (80, 0) collapses to (50, 0)
        /// and is dropped.
        /// </summary>
        private void Stroke(IEnumerable<(double X, double Y)> vertices, double s, int id)
        {
            var clipped = new List<(double X, double Y)>();
            foreach (var vertex in vertices)
            {
                if (!double.IsFinite(vertex.X) || !double.IsFinite(vertex.Y)) { throw new InvalidDataException("Trial geometry overflow."); }
                var point = (Math.Clamp(vertex.X, -half, half), Math.Clamp(vertex.Y, -half, half));
                if (clipped.Count == 0 || Math.Abs(point.Item1 - clipped[^1].X) + Math.Abs(point.Item2 - clipped[^1].Y) > 1e-12) { clipped.Add(point); }
            }
            if (clipped.Count < 2) { return; }
            // The budget is checked before anything is added, so a failing stroke adds no points.
            if (_points.Count + clipped.Count > MaximumPoints) { throw new InvalidDataException("The trial exceeds the shared CC3D point budget."); }
            for (var i = 0; i < clipped.Count; i++) { _points.Add(new Mm3dWizardTrialPoint(clipped[i].X, clipped[i].Y, s, id, i == 0, DesignZMm)); }
        }
        public void Cross(double x, double y, double size, double s, int id) { Line(x - size / 2, y, x + size / 2, y, s, id); Line(x, y - size / 2, x, y + size / 2, s, id); }
        public void DirectionLetters(double rx, double ry, double gap, double s, int id)
        {
            // Bounded vector letters avoid adding a font dependency while preserving clear A/B/C/D direction
            // identity.
            var height = Math.Min(Math.Min(rx, ry) * .08, gap * .55); var width = height * .65; var inset = height * .3;
            void Letter(char letter, double x, double y)
            {
                // Letter vertices are given in a unit box and scaled by width and height from (x,
                // y), which is the letter's lower-left corner.
                void S(params (double X, double Y)[] vertices) => Stroke(vertices.Select(p => (x + p.X * width, y + p.Y * height)), s, id);
                switch (letter) {
                    case 'A': S((0, 0), (.5, 1), (1, 0)); S((.25, .5), (.75, .5)); break;
                    case 'B': S((0, 0), (0, 1), (.65, 1), (1, .8), (.65, .5), (0, .5)); S((.65, .5), (1, .2), (.65, 0), (0, 0)); break;
                    case 'C': S((1, .85), (.7, 1), (.25, 1), (0, .75), (0, .25), (.25, 0), (.7, 0), (1, .15)); break;
                    case 'D': S((0, 0), (0, 1), (.5, 1), (1, .75), (1, .25), (.5, 0), (0, 0)); break;
                }
            }
            // A sits inside the +X edge, B below the +Y edge, C inside the -X edge and D above the
            // -Y edge, matching the +X, +Y, -X and -Y labels in the proportional description.
            Letter('A', rx - inset - width, inset); Letter('B', inset, ry - inset - height); Letter('C', -rx + inset, inset); Letter('D', inset, -ry + inset);
        }
        /// <summary>
        /// The repeated first vertex closes the outline into four segments.
        /// </summary>
        public void Rectangle(double xmin, double ymin, double xmax, double ymax, double s, int id) => Stroke([(xmin, ymin), (xmax, ymin), (xmax, ymax), (xmin, ymax), (xmin, ymin)], s, id);
        public void Circle(double x, double y, double radius, double s, int id)
        {
            Positive(radius, "Focus ring radius");
            // 64..8192 points with approximately 0.25 mm arc spacing, rounded up to a multiple of four,
            // plus a duplicated closing vertex.
            var count = (int)Math.Clamp(Math.Ceiling(2 * Math.PI * radius / .25), 64, 8192);
            count = (count + 3) / 4 * 4;
            var points = new List<(double X, double Y)>();
            for (var i = 0; i < count; i++) { var a = 2 * Math.PI * i / count; points.Add((x + radius * Math.Cos(a), y + radius * Math.Sin(a))); }
            points.Add(points[0]);
            Stroke(points, s, id);
        }
        public void FilledDisc(double x, double y, double radius, double spacing, double s, int id)
        {
            // Hatch lines run upward from -radius by spacing, and the last is held at +radius. For
            // example, radius 1 and spacing 0.3 give count 7 and eight lines, the last at y = 1
            // instead of 1.1. Alternating directions make each line start on the side where the
            // previous one ended.
            var count = Math.Ceiling(2 * radius / spacing);
            if (count > 20000) { throw new InvalidDataException("The point fill would contain too many hatch lines."); }
            for (var i = 0; i <= (int)count; i++)
            {
                var yy = Math.Min(radius, -radius + i * spacing);
                var xx = Math.Sqrt(Math.Max(0, radius * radius - yy * yy));
                if (i % 2 == 0) Line(x - xx, y + yy, x + xx, y + yy, s, id); else Line(x + xx, y + yy, x - xx, y + yy, s, id);
            }
        }
        public void Number(int number, double x, double y, double height, double s, int id)
        {
            // Each character advances 0.75 height and is 0.55 height wide. The position is clamped
            // so the whole label fits inside the field, and Math.Max keeps the upper limit from
            // falling below -half when the label is wider than the field.
            var text = number.ToString(CultureInfo.InvariantCulture); var w = height * .55; var advance = height * .75;
            x = Math.Clamp(x, -half, Math.Max(-half, half - text.Length * advance)); y = Math.Clamp(y, -half, Math.Max(-half, half - height));
            // Seven-segment style keeps marker labels useful without adding an external font dependency.
            string[] digits = ["abcdef", "bc", "abged", "abgcd", "fgbc", "afgcd", "afgecd", "abc", "abcdefg", "abfgcd"];
            foreach (var c in text)
            {
                // Segment letters follow the seven-segment layout: a is the top, b and c the right
                // side, d the bottom, e and f the left side, and g the middle; a minus sign draws
                // only g.
                var encoded = c == '-' ? "g" : digits[c - '0'];
                foreach (var segment in encoded)
                {
                    switch (segment)
                    {
                        case 'a': Line(x, y + height, x + w, y + height, s, id); break;
                        case 'b': Line(x + w, y + height, x + w, y + height / 2, s, id); break;
                        case 'c': Line(x + w, y + height / 2, x + w, y, s, id); break;
                        case 'd': Line(x, y, x + w, y, s, id); break;
                        case 'e': Line(x, y, x, y + height / 2, s, id); break;
                        case 'f': Line(x, y + height / 2, x, y + height, s, id); break;
                        case 'g': Line(x, y + height / 2, x + w, y + height / 2, s, id); break;
                    }
                }
                x += advance;
            }
        }
        /// <summary>
        /// An empty list means every stroke was clipped away or nothing was drawn, so the plan is
        /// refused; otherwise the list is returned as a read-only view.
        /// </summary>
        public IReadOnlyList<Mm3dWizardTrialPoint> Finish() { if (_points.Count == 0) throw new InvalidDataException("The selected pattern contains no markable segments."); return _points.AsReadOnly(); }
    }
}
