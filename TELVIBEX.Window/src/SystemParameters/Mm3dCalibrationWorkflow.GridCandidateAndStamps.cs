/*
 * Turns the wizard's interpolation and method choices into grid algorithms and revision tags. It
 * builds the fingerprint objects ("stamps") that record which settings and measurement rows a
 * stage was accepted with. RequirePrevious recomputes those stamps through Stamp and compares them
 * with the ones stored in _accepted, so editing an earlier setting blocks later stages.
 * InvalidateFrom drops accepted stages from a given stage onward and resets the COR buffers and
 * visual input tied to them. GenerateRows checks the earlier stages, invalidates, and then builds
 * the row template each stage is measured against.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Interaction;

namespace TELVIBEX.Window.SystemParameters;

internal sealed partial class Mm3dCalibrationWorkflow : IMm3dCalibrationWizardBackend
{
    /// <summary>
    /// A one-to-one mapping; any value outside the three named cases, such as an integer cast to
    /// the enum, throws instead of falling back to a default.
    /// </summary>
    internal static Mm3dGridAlgorithm GridAlgorithm(Mm3dWizardInterpolation value)
        => value switch
        {
            Mm3dWizardInterpolation.BiLinear => Mm3dGridAlgorithm.BiLinear,
            Mm3dWizardInterpolation.BiSpline => Mm3dGridAlgorithm.BiSpline,
            Mm3dWizardInterpolation.Polynomial => Mm3dGridAlgorithm.Polynomial,
            _ => throw new InvalidDataException("Unknown grid calibration algorithm.")
        };
    /// <summary>
    /// Both paths start from the current _xyBase and the domain. Polynomial uses its own builder,
    /// which also receives the native-geometry flag and the inverse of BarrelGridXyOnly; the other
    /// interpolations use the generic grid builder with the mapped algorithm.
    /// </summary>
    private Mm3dFullFieldCalibrationResult BuildGridInverseCandidate(Mm3dCalibrationWizardState state, Mm3dGridCalibrationSample[] samples)
        => state.Interpolation == Mm3dWizardInterpolation.Polynomial
            ? Mm3dFullFieldCalibration.BuildPolynomialGrid(_xyBase, Domain(state), state.GridSize, samples,
                state.NativeFactoryGeometry, !state.BarrelGridXyOnly)
            : Mm3dFullFieldCalibration.BuildGrid(_xyBase, Domain(state), state.GridSize, samples,
                GridAlgorithm(state.Interpolation));

    /// <summary>
    /// Unlike GridAlgorithm, Polynomial maps to BiSpline here, so focus adjustment only ever uses
    /// BiLinear or BiSpline.
    /// </summary>
    private static Mm3dGridAlgorithm FocusAdjustmentAlgorithm(Mm3dWizardInterpolation value)
        => value switch
        {
            Mm3dWizardInterpolation.BiLinear => Mm3dGridAlgorithm.BiLinear,
            Mm3dWizardInterpolation.BiSpline or Mm3dWizardInterpolation.Polynomial => Mm3dGridAlgorithm.BiSpline,
            _ => throw new InvalidDataException("Unknown grid calibration algorithm.")
        };

    /// <summary>
    /// The checks run in priority order: ExistingXyForFocus wins even when DirectProportional is
    /// also set.
    /// </summary>
    private static string ProportionalAlgorithmRevision(Mm3dCalibrationWizardState s)
        => s.ExistingXyForFocus ? "RETAINED_XY_FOR_FOCUS/1"
            : s.DirectProportional ? "PROPORTIONAL_MEASURED_INVERSE/1"
            : "ELCALIB.GENSCALE.CLASSIC/1";

    private static object XyStamp(Mm3dCalibrationWizardState s)
    {
        // The rows come from whichever table the chosen method fills (proportional or grid). A
        // null visual basis becomes an empty string rather than a hash.
        var measurement = new
        {
            s.RingCount,
            s.GridSize,
            s.Interpolation,
            s.XyInputKind,
            s.VisualInputPath,
            s.VisualSourceHash,
            s.VisualReferenceRevision,
            s.VisualUnboundBaselineReviewed,
            visualBasis = s.VisualBasisCor is null ? "" : Hash(s.VisualBasisCor),
            rows = (s.Method == Mm3dWizardMethod.Proportional ? s.ProportionalRows : s.GridRows)
                .Select(RowData).ToArray()
        };
        // The branches are tested in priority order, and each returns a differently shaped object,
        // so the path taken becomes part of the stamped value along with the settings that only
        // that path uses.
        if (s.ExistingXyForFocus) return new { measurement, existingXyForFocus = true };
        if (s.SparseXyFit)
            return new
            {
                measurement,
                algorithm = "SPARSE_XY_QUADRATIC_RADIAL_QR/1",
                s.ValidationToleranceMm
            };
        if (s.Method == Mm3dWizardMethod.Grid && s.Interpolation == Mm3dWizardInterpolation.Polynomial)
            return new
            {
                measurement,
                algorithm = PolynomialWorkflowRevision,
                s.UsePhotoGridInverse,
                s.BarrelGridXyOnly
            };
        if (s.UsePhotoGridInverse)
            return new { measurement, algorithm = PhotoGridRevision };
        // Only manual proportional input with DirectProportional gets an extra algorithm tag;
        // every other combination stamps the bare measurement object.
        return s.Method == Mm3dWizardMethod.Proportional && s.XyInputKind == Mm3dWizardXyInputKind.Manual && s.DirectProportional
            ? new { measurement, algorithm = "PROPORTIONAL_MEASURED_INVERSE/1" }
            : (object)measurement;
    }
    private static object PlaneStamp(Mm3dCalibrationWizardState s)
    {
        var rows = s.PlaneRows.Select(RowData).ToArray();
        // Directional focus takes precedence over the sparse fit, and the sparse fit over
        // ring-based planes.
        if (IsDirectionalPlane(s)) return new { s.EnablePlaneFocus, s.RetainBaselinePlaneFocus, rows, directional = DirectionalPlaneStamp(s) };
        if (s.SparsePlaneFit) return new
        {
            s.EnablePlaneFocus,
            s.RetainBaselinePlaneFocus,
            rows,
            algorithm = "SPARSE_FOCUS_QUADRATIC_QR/1",
            s.FocusFitToleranceS
        };
        // A ring count of 0 means CreatePlane derives the count itself, so the field is left out
        // of the stamp in that case.
        if (s.PlaneRingCount == 0) return new { s.EnablePlaneFocus, s.RetainBaselinePlaneFocus, rows };
        return new { s.EnablePlaneFocus, s.RetainBaselinePlaneFocus, s.PlaneRingCount, rows };
    }
    private static string HeightConfiguration(Mm3dCalibrationWizardState s)
    {
        // This gathers every height reference setting, so changing any of them changes the digest
        // that CommitHeightStep and RevisitHeightPosition compare against.
        var completeResponse = new
        {
            s.HeightMode,
            s.CustomNaturePosition,
            s.Z0Mm,
            s.ZMinMm,
            s.ZMaxMm,
            s.SMin,
            s.SMax,
            s.ZStepMm,
            s.HeightStartFromMinimum,
            s.WorkingDistanceMm,
            s.XZFactor,
            s.YZFactor,
            s.HeightReferenceMeasured,
            s.UseExistingHeightBaseline
        };
        var numericConfiguration = Digest(completeResponse);
        // Without the native sequence the plain digest is returned, so non-native configurations
        // are unaffected by the native-only fields.
        if (!s.NativeHeightSequence)
            return numericConfiguration;
        var nativeConfiguration = Digest(new
        {
            legacy = completeResponse,
            s.NativeHeightSequence,
            s.NativeHeightStartZ
        });
        // Automatic Z wraps the native digest once more, giving each combination of native options
        // a distinct value.
        return s.NativeAutomaticZ
            ? Digest(new { value = nativeConfiguration, s.NativeAutomaticZ })
            : nativeConfiguration;
    }
    private void RequirePrevious(Mm3dWizardStage stage, Mm3dCalibrationWizardState s)
    {
        // When a focus XY basis is loaded, it is validated first, and the Range and Xy stages are
        // not required to carry their own accepted stamps from PlaneFocus onward.
        if (stage >= Mm3dWizardStage.PlaneFocus && _focusXy is not null) ValidateFocusXy(_focusXy, s);
        // Walks every stage value below the requested one, for example Range, Xy and PlaneFocus
        // before Height. Each must have a stored stamp equal to a freshly computed one, so any
        // later edit to its inputs makes this throw.
        for (int i = 0; i < (int)stage; i++)
        {
            if (_focusXy is not null && stage >= Mm3dWizardStage.PlaneFocus &&
                (Mm3dWizardStage)i <= Mm3dWizardStage.Xy) continue;
            if (!_accepted.TryGetValue((Mm3dWizardStage)i, out string expected) ||
                expected != Stamp((Mm3dWizardStage)i, s))
                throw new InvalidOperationException("Complete or recheck the preceding calibration stages first.");
        }
    }
    public void InvalidateFrom(Mm3dWizardStage stage, Mm3dCalibrationWizardState s)
    {
        // Returns without changes while an operation is running, so nothing is invalidated
        // mid-operation.
        if (_busy) return;
        ClearGridTrialPreparation();
        // The keys are copied with ToArray before removal, because the dictionary cannot be
        // modified while it is being enumerated.
        foreach (var key in _accepted.Keys.Where(key => key >= stage).ToArray()) _accepted.Remove(key);
        s.CompletedStages.RemoveAll(key => key >= stage);
        s.Revision++;
        _validationPassed = false;
        _issuedPlan = null;
        // At Range or earlier, the XY base is reset to a copy of the baseline COR. At Range
        // itself, native factory geometry keeps the current base. Visual input is cleared either
        // way.
        if (stage <= Mm3dWizardStage.Range)
        {
            if (stage < Mm3dWizardStage.Range || !s.NativeFactoryGeometry)
                _xyBase = (byte[])_baseCor.Clone();
            _xyCor = _planeCor = null;
            _xyStamp = null;
            s.XyInputKind = Mm3dWizardXyInputKind.Manual;
            s.VisualBasisCor = null;
            s.VisualInputPath = s.VisualSourceHash = s.VisualReferenceRevision = s.VisualSummary = "";
            s.VisualSourceFiles.Clear();
            s.VisualUnboundBaselineReviewed = false;
        }
        if (stage < Mm3dWizardStage.Range)
        {
            _acceptedXy = _basisXy = _focusXy = null;
            _xyDomainRecoveryError = null;
            _outputKCfg = _outputKStf = null;
            _outputKOnly = false;
        }
        // Anything up to Xy also discards the plane COR, because it was built on top of the XY
        // result.
        if (stage <= Mm3dWizardStage.Xy) _planeCor = null;
    }
    public void GenerateRows(Mm3dWizardStage stage, Mm3dCalibrationWizardState s)
    {
        Check(s, stage < Mm3dWizardStage.Xy);
        if (stage == Mm3dWizardStage.Xy)
        {
            RequirePrevious(stage, s);
            // If an XY result was computed for the current stamp, it becomes the new base before
            // the reset. Generating XY rows again therefore continues from the last result instead
            // of the baseline.
            if (_xyCor is not null && _xyStamp == Stamp(stage, s))
            {
                PromoteXyBasis(s);
                _xyBase = (byte[])_xyCor.Clone();
            }
            s.ExistingXyForFocus = false; _xyCor = _planeCor = null; _xyStamp = null;
            s.UsePhotoGridInverse = false;
            s.PhotoMeasurementEvidence = null;
            s.XyInputKind = Mm3dWizardXyInputKind.Manual;
            s.VisualInputPath = s.VisualSourceHash = s.VisualReferenceRevision =
                s.VisualSummary = "";
            s.VisualBasisCor = null;
            s.VisualSourceFiles.Clear();
            s.VisualUnboundBaselineReviewed = false;
            InvalidateFrom(stage, s);
            // The revision is taken after the promotion and invalidation, so it hashes the new
            // _xyBase.
            string reference = MeasurementRevision(stage, s);
            var d = Domain(s);
            if (s.Method == Mm3dWizardMethod.Proportional)
            {
                d.ValidateRingCount(s.RingCount);
                // Ring i targets span·i/(2·RingCount) along X; with span 100 and 4 rings the
                // targets are 12.5, 25, 37.5 and 50, so the last ring sits at half the span.
                s.ProportionalRows = new(Enumerable.Range(1, s.RingCount).Select(i => new Mm3dWizardMeasurementRow
                {
                    Id = i,
                    Label = $"A/B/C/D {i}",
                    TargetX = d.CalibrationSpanMm * i / (2 * s.RingCount),
                    ReferenceRevision = reference
                }));
            }
            else
            {
                s.GridRows = new(d.CreateGridTargets(s.GridSize).Select(p => new Mm3dWizardMeasurementRow
                {
                    Id = p.Index,
                    Label = p.Index.ToString(),
                    TargetX = p.MeasuredXmm,
                    TargetY = p.MeasuredYmm,
                    ReferenceRevision = reference
                }));
            }
        }
        else if (stage == Mm3dWizardStage.PlaneFocus)
        {
            RequirePrevious(stage, s); InvalidateFrom(stage, s);
            // Three templates are possible. Directional rows come from the directional session.
            // Sparse rows use ids below 9 as FitPoint and the rest as CheckPoint, a split that
            // ValidateTargets enforces. Ring rows use radii from CreatePlane.
            s.PlaneRows = IsDirectionalPlane(s)
                ? new ObservableCollection<Mm3dWizardMeasurementRow>(CreateDirectionalRows(s))
                : s.SparsePlaneFit
                    ? new(Mm3dSparseFocusFit.Positions(GetFocusDomain(s).WorkingFieldMm).Select(p =>
                        new Mm3dWizardMeasurementRow
                        {
                            Id = p.Item1,
                            Label = p.Item1 < 9 ? "FitPoint" : "CheckPoint",
                            TargetX = p.Item2,
                            TargetY = p.Item3,
                            ReferenceRevision = MeasurementRevision(stage, s)
                        }))
                : new(CreatePlane(s).Samples.Select(p => new Mm3dWizardMeasurementRow
                {
                    Id = p.Index,
                    Label = p.Kind.ToString(),
                    TargetX = p.RadiusMm,
                    ReferenceRevision = MeasurementRevision(stage, s)
                }));
            // The filter is the same for every row: directional planes get no initial focus here,
            // and all other rows are seeded and marked as InitialFocus.
            foreach (var row in s.PlaneRows.Where(_ => !IsDirectionalPlane(s)))
            {
                row.FocusS = s.NativeFactoryGeometry && !s.SparsePlaneFit
                    ? InitialNativePlaneFocusS(s, row)
                    : InitialPlaneFocusS(s, row);
                row.Source = "InitialFocus";
            }
            // Saved plane drafts are reapplied only to ring-based templates, never to sparse ones.
            if (!s.SparsePlaneFit) RestoreMatchingPlaneDraft(s);
        }
        else if (stage == Mm3dWizardStage.Height)
        {
            RequirePrevious(stage, s); InvalidateFrom(stage, s);
            InitializeHeight(s);
            // One row per planned layer, seeded with neutral values: multipliers of 1, zero
            // offsets and zero focus compensation.
            s.HeightRows = new(_height.Layers.Select((p, i) => new Mm3dWizardMeasurementRow
            {
                Id = i,
                Label = "Z " + p.TargetZMm.ToString("G6", CultureInfo.InvariantCulture),
                TargetZ = p.TargetZMm,
                FocusCompensationS = 0,
                ValueA = 1,
                ValueB = 1,
                ValueC = 1,
                ValueD = 1,
                OffsetXmm = 0,
                OffsetYmm = 0,
                ReferenceRevision = MeasurementRevision(stage, s)
            }));
            SyncHeight(s);
        }
        else if (stage == Mm3dWizardStage.Validation)
        {
            RequirePrevious(stage, s); InvalidateFrom(stage, s);
            string revision = MeasurementRevision(stage, s);
            double half = GetFocusDomain(s).WorkingFieldMm;
            // A 4×4 grid: x = half·((i%4+0.5)/4−0.5), so columns fall at −0.375, −0.125, 0.125 and
            // 0.375 times WorkingFieldMm, and rows do the same with i/4. Every point uses the
            // trial's test Z.
            s.ValidationRows = new(Enumerable.Range(0, 16).Select(i => new Mm3dWizardMeasurementRow
            {
                Id = i + 1,
                Label = "V" + (i + 1),
                TargetX = half * ((i % 4 + .5) / 4 - .5),
                TargetY = half * ((i / 4 + .5) / 4 - .5),
                TargetZ = s.Trial.TestZMm,
                ReferenceRevision = revision
            }));
        }
    }
}
