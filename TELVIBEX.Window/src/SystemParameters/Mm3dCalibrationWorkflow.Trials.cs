/*
 * Builds the trial plans the calibration wizard marks, checks them and starts their runs.
 * BuildTrial validates stage inputs, then snapshots the state and its digest. It picks the
 * correction table and span, obtains points with a per-row focus value, and composes the XY
 * transform and an optional native home return. The plan goes to _issuedPlan and its inputs to
 * _trialBinding. VerifyTrial accepts a plan only while it is that exact object and the state
 * digest is unchanged, and every entry point below goes through it, directly or via Run.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using TELVIBEX.Core.Laser.Calibration;
using Mm3dCalibrationText = TELVIBEX.Resources.Localization.CalibrationText;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol;

namespace TELVIBEX.Window.SystemParameters
{
    internal sealed partial class Mm3dCalibrationWorkflow : IMm3dCalibrationWizardBackend
    {
        public Mm3dWizardTrialPlan BuildTrial(Mm3dWizardStage stage, Mm3dCalibrationWizardState s)
        {
            // Check receives whether the stage precedes PlaneFocus. Baseline has no trial of its
            // own, and RequirePrevious runs before any stage-specific validation.
            Check(s, stage < Mm3dWizardStage.PlaneFocus);
            ValidateBarrelGridInputs(s);
            if (stage == Mm3dWizardStage.Baseline) throw new InvalidOperationException("Confirm the baseline before a trial.");
            RequirePrevious(stage, s);
            // Grid focus steps (the Xy stage, Grid method and ZSteps pattern) address each point
            // through STF/CFG focus. Both measured files must therefore exist before a plan is
            // built.
            var gridFocusSteps = stage == Mm3dWizardStage.Xy && s.Method == Mm3dWizardMethod.Grid
                && s.Trial.Pattern == Mm3dWizardPattern.ZSteps;
            if (gridFocusSteps && (_stf == null || _cfg == null))
                throw new InvalidOperationException("Grid focus steps require a measured STF/CFG focus mapping; millimetres cannot be sent as raw S.");
            // Every stage up to Xy is measured at test Z 0, so any other test Z is rejected here.
            if (stage <= Mm3dWizardStage.Xy && s.Trial.TestZMm != 0)
                throw new InvalidOperationException("Precision range and XY measurements use reference Z = 0. " +
                    "Use height calibration or independent validation for other Z positions.");
            if (stage == Mm3dWizardStage.Validation) ValidateTargets(stage, s);
            if (stage == Mm3dWizardStage.PlaneFocus && s.SparsePlaneFit) ValidateTargets(stage, s);
            var uniformPlane = stage == Mm3dWizardStage.PlaneFocus
                && s.Trial.PlaneScope == Mm3dPlaneTrialScope.AllUniform;
            // A native plane curve covers every directional plane. It also covers factory-geometry
            // planes that are neither sparse fits nor local probes and whose scope is AllUniform
            // or Current.
            var nativePlaneCurve = stage == Mm3dWizardStage.PlaneFocus
                && (IsDirectionalPlane(s)
                    || (s.NativeFactoryGeometry && !s.SparsePlaneFit && !s.Trial.PlaneLocalProbe
                        && s.Trial.PlaneScope is Mm3dPlaneTrialScope.AllUniform or Mm3dPlaneTrialScope.Current));
            // Physical verification is a directional plane limited to one row, either by the
            // Current scope or, when no scope is set, by SelectedOnly.
            var physicalPlaneVerification = nativePlaneCurve && IsDirectionalPlane(s)
                && (s.Trial.PlaneScope == Mm3dPlaneTrialScope.Current
                    || (s.Trial.PlaneScope == null && s.Trial.SelectedOnly));
            var directionalBasisZ = 0d;
            Mm3dDirectionalFocusRuntimeMapping directionalMapping = null;
            if (stage == Mm3dWizardStage.PlaneFocus && s.Trial.PlaneScope.HasValue)
            {
                if (!Enum.IsDefined(typeof(Mm3dPlaneTrialScope), s.Trial.PlaneScope.Value))
                    throw new InvalidOperationException(Mm3dCalibrationText.T("PlaneTrialScopeInvalid"));
                // Without a native curve, a uniform plane's S goes straight into the focus value,
                // so it must be a finite whole number: 12.0 passes, while 12.5 and NaN throw.
                if (uniformPlane && !nativePlaneCurve
                    && (!double.IsFinite(s.Trial.PlaneUniformS)
                        || s.Trial.PlaneUniformS != Math.Truncate(s.Trial.PlaneUniformS)))
                    throw new InvalidOperationException(Mm3dCalibrationText.T("PlaneUniformSInvalid"));
            }
            // A reference probe marks the Height stage before the reference is measured. A start
            // probe marks the first point of a native height sequence after the reference is
            // measured and before any height row exists.
            var referenceProbe = stage == Mm3dWizardStage.Height && !s.HeightReferenceMeasured;
            var startProbe = stage == Mm3dWizardStage.Height
                && s.NativeHeightSequence && s.HeightReferenceMeasured && s.HeightRows.Count == 0;
            Mm3dStfV3Row? startRow = null;
            if (startProbe)
            {
                // The start Z must lie within ZMinMm..ZMaxMm. Its STF row is interpolated from the
                // accepted height baseline, or else parsed from the original STF source; an
                // original without a focus mapping throws.
                if (!double.IsFinite(s.NativeHeightStartZ)
                    || s.NativeHeightStartZ < s.ZMinMm || s.NativeHeightStartZ > s.ZMaxMm)
                    throw new InvalidDataException("Choose a start inside the measured height range.");
                var table = _heightBase ?? (_original?.HasFocusMapping == true
                    ? Mm3dStfV3Parser.Parse(_sources[_original.StfPath])
                    : throw new InvalidOperationException("The working STF is unavailable."));
                startRow = Mm3dHeightCalibrationSession.InterpolateOriginal(table, s.NativeHeightStartZ);
            }
            // referenceSignal stays null unless one of the two probes applies, and the focus
            // callback reads it only in those cases.
            var referenceSignal = referenceProbe
                ? ReferenceFocusSignal(s)
                : startRow?.FocusS;
            // The digest is taken from the JSON copy and its bytes before the copy's SelectedOnly,
            // field and K are altered. It therefore reflects the live state at this moment.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(s,
                Mm3dTrialSnapshotJsonContext.Default.Mm3dCalibrationWizardState);
            var copy = JsonSerializer.Deserialize(bytes,
                Mm3dTrialSnapshotJsonContext.Default.Mm3dCalibrationWizardState);
            var digest = TrialSnapshotDigest(copy, stage, bytes);
            if (stage == Mm3dWizardStage.PlaneFocus && s.Trial.PlaneScope.HasValue)
                copy.Trial.SelectedOnly = s.Trial.PlaneScope == Mm3dPlaneTrialScope.Current;
            // After Xy the plane table is used, or else FocusXyCor. Up to Xy the candidate XY
            // table is used only while its stamp matches the current state, and the basis table
            // otherwise.
            var xy = stage > Mm3dWizardStage.Xy ? _planeCor ?? FocusXyCor : _xyCor != null && _xyStamp == Stamp(Mm3dWizardStage.Xy, s) ? _xyCor : _xyBase;
            if (xy == null) throw new InvalidOperationException("Compute the XY correction first.");
            var correctedFocusTarget = s.NativeOutputKEdited && _focusXy != null;
            // Span example: a Range trial with FieldMm 100 and K 0.5 gets 200. An edited output K
            // with a focus snapshot, and every stage from PlaneFocus on, take the focus domain
            // span; the rest take the XY domain span.
            var span = correctedFocusTarget ? GetFocusDomain(s).AddressSpanMm
                : stage == Mm3dWizardStage.Range ? s.FieldMm / s.K
                : stage >= Mm3dWizardStage.PlaneFocus ? GetFocusDomain(s).AddressSpanMm : Domain(s).AddressSpanMm;
            // The copy takes the snapshot's field and K so the pattern uses the values the focus
            // table was computed under.
            if (_focusXy != null && (stage >= Mm3dWizardStage.PlaneFocus || correctedFocusTarget))
            {
                copy.FieldMm = _focusXy.FieldMm; copy.K = _focusXy.K;
            }
            Mm3dWizardMeasurementRow[] rows;
            if (stage == Mm3dWizardStage.Range)
            {
                // K must be a multiple of 1/32 from 1/32 to 1: 0.5 gives 16 and passes, while 0.3
                // gives 9.6 and throws.
                if (!double.IsFinite(s.K) || s.K < 0.03125 || s.K > 1 || Math.Abs(s.K * 32 - Math.Round(s.K * 32)) > 1e-9)
                    throw new InvalidOperationException("Select a supported discrete K before pre-marking.");
                copy.CenterLineCommandMm = s.FieldMm;
                // Four corner rows at half the field: i = 0..3 give signs (-,-), (+,-), (-,+),
                // (+,+), so FieldMm 100 yields targets at ±50 mm.
                rows = Enumerable.Range(0, 4).Select(i => new Mm3dWizardMeasurementRow { Id = i, Selected = true, TargetX = (i % 2 == 0 ? -1 : 1) * s.FieldMm / 2, TargetY = (i / 2 == 0 ? -1 : 1) * s.FieldMm / 2 }).ToArray();
            }
            else if (referenceProbe || startProbe)
            {
                if (s.Trial.Pattern == Mm3dWizardPattern.ZSteps)
                    throw new InvalidOperationException("A reference endpoint probe uses one explicit Focus S. Height Z-step search requires the measured STF baseline first.");
                // A probe replaces the copy's height rows with one selected row at Z 0, or at the
                // start Z, and forces the Focus substep. That also keeps the XyScale transform
                // below from ever applying to probes.
                copy.CurrentHeightLayerIndex = 0;
                copy.HeightSubstep = Mm3dWizardHeightSubstep.Focus;
                copy.HeightRows =
                [
                    new Mm3dWizardMeasurementRow
                    {
                        Id = 0, Selected = true,
                        TargetZ = startProbe ? s.NativeHeightStartZ : 0,
                    },
                ];
                rows = [.. copy.HeightRows];
            }
            else rows = Rows(stage, copy).ToArray();
            copy.CalibrationSpanMm = span;
            if (stage == Mm3dWizardStage.Height)
                copy.CenterLineCommandMm = Mm3dHeightGuide.ScaleFrameSide(s);
            if (nativePlaneCurve)
            {
                // A native curve needs plane rows of the current measurement revision. Its
                // correction table then comes from the directional mapping, from the directional
                // plane builder, or from a plane session fed every row's Focus S.
                RequireRowsRevision(s.PlaneRows, MeasurementRevision(stage, s));
                ValidateTargets(stage, s);
                if (physicalPlaneVerification)
                {
                    var selected = s.PlaneRows.Single(row => row.Selected);
                    var displayedSession = CreateDirectionalPlane(s, true);
                    // The basis Z is the selected row's Focus S minus the S the displayed
                    // directional session gives that row. Single throws unless exactly one row is
                    // selected and exactly one sample carries its index.
                    directionalBasisZ = Required(selected.FocusS, "selected Focus S")
                        - displayedSession.Samples.Single(sample => sample.Index == selected.Id).FocusS;
                    directionalMapping = Mm3dDirectionalFocusRuntimeMapping.Create(FocusXyCor, directionalBasisZ, span);
                    xy = directionalMapping.ClearFocusCor();
                }
                else if (IsDirectionalPlane(s))
                {
                    xy = BuildDirectionalPlaneCor(s, false);
                }
                else
                {
                    var selectedSession = CreatePlane(s);
                    foreach (var row in s.PlaneRows)
                        selectedSession.SetFocusS(row.Id, Required(row.FocusS, "plane Focus S"));
                    xy = selectedSession.BuildCor(FocusXyCor);
                }
            }
            else if (stage == Mm3dWizardStage.PlaneFocus || referenceProbe)
            {
                // Other plane trials and the reference probe work on a clone, so the stored table
                // keeps its bytes while four bytes at offset cell * 12 + 8 are zeroed in each of
                // 4225 cells.
                xy = (byte[])xy.Clone();
                for (var cell = 0; cell < 4225; cell++) Array.Clear(xy, cell * 12 + 8, 4);
            }
            var plan = Mm3dCalibrationPatternBuilder.Build(stage, copy, rows, row =>
            {
                if (stage == Mm3dWizardStage.PlaneFocus)
                {
                    if (s.Trial.TestZMm != 0)
                        throw new InvalidOperationException("Plane focus is calibrated at reference Z = 0. Use height calibration for other Z positions.");
                    if (nativePlaneCurve) return 0;
                    // Plane value example: an STF centre S of 1200.7 truncates to 1200 and a row S
                    // of -35.9 truncates to -35, giving 1165. Without an STF the centre is 0, and
                    // sparse fits reject sums outside the short range.
                    var originalCenter = _stf == null ? 0
                        : Math.Truncate(Mm3dHeightCalibrationSession.InterpolateOriginal(
                            Mm3dStfV3Parser.Parse(_stf), 0).FocusS);
                    if (!uniformPlane
                        && (row.FocusS == null || !double.IsFinite(row.FocusS.Value)))
                        throw new InvalidDataException(string.Format(CultureInfo.CurrentCulture,
                            Mm3dCalibrationText.T("PlaneRowSRequired"), row.PositionLabel));
                    var value = originalCenter
                        + Math.Truncate(uniformPlane ? s.Trial.PlaneUniformS : row.FocusS!.Value);
                    if (s.SparsePlaneFit && value is < short.MinValue or > short.MaxValue)
                        throw new InvalidDataException("Reference plus spatial focus S exceeds the controller range.");
                    return value;
                }
                if (stage == Mm3dWizardStage.Height)
                {
                    if (referenceProbe || startProbe) return referenceSignal!.Value;
                    // Probes return the reference or start S. Other height rows return the
                    // baseline S at the row's Z plus its compensation, which needs a height plan
                    // for the current configuration that is past its mechanical-position step.
                    if (_height == null || _heightConfiguration != HeightConfiguration(s))
                        throw new InvalidOperationException("Create the measured height plan.");
                    if (_height.Stage == Mm3dHeightCalibrationStage.MechanicalPosition)
                        throw new InvalidOperationException("Confirm this mechanical height before a focus or scale trial.");
                    EnsureCurrentHeightRowPosition(s);
                    return Mm3dHeightCalibrationSession.InterpolateOriginal(_heightBase, row.TargetZ).FocusS
                        + Required(row.FocusCompensationS, "trial focus compensation S");
                }
                // Other stages interpolate the STF at the row's Z for Validation and grid focus
                // steps, and at the test Z otherwise. Without an STF only Z 0 is allowed, and it
                // yields 0.
                var z = stage == Mm3dWizardStage.Validation || gridFocusSteps ? row.TargetZ : s.Trial.TestZMm;
                if (_stf == null) { if (z != 0) throw new InvalidOperationException("No measured STF is available for nonzero-height validation."); return 0; }
                var table = Mm3dStfV3Parser.Parse(_stf);
                var interpolated = Mm3dHeightCalibrationSession.InterpolateOriginal(table, z);
                return interpolated.FocusS;
            });
            // The live state must still digest to the snapshot value after the builder has run;
            // otherwise the plan is refused.
            if (digest != TrialSnapshotDigest(s, stage)) throw new InvalidOperationException("校正样档已修改，请重新试打。");
            var guidePoints = plan.Points;
            // Directional verification refines the guide points. Each point is mapped through the
            // lens affine when an original lens exists, and through the focus mapping and its
            // critical fractions.
            if (directionalMapping != null)
            {
                var affine = _original == null ? null
                    : new Mm3dLensAffineTransform(Mm3dLensGeometry.FromLens(_original.Lens));
                guidePoints = RefineDirectionalTrial(plan.Points, span,
                    point => affine?.MapPointMm(point.X, point.Y) ?? (point.X, point.Y),
                    directionalMapping.Map, directionalMapping.GetCriticalFractions);
            }
            // Continuous marking at shared endpoints applies only to native-DAC Range plans.
            // Return focus preparation applies where native geometry applies and the stage is
            // Range, Xy or PlaneFocus. The role key labels xy with the same stamp test that chose
            // it.
            var trial = new Mm3dWizardTrialPlan([.. guidePoints], plan.Description, stage,
                s.Revision, s.BaselineRevision)
            {
                CoordinateSpanMm = span,
                NativeMm3dDac = plan.NativeMm3dDac,
                NativeContinuousMarkAtSharedEndpoints = plan.NativeMm3dDac && stage == Mm3dWizardStage.Range,
                NativeReturnFocusPreparation = Mm3dNativePatternGeometry.Applies(stage, copy)
                    && stage is Mm3dWizardStage.Range or Mm3dWizardStage.Xy
                        or Mm3dWizardStage.PlaneFocus,
                NativeStartProbe = startProbe,
                CorrectionSha256 = Mm3dCorGrid.Parse(xy).SourceSha256,
                CorrectionRoleKey = stage == Mm3dWizardStage.PlaneFocus || referenceProbe
                    ? "GuideTemporaryFocusTable"
                    : stage <= Mm3dWizardStage.Xy
                        ? _xyCor != null && _xyStamp == Stamp(Mm3dWizardStage.Xy, s)
                            ? "GuideCandidateTable" : "GuideBasisTable"
                        : "GuideCombinedTable",
            };
            // The transform assignments below run in order and later ones win; identity applies
            // when none matches.
            Func<Mm3dWizardTrialPoint, (double, double, double)> transform =
                p => (p.X, p.Y, p.Z);
            // Factory geometry up to Xy applies the STF row at Z 0 with zero Z factors. Grid focus
            // steps instead use each point's design Z with the validated CFG factors.
            if (stage <= Mm3dWizardStage.Xy && s.NativeFactoryGeometry && _stf != null
                && !gridFocusSteps)
            {
                var reference = Mm3dHeightCalibrationSession.InterpolateOriginal(
                    Mm3dStfV3Parser.Parse(_stf), 0);
                transform = p => ApplyStfXy(p, reference, 0, 0);
            }
            if (gridFocusSteps)
            {
                var table = Mm3dStfV3Parser.Parse(_stf);
                var config = Mm3dFocusConfigParser.Parse(_cfg);
                config.ValidateStfTable(table);
                transform = p => ApplyStfXy(p,
                    Mm3dHeightCalibrationSession.InterpolateOriginal(table, p.DesignZMm),
                    config.XZFactor, config.YZFactor);
            }
            // Validation takes its Z factors from the height configuration when height is enabled.
            // Otherwise it uses the original focus config, or 0.
            if (stage == Mm3dWizardStage.Validation && _stf != null)
            {
                var table = Mm3dStfV3Parser.Parse(_stf);
                var xz = s.EnableHeight ? _height.Configuration.XZFactor : _original?.FocusConfig?.XZFactor ?? 0;
                var yz = s.EnableHeight ? _height.Configuration.YZFactor : _original?.FocusConfig?.YZFactor ?? 0;
                transform = p => ApplyStfXy(p, Mm3dHeightCalibrationSession.InterpolateOriginal(table, p.DesignZMm), xz, yz);
            }
            if (startProbe)
                transform = p => ApplyStfXy(p, startRow!.Value, copy.XZFactor, copy.YZFactor);
            if (stage == Mm3dWizardStage.Height && !referenceProbe && !startProbe
                && copy.HeightSubstep != Mm3dWizardHeightSubstep.XyScale)
            {
                var acceptedHeightTable = _heightBase;
                transform = p => ApplyStfXy(p,
                    Mm3dHeightCalibrationSession.InterpolateOriginal(acceptedHeightTable, p.DesignZMm),
                    copy.XZFactor, copy.YZFactor);
            }
            if (stage == Mm3dWizardStage.Height && copy.HeightSubstep == Mm3dWizardHeightSubstep.XyScale)
            {
                var row = copy.HeightRows.Single(r => r.Id == _height.CurrentIndex);
                var reference = Mm3dHeightCalibrationSession.InterpolateOriginal(_heightBase, row.TargetZ);
                var sxp = reference.ScaleXPositive * Required(row.ValueA, "+X multiplier");
                var syp = reference.ScaleYPositive * Required(row.ValueB, "+Y multiplier");
                var sxn = reference.ScaleXNegative * Required(row.ValueC, "-X multiplier");
                var syn = reference.ScaleYNegative * Required(row.ValueD, "-Y multiplier");
                var ox = reference.OffsetX + Required(row.OffsetXmm, "X offset");
                var oy = reference.OffsetY + Required(row.OffsetYmm, "Y offset");
                // XyScale example: a reference ScaleXPositive of 1.0 times ValueA 1.02 gives 1.02,
                // so X 20 at XZFactor 0 maps to 20.4 plus the combined X offset. All four
                // multipliers and both offsets must be present.
                transform = p => (p.X * (p.X >= 0 ? sxp : sxn) * (1 + copy.XZFactor * row.TargetZ) + ox, p.Y * (p.Y >= 0 ? syp : syn) * (1 + copy.YZFactor * row.TargetZ) + oy, p.Z);
            }
            // sourceTransform keeps the pre-affine mapping for native sampling, while transform
            // gains the lens affine on X and Y with Z unchanged.
            var sourceTransform = transform;
            Mm3dLensAffineTransform affineTransform = null;
            if (_original != null)
            {
                var affine = affineTransform = new Mm3dLensAffineTransform(Mm3dLensGeometry.FromLens(_original.Lens));
                var beforeAffine = transform;
                transform = point =>
                {
                    var mm = beforeAffine(point); var scanner = affine.MapPointMm(mm.Item1, mm.Item2);
                    return (scanner.Item1, scanner.Item2, mm.Item3);
                };
            }
            // With a directional mapping, both transforms take Z from the mapping at the final
            // scanner XY, and the sampling transform keeps the basis XY.
            if (directionalMapping != null)
            {
                var mappedTransform = transform;
                var basisTransform = sourceTransform;
                transform = point =>
                {
                    var mapped = mappedTransform(point);
                    return (mapped.Item1, mapped.Item2,
                        (double)directionalMapping.Map(mapped.Item1, mapped.Item2));
                };
                sourceTransform = point =>
                {
                    var basis = basisTransform(point);
                    var final = mappedTransform(point);
                    return (basis.Item1, basis.Item2, (double)directionalMapping.Map(final.Item1, final.Item2));
                };
            }
            (double X, double Y, double Z)? homeReturn = null;
            // Only native-DAC plans get a home return. Its table is none for native plane curves
            // and reference probes, the height baseline or STF for Height, and the STF otherwise.
            // Its focus S is the reference signal for a reference probe and 0 otherwise.
            if (trial.NativeMm3dDac)
            {
                var deviceTable = (nativePlaneCurve || referenceProbe) ? null
                    : stage == Mm3dWizardStage.Height
                        ? _heightBase ?? (_stf == null ? null : Mm3dStfV3Parser.Parse(_stf))
                    : _stf == null ? null : Mm3dStfV3Parser.Parse(_stf);
                var config = _cfg == null ? null : Mm3dFocusConfigParser.Parse(_cfg);
                var xz = stage == Mm3dWizardStage.Height ? copy.XZFactor : config?.XZFactor ?? 0;
                var yz = stage == Mm3dWizardStage.Height ? copy.YZFactor : config?.YZFactor ?? 0;
                var returnFocusS = referenceProbe ? referenceSignal!.Value : 0;
                homeReturn = Mm3dNativeReturnMapping.Map(copy.Trial.NativeHomeXmm,
                    copy.Trial.NativeHomeYmm, copy.Trial.NativeHomeZmm,
                    deviceTable, xz, yz, returnFocusS, affineTransform);
                if (directionalMapping != null && homeReturn is { } returnTarget)
                    homeReturn = (returnTarget.X, returnTarget.Y,
                        (double)directionalMapping.Map(returnTarget.X, returnTarget.Y));
            }
            // The binding holds its own clone of xy, detached from whichever stored table array xy
            // may still be.
            _issuedPlan = trial;
            _trialBinding = new TrialBinding(digest, (byte[])xy.Clone(), span, transform,
                sourceTransform, homeReturn);
            return trial;
        }
        /// <summary>
        /// Each axis is scaled by the positive or negative STF scale according to its sign and
        /// stretched by 1 + factor × design Z; the offset is then added, and Z passes through.
        /// Example: X 10, scale 1.01, XZ 0.001, design Z 5 and offset 0.2 give 10 × 1.01 × 1.005 +
        /// 0.2 = 10.3505.
        /// </summary>
        private static (double X, double Y, double Z) ApplyStfXy(Mm3dWizardTrialPoint p, Mm3dStfV3Row row, double xz, double yz) =>
            (p.X * (p.X >= 0 ? row.ScaleXPositive : row.ScaleXNegative) * (1 + xz * p.DesignZMm) + row.OffsetX,
             p.Y * (p.Y >= 0 ? row.ScaleYPositive : row.ScaleYNegative) * (1 + yz * p.DesignZMm) + row.OffsetY, p.Z);
        public void ExportPattern(string path, Mm3dWizardTrialPlan plan, Mm3dCalibrationWizardState state)
        { VerifyTrial(plan, state); Mm3dCalibrationPatternBuilder.Export(path, plan); }
        private void VerifyTrial(Mm3dWizardTrialPlan plan, Mm3dCalibrationWizardState state)
        {
            Check(state, true);
            // Native manual height runs re-ensure the current row position, except for start
            // probes, before the identity and digest test.
            if (plan?.Stage == Mm3dWizardStage.Height && !plan.NativeStartProbe
                && state.HeightReferenceMeasured && (_height?.NativeManualSequence ?? false))
                EnsureCurrentHeightRowPosition(state);
            if (!ReferenceEquals(plan, _issuedPlan) || _trialBinding == null
                || _trialBinding.InputHash != TrialSnapshotDigest(state, plan.Stage))
                throw new InvalidOperationException("The trial pattern or calibration revision changed. Rebuild its preview before execution.");
        }
        /// <summary>
        /// Previews run without laser authorization.
        /// </summary>
        public Task PreviewAsync(Mm3dWizardTrialPlan plan, Mm3dCalibrationWizardState state, CancellationToken ct) =>
            Run(plan, state, true, false, ct);
        public Task RunTrialAsync(Mm3dWizardTrialPlan plan, Mm3dCalibrationWizardState state, bool explicitLaserAuthorization, CancellationToken ct) =>
            Run(plan, state, false, explicitLaserAuthorization, ct);
        /// <summary>
        /// Saves the trial dialog's pattern into the state's trial settings and its measurement
        /// inputs into the state; an issued trial plan no longer matches afterwards.
        /// </summary>
        public void SaveTrial(Mm3dCalibrationWizardState state, Mm3dWizardTrialDraft draft, Mm3dWizardMeasurementSupport support)
        {
            ArgumentNullException.ThrowIfNull(state);
            ArgumentNullException.ThrowIfNull(draft);
            ArgumentNullException.ThrowIfNull(support);
            var trial = state.Trial;
            trial.Pattern = draft.Pattern;
            trial.FeatureSizeMm = draft.FeatureSizeMm;
            trial.FillSpacingMm = draft.FillSpacingMm;
            trial.FocusHalfCount = draft.FocusHalfCount;
            trial.GridZLineSpacingMm = draft.GridZLineSpacingMm;
            trial.GridZLineHeightMm = draft.GridZLineHeightMm;
            trial.ShowPointNumbers = draft.ShowPointNumbers;
            state.HeightCoordinateSteps = support.HeightCoordinateSteps;
        }
        public Task RunRepeatedTrialAsync(Mm3dWizardTrialPlan plan, Mm3dCalibrationWizardState state,
            Mm3dAutoMarkOptions options, Action<long> completed, CancellationToken token,
            Func<Mm3dWizardTrialPlan> refresh = null)
        {
            // Native automatic height sequences that have rows and an acknowledged start run copy
            // by copy through the trial sequence, each as an authorized real run. From the second
            // copy on, refresh may replace the captured plan, and a null result keeps the previous
            // plan. All other cases go to Run with authorization set, plus the options, callback
            // and refresh.
            if (state.NativeAutomaticZ && state.NativeHeightSequence
                && plan.Stage == Mm3dWizardStage.Height && state.HeightRows.Count > 0
                && state.NativeHeightStartAcknowledged)
                return Mm3dCalibrationTrialSequence.RunAsync((copy, ct) =>
                {
                    if (copy > 0 && refresh != null) plan = refresh() ?? plan;
                    return RunTrialAsync(plan, state, true, ct);
                }, options,
                    completed, token);
            return Run(plan, state, false, true, token, options, completed, refresh);
        }
    }
}
