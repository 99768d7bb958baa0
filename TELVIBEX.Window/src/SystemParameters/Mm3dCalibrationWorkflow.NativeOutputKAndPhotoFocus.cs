/*
 * Carries the native lens calibration through three linked jobs: repeating XY rounds, applying a
 * changed output K to the XY focus snapshots, and building and adopting photo focus trials for one
 * plane-focus row. The shared focus snapshots (_focusXy, _acceptedXy, _basisXy), correction byte
 * tables and the _accepted stage stamps tie them together. A stage counts as accepted only while
 * its stored stamp still equals a fresh Stamp of the state. Changing K or the domain removes
 * acceptance from Xy onward and drops the issued plan and trial binding. A photo trial is built
 * first, and its sample can be adopted only once its definition hash is recorded as completed.
 */
namespace TELVIBEX.Window.SystemParameters;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TELVIBEX.Core.Laser.Calibration;

/// <summary>
/// Application adapter for the impossible-by-construction XY/plane/STF/CFG workflow.
/// All calibration math remains in TELVIBEX.Core.Laser.Calibration.
/// </summary>
internal sealed partial class Mm3dCalibrationWorkflow : IMm3dCalibrationWizardBackend
{
    /// <summary>
    /// Starts another XY round. With retainCandidate, the saved XY correction becomes the new base.
    /// Without it, the accepted and focus snapshots are dropped and the existing base is reused.
    /// </summary>
    public void PrepareNativeXyRound(Mm3dCalibrationWizardState state, bool retainCandidate)
    {
        Check(state);
        if (!state.NativeFactoryGeometry) throw new InvalidOperationException("This transition belongs to the native calibration sequence.");
        if (retainCandidate)
        {
            // The candidate must have been saved under the current state: a stamp taken before any
            // later edit no longer matches.
            if (_xyCor is null || _xyStamp != Stamp(Mm3dWizardStage.Xy, state))
                throw new InvalidOperationException("Save the current measurements before starting the next native round.");
            PromoteXyBasis(state);
            _xyBase = (byte[])_xyCor.Clone();
            // A round that was measured over a shorter span than the field widens to the full
            // field. The old short measurement is kept as the previous input, and the centre-line
            // readings are cleared so they are measured again. Range is stamped again because the
            // span change would otherwise leave its stamp stale.
            if (!state.BarrelGridXyOnly && state.CalibrationSpanMm < state.FieldMm)
            {
                state.NativePreviousShorterInputMm = state.CenterLineMeasuredShortMm ?? state.CalibrationSpanMm;
                state.CalibrationSpanMm = state.FieldMm;
                state.CenterLineMeasuredXmm = state.CenterLineMeasuredYmm = state.CenterLineMeasuredShortMm = null;
                state.CenterLineTrialMeasured = false;
                _accepted[Mm3dWizardStage.Range] = Stamp(Mm3dWizardStage.Range, state);
            }
        }
        else
        {
            _acceptedXy = _focusXy = null;
        }
        // GenerateRows runs while no XY candidate is set. Only afterwards is a fresh copy of the
        // base installed as the accepted Xy candidate.
        _xyCor = null; _xyStamp = null;
        GenerateRows(Mm3dWizardStage.Xy, state);
        _xyCor = (byte[])_xyBase.Clone(); _xyStamp = Stamp(Mm3dWizardStage.Xy, state); _accepted[Mm3dWizardStage.Xy] = _xyStamp;
        // CompletedStages is rebuilt from the acceptance map in stage order, so it matches
        // _accepted exactly.
        state.CompletedStages = _accepted.Keys.OrderBy(s => s).ToList();
    }

    /// <summary>
    /// Returns a digest that identifies the output-K result: the focus snapshot's revision, field,
    /// K and spans, plus hashes of the XY table and of any height tables. Returns null when output
    /// K was not edited, when there is no focus snapshot, or when no XY table exists.
    /// </summary>
    public string GetAcceptedNativeOutputKRevision(Mm3dCalibrationWizardState state)
    {
        bool IsAccepted(Mm3dWizardStage stage) => _accepted.TryGetValue(stage, out var stamp) && stamp == Stamp(stage, state);
        if (state?.NativeOutputKEdited != true || _focusXy is null) return null;
        // The plane-focus table counts only while its PlaneFocus acceptance stamp is current;
        // otherwise the focus XY correction is digested.
        bool hasXyCandidate = _planeCor is not null && IsAccepted(Mm3dWizardStage.PlaneFocus);
        byte[] xy = hasXyCandidate ? _planeCor : FocusXyCor;
        if (xy is null) return null;
        bool heightIsAccepted = hasXyCandidate && state.EnableHeight && IsAccepted(Mm3dWizardStage.Height);
        bool heightIsUnchanged = state.NativeHeightWorkingAccepted && _stf is not null && _cfg is not null;
        byte[] stf = null, cfg = null;
        // Height tables are chosen in priority order. The live STF/CFG are used when height is
        // accepted on top of the plane candidate or the working height is unchanged. Next come the
        // copies frozen by ApplyNativeOutputK. Last are the original sources, whose config is
        // first passed through AcceptedNativeFocusConfig.
        if (heightIsAccepted || heightIsUnchanged) { stf = _stf; cfg = _cfg; }
        else if (_outputKStf is not null && _outputKCfg is not null) { stf = _outputKStf; cfg = _outputKCfg; }
        else if (_original?.HasFocusMapping == true)
        {
            stf = _sources[_original.StfPath];
            cfg = AcceptedNativeFocusConfig(state, _sources[_original.FocusConfigPath]);
        }
        return Digest(new
        {
            _focusXy.BaselineRevision, _focusXy.FieldMm, _focusXy.K,
            _focusXy.CalibrationSpanMm, _focusXy.AddressSpanMm,
            cor = Hash(xy), stf = stf is null ? null : Hash(stf), cfg = cfg is null ? null : Hash(cfg)
        });
    }

    /// <summary>
    /// Applies the state's K and field to the XY basis. The basis is taken from the first available
    /// of the focus, accepted, basis and loaded snapshots. The span never shrinks below the basis's
    /// calibration span, e.g. field 80 with basis span 100 keeps 100.
    /// </summary>
    public void ApplyNativeOutputK(Mm3dCalibrationWizardState state)
    {
        Check(state, false);
        if (!state.NativeFactoryGeometry) throw new InvalidOperationException("Global K belongs to the native lens workflow.");
        RequireRecoveredXyDomain();
        FocusXySnapshot basis = _focusXy ?? _acceptedXy ?? _basisXy ?? LoadedXy(state);
        ValidateFocusXy(basis, state);
        double span = Math.Max(state.FieldMm, basis.CalibrationSpanMm);
        var domain = new Mm3dCalibrationDomain(state.FieldMm, state.K, span);

        // The deep copy through JSON gets the basis K back. Height and plane-focus stamps can then
        // be checked as they were before the K change, since a stamp taken from the edited state
        // would never match.
        Mm3dCalibrationWizardState reviewed = JsonSerializer.Deserialize<Mm3dCalibrationWizardState>(
            JsonSerializer.Serialize(state, TrialSnapshotJson), TrialSnapshotJson);
        reviewed.K = basis.K;
        // Height tables accepted under the old K are frozen as output-K copies.
        // GetAcceptedNativeOutputKRevision can then still include them after Height acceptance is
        // removed below.
        if (_stf is not null && _cfg is not null &&
            (state.NativeHeightWorkingAccepted ||
             (_accepted.TryGetValue(Mm3dWizardStage.Height, out var heightStamp) && heightStamp == Stamp(Mm3dWizardStage.Height, reviewed))))
        {
            _outputKStf = (byte[])_stf.Clone();
            _outputKCfg = (byte[])_cfg.Clone();
        }
        FocusXySnapshot outputBasis = CloneXy(basis);
        if (_planeCor is not null && _accepted.TryGetValue(Mm3dWizardStage.PlaneFocus, out var planeStamp) &&
            planeStamp == Stamp(Mm3dWizardStage.PlaneFocus, reviewed))
            outputBasis.Cor = (byte[])_planeCor.Clone();
        // The new snapshot takes over the domain and grid settings of the state. The XY base and
        // candidate are reset to its correction, with no stamp.
        outputBasis.FieldMm = state.FieldMm; outputBasis.K = state.K;
        outputBasis.CalibrationSpanMm = span; outputBasis.AddressSpanMm = domain.AddressSpanMm;
        outputBasis.RingCount = state.RingCount; outputBasis.GridSize = state.GridSize; outputBasis.Method = state.Method;
        _basisXy = outputBasis; _acceptedXy = null;
        _focusXy = CloneXy(outputBasis);
        _xyBase = (byte[])outputBasis.Cor.Clone(); _xyCor = (byte[])outputBasis.Cor.Clone(); _xyStamp = null;
        // Acceptance is removed for Xy and every stage ordered after it, both in the map and in
        // CompletedStages.
        foreach (var key in _accepted.Keys.Where(key => key >= Mm3dWizardStage.Xy).ToArray())
            _accepted.Remove(key);
        state.CompletedStages.RemoveAll(key => key >= Mm3dWizardStage.Xy);
        RetirePlaneRows(state);
        state.NativeOutputKEdited = true;
        state.ExistingXyForFocus = true;
        state.Revision++; _outputKOnly = true;
        _issuedPlan = null; _trialBinding = null; _validationPassed = false;
    }

    /// <summary>
    /// Runs before saving when output K was edited. If no snapshot exists or its K differs from the
    /// state, the whole output-K step is reapplied instead.
    /// </summary>
    public void PrepareNativeOutputKForSave(Mm3dCalibrationWizardState state)
    {
        if (!state.NativeOutputKEdited) return;
        Check(state, false);
        RequireRecoveredXyDomain();
        FocusXySnapshot output = _focusXy ?? _acceptedXy ?? _basisXy;
        if (output is null || output.K != state.K)
        {
            ApplyNativeOutputK(state); return;
        }
        ValidateFocusXy(output, state);
        // A shorter-than-field XY completion rewrites the same already output-mapped
        // command; widening its declared calibration domain is not a new mapping.
        if (output.CalibrationSpanMm < output.FieldMm)
        {
            double span = output.FieldMm;
            foreach (FocusXySnapshot snapshot in new[] { _focusXy, _acceptedXy, _basisXy })
            {
                if (snapshot is null || snapshot.K != output.K || snapshot.FieldMm != output.FieldMm || !SameRawXy(snapshot.Cor, output.Cor)) continue;
                snapshot.CalibrationSpanMm = span;
                snapshot.AddressSpanMm = span / snapshot.K;
            }
        }
        // Fills in a focus snapshot and an XY candidate when they are missing, so the save has
        // both.
        if (_focusXy is null) _focusXy = CloneXy(output);
        if (_xyCor is null) _xyCor = (byte[])output.Cor.Clone();
    }

    /// <summary>
    /// After a range is accepted in output-K mode, every existing snapshot is aligned to the
    /// state's domain. Output-K-only mode then ends, and plane rows and any issued plan are
    /// discarded.
    /// </summary>
    private void AcceptNativeOutputRange(Mm3dCalibrationWizardState state)
    {
        if (!state.NativeOutputKEdited) return;
        Mm3dCalibrationDomain domain = Domain(state);
        foreach (FocusXySnapshot snapshot in new[] { _focusXy, _acceptedXy, _basisXy })
        {
            if (snapshot is null) continue;
            snapshot.FieldMm = state.FieldMm;
            snapshot.K = state.K;
            snapshot.CalibrationSpanMm = domain.CalibrationSpanMm;
            snapshot.AddressSpanMm = domain.AddressSpanMm;
        }
        RetirePlaneRows(state);
        _outputKOnly = false;
        _issuedPlan = null;
        _trialBinding = null;
    }

    /// <summary>
    /// Round-trips the state through JSON and clears the pending photo task before digesting.
    /// Storing or clearing that task therefore does not change the hash that a trial records.
    /// </summary>
    private static string PhotoFocusStateHash(Mm3dCalibrationWizardState state)
    {
        var comparable = JsonSerializer.Deserialize<Mm3dCalibrationWizardState>(
            JsonSerializer.Serialize(state));
        comparable.PendingPhotoFocusTask = null;
        return Digest(comparable);
    }

    /// <summary>
    /// Returns the row a photo trial may target. Plane focus must be enabled and accepted in
    /// sequence, the trial Z must be exactly 0, and the requested row must be the only selected
    /// plane row.
    /// </summary>
    private Mm3dWizardMeasurementRow PhotoFocusRow(Mm3dCalibrationWizardState state, int rowId)
    {
        Check(state);
        RequirePrevious(Mm3dWizardStage.PlaneFocus, state);
        if (!state.EnablePlaneFocus || state.Trial.TestZMm != 0d)
            throw new InvalidOperationException("Photo focus requires plane-focus adjustment at design Z = 0.");
        var row = state.PlaneRows.SingleOrDefault(item => item.Id == rowId);
        if (row is null || !row.Selected || state.PlaneRows.Count(item => item.Selected) != 1)
            throw new InvalidOperationException("Select exactly the current plane-focus row before preparing or adopting a photo trial.");
        ValidateTargets(Mm3dWizardStage.PlaneFocus, state);
        return row;
    }

    /// <summary>
    /// Accepts only finite whole numbers within signed 16-bit range and never clamps, e.g. 12.5 or
    /// 40000 throws.
    /// </summary>
    private static int PhotoFocusSignal(double value, string name)
    {
        if (!double.IsFinite(value) || value != Math.Truncate(value) ||
            value < short.MinValue || value > short.MaxValue)
        {
            throw new InvalidDataException(name + " must be a signed-16 integer S; out-of-range search levels are never clamped.");
        }
        return (int)value;
    }

    /// <summary>
    /// Proposes trial options whose centre S is the row's stored compensation if present. Otherwise
    /// it is the value read from the focus XY table at the row's position. The remaining options
    /// get fixed defaults.
    /// </summary>
    public PhotoFocusTrialOptions GetPhotoFocusTrialOptions(Mm3dCalibrationWizardState state, int rowId)
    {
        Mm3dWizardMeasurementRow row = PhotoFocusRow(state, rowId);
        int currentS = 0;
        if (row.FocusS is not null)
        {
            currentS = PhotoFocusSignal(row.FocusS.Value, "Existing plane compensation");
        }
        else if (FocusXyCor is not null)
        {
            // A Corner row uses TargetX / √2 on both axes, e.g. TargetX 50 gives about 35.36 mm
            // for x and y.
            double xMm = row.Label == "Corner" ? row.TargetX / Math.Sqrt(2) : row.TargetX;
            double yMm = row.Label == "Corner" ? row.TargetX / Math.Sqrt(2) : row.TargetY;
            double span = GetFocusDomain(state).AddressSpanMm;
            // Millimetres map to table coordinates as mm × 65536 / address span, truncated and
            // clamped. With a span of 100, 25 mm gives 16384 and 60 mm clamps to 32767.
            short Coordinate(double mm) => (short)Math.Clamp(Math.Truncate(mm * 65536d / span), short.MinValue, short.MaxValue);
            Mm3dCorGrid.Parse(FocusXyCor).Apply3D(Coordinate(xMm), Coordinate(yMm), 0, out currentS);
        }
        int step = 100; bool stfStep = false;
        // The optional focus-step table suggests the search step from its S spacing
        // near Z = 0; otherwise the conservative 100 S fallback is used.
        if (_stf is not null && double.IsFinite(state.FocusSearchStepMm) && state.FocusSearchStepMm > 0.0)
        {
            Mm3dStfV3Table stf = Mm3dStfV3Parser.Parse(_stf);
            double min = stf.Rows.Min(row => row.Z), max = stf.Rows.Max(row => row.Z);
            // One nominal step is taken towards positive Z if the table reaches above 0, otherwise
            // towards negative Z, and is capped by the table's extent. With Z from -2 to 3 and a
            // step of 0.5, the S difference between Z 0.5 and Z 0 is used.
            double oneNominalStep = max > 0.0 ? Math.Min(max, state.FocusSearchStepMm)
                : (min < 0.0 ? Math.Max(min, -state.FocusSearchStepMm) : 0.0);
            if (oneNominalStep != 0.0)
            {
                double originalSpacing = Math.Abs(Mm3dHeightCalibrationSession.InterpolateOriginal(stf, oneNominalStep).FocusS -
                    Mm3dHeightCalibrationSession.InterpolateOriginal(stf, 0.0).FocusS);
                // Spacing below 1 S or beyond the signed-16 range is ignored, leaving the 100 S
                // fallback.
                if (double.IsFinite(originalSpacing) && originalSpacing >= 1.0 && originalSpacing <= short.MaxValue)
                {
                    step = Math.Max(1, (int)Math.Round(originalSpacing));
                    stfStep = true;
                }
            }
        }
        return new((int)currentS, step, 3, 12.0, 4.0) { StepIsStfSuggestion = stfStep };
    }

    /// <summary>
    /// Reads the row's interpolated S at Z = 0 from the focus XY table, or uses 0 without a table.
    /// The result is clamped so that reference plus S stays within signed 16 bits; with a reference
    /// of 1000 the range is -32768 to 31767.
    /// </summary>
    private int InitialPlaneFocusS(Mm3dCalibrationWizardState state, Mm3dWizardMeasurementRow row)
    {
        int z0 = 0;
        if (FocusXyCor is not null)
        {
            double xMm = row.Label == "Corner" ? row.TargetX / Math.Sqrt(2) : row.TargetX;
            double yMm = row.Label == "Corner" ? row.TargetX / Math.Sqrt(2) : row.TargetY;
            double span = GetFocusDomain(state).AddressSpanMm;
            short Coordinate(double mm) => (short)Math.Clamp(Math.Truncate(mm * 65536d / span), short.MinValue, short.MaxValue);
            Mm3dCorGrid.Parse(FocusXyCor).Apply3D(Coordinate(xMm), Coordinate(yMm), 0, out z0);
        }
        double reference = ReferenceFocusS();
        return (int)Math.Clamp(z0, Math.Max(short.MinValue, short.MinValue - reference),
            Math.Min(short.MaxValue, short.MaxValue - reference));
    }

    /// <summary>
    /// Builds the tuning range for one row. The centre from the trial options must already fit the
    /// same signed-16 limits around the reference, and the step is clamped to 1–1000.
    /// </summary>
    public Mm3dPlaneFocusTuning GetPlaneFocusTuning(Mm3dCalibrationWizardState state, int rowId)
    {
        PhotoFocusTrialOptions options = GetPhotoFocusTrialOptions(state, rowId);
        double reference = ReferenceFocusS();
        int lower = (int)Math.Max(short.MinValue, short.MinValue - reference);
        int upper = (int)Math.Min(short.MaxValue, short.MaxValue - reference);
        if (options.CentreDeltaS < lower || options.CentreDeltaS > upper)
            throw new InvalidDataException("The reference plus plane compensation is outside the signed-16 focus range.");
        Mm3dWizardMeasurementRow currentRow = state.PlaneRows.Single(r => r.Id == rowId);
        int initial = options.CentreDeltaS;
        // An unconfirmed initial row starts from its interpolated focus plus the offset
        // measured at the nearest confirmed row.
        if (!currentRow.PositionConfirmed && currentRow.Source == "InitialFocus")
        {
            // The nearest neighbour is found by squared planar distance among confirmed rows that
            // have an S.
            Mm3dWizardMeasurementRow neighbour = state.PlaneRows
                .Where(r => r.PositionConfirmed && r.FocusS.HasValue)
                .MinBy(r => Math.Pow(r.TargetX - currentRow.TargetX, 2) + Math.Pow(r.TargetY - currentRow.TargetY, 2));
            if (neighbour is not null)
            {
                // With a neighbour at S 350 whose interpolated value is 300, the offset is 50, so
                // a current interpolated 280 starts at 330.
                double neighbourOffset = neighbour.FocusS.Value - InitialPlaneFocusS(state, neighbour);
                initial = (int)Math.Clamp(Math.Round(InitialPlaneFocusS(state, currentRow) + neighbourOffset), lower, upper);
            }
        }
        return new(initial, lower, upper, Math.Clamp(options.StepS, 1, 1000));
    }

    /// <summary>
    /// Adopts the operator's clearest sample from a completed trial. The choice is recorded as JSON
    /// evidence, and later stages are invalidated from PlaneFocus on.
    /// </summary>
    public void ApplyManualFocusChoice(Mm3dCalibrationWizardState state, PhotoFocusTrial trial, int sampleIndex)
    {
        VerifyPhotoFocus(state, trial);
        // The completed-definition hash is cleared whenever a trial is built, so only a trial
        // recorded as completed afterwards passes here.
        if (_photoFocusCompletedDefinition != trial.Metadata.DefinitionSha256)
            throw new InvalidOperationException("Choose from a successfully completed laser trial, not a preview or a cancelled trial.");
        PhotoFocusTrialSample sample = trial.Metadata.Samples.SingleOrDefault(s => s.Index == sampleIndex) ??
            throw new ArgumentOutOfRangeException(nameof(sampleIndex));
        Mm3dWizardMeasurementRow row = state.PlaneRows.Single(r => r.Id == trial.Metadata.RowId);
        state.PhotoFocusEvidence ??= [];
        state.PhotoFocusEvidence.Add(JsonSerializer.Serialize(new
        {
            Schema = "SOLROVIA.ManualFocusChoice/1",
            trial.Metadata.PlanId,
            trial.Metadata.DefinitionSha256,
            RowId = row.Id,
            sample.Index,
            sample.CompensationS,
            sample.ActualFocusS,
            Judgment = "OperatorSelectedClearestSample",
            RequiresOriginalPositionRemeasurement = true,
            PositionConfirmed = false
        }));
        // The chosen compensation becomes a draft; the original position still has to be confirmed.
        row.FocusS = sample.CompensationS;
        row.PositionConfirmed = false;
        row.Source = "ManualFocusDraft";
        // The pending task is cleared after evidence is added, so the saved state no longer offers
        // this trial.
        state.PendingPhotoFocusTask = null;
        InvalidateFrom(Mm3dWizardStage.PlaneFocus, state);
    }

    public PhotoFocusTrial BuildPhotoFocusTrial(Mm3dCalibrationWizardState state, int rowId, PhotoFocusTrialOptions options)
        => BuildPhotoFocusTrial(state, rowId, options, Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Builds a compact panel of 2 × HalfCount + 1 sample rows near the row, each drawn at its own
    /// absolute controller S. Building stores the trial, a pending task, the issued plan and a
    /// trial binding, and it resets any previous analysis and completion.
    /// </summary>
    private PhotoFocusTrial BuildPhotoFocusTrial(Mm3dCalibrationWizardState state, int rowId,
        PhotoFocusTrialOptions options, string planId)
    {
        ArgumentNullException.ThrowIfNull(options);
        Mm3dWizardMeasurementRow row = PhotoFocusRow(state, rowId);
        // HalfCount 1–7 gives 3–15 levels, always odd.
        if (options.HalfCount < 1 || options.HalfCount > 7 || options.StepS <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "Select 3 to 15 odd levels with a positive integer S step.");
        if (!double.IsFinite(options.PanelWidthMm) || !double.IsFinite(options.SamplePitchMm) ||
            options.PanelWidthMm < 6.0 || options.PanelWidthMm > 30.0 ||
            options.SamplePitchMm < 2.0 || options.SamplePitchMm > 10.0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The compact panel width must be 6–30 mm and its row pitch 2–10 mm.");
        }
        int sampleCount = 2 * options.HalfCount + 1;
        int? currentPlaneS = row.FocusS is null ? null : PhotoFocusSignal(row.FocusS.Value, "Current plane compensation");
        int referenceS = PhotoFocusSignal(ReferenceFocusS(), "Reference focus");
        double x = row.Label == "Corner" ? row.TargetX / Math.Sqrt(2) : row.TargetX;
        double y = row.Label == "Corner" ? row.TargetX / Math.Sqrt(2) : row.TargetY;
        // A Center row is always anchored at the origin.
        if (row.Label == "Center") { x = 0; y = 0; }
        double panelWidth = options.PanelWidthMm;
        // With seven samples at a 4 mm pitch the panel is 7 × 4 + 4 = 32 mm high. In a 100 mm
        // field it must fit within 2 × (50 − 0.5) = 99 mm.
        double panelHeight = sampleCount * options.SamplePitchMm + 4.0;
        double half = Math.Min(GetFocusDomain(state).WorkingFieldMm, GetFocusDomain(state).AddressSpanMm) / 2.0;
        double margin = 0.5;
        if (panelWidth > 2 * (half - margin) || panelHeight > 2 * (half - margin))
            throw new InvalidOperationException("The complete photo-focus panel does not fit this field.");
        // The panel is centred on the anchor, then shifted as needed so that it stays inside the
        // margin.
        var panel = new PhotoFocusWorldRect(
            Math.Clamp(x - panelWidth / 2.0, -half + margin, half - margin - panelWidth),
            Math.Clamp(y - panelHeight / 2.0, -half + margin, half - margin - panelHeight),
            panelWidth, panelHeight);

        var samples = new List<PhotoFocusTrialSample>();
        for (int i = 0; i < sampleCount; i++)
        {
            // Levels are spaced around the centre; a centre of 200, a step of 100 and HalfCount 3
            // give compensations from -100 to 500. Long arithmetic lets an overflow reach
            // PhotoFocusSignal and throw instead of wrapping.
            long delta = options.CentreDeltaS + ((long)i - options.HalfCount) * options.StepS;
            var compensation = PhotoFocusSignal(delta, "Sample compensation");
            var controller = PhotoFocusSignal(referenceS + delta, "Sample controller focus");
            // Each sample's region spans the middle 60% of the width and 48% of the pitch, centred
            // on its row. Rows count down from 2 mm below the panel top, so sample 1 is uppermost.
            var rect = new PhotoFocusWorldRect(panel.XMin + panelWidth * 0.3,
                panel.YMax - 2.0 - ((i + 0.5) * options.SamplePitchMm) - options.SamplePitchMm * 0.24,
                panelWidth * 0.6, options.SamplePitchMm * 0.48);
            samples.Add(new PhotoFocusTrialSample(i + 1, controller, compensation, rect));
        }
        // Equal controller S values would make samples indistinguishable in the trial and its
        // evidence.
        if (samples.Select(sample => sample.ActualFocusS).Distinct().Count() != sampleCount)
            throw new InvalidDataException("Every sample must have a distinct controller S.");

        // The trial draws from a clone of the focus XY table with a four-byte field zeroed in
        // every twelve-byte record. Its hash identifies that edited table, not the original.
        byte[] photoXy = (byte[])(FocusXyCor ?? throw new InvalidOperationException("Compute the current XY correction first.")).Clone();
        for (int i = 0; i < 4225; i++) Array.Clear(photoXy, i * 12 + 8, 4);
        string photoXyHash = Mm3dCorGrid.Parse(photoXy).SourceSha256;
        string stateHash = PhotoFocusStateHash(state);
        string sourceRevision = SourceRevision();
        var points = new List<Mm3dWizardTrialPoint>();
        // The frame and panel label are drawn at the middle sample's controller S, which is
        // reference plus centre delta.
        int referenceDisplayS = samples[options.HalfCount].ActualFocusS;
        void Mark(double x1, double y1, double x2, double y2, int focus, int id)
        {
            // A line is split into at least 4 steps, plus roughly one step per fill spacing of
            // length. Example: 12 mm at 0.1 mm pitch gives 121 steps and 122 points, endpoints
            // included.
            double pitch = state.Trial.FillSpacingMm;
            int steps = Math.Max(4, (int)Math.Ceiling(Math.Sqrt(
                Math.Pow((x2 - x1) / pitch, 2) + Math.Pow((y2 - y1) / pitch, 2)) + 0.5));
            for (int step = 0; step <= steps; step++)
            {
                double a = step / (double)steps;
                // As in every plane-focus plan, Z carries the absolute controller S; each line is
                // one stroke.
                points.Add(new(x1 + (x2 - x1) * a, y1 + (y2 - y1) * a, focus, id + 1, step == 0, 0)
                { Label = nameof(Mm3dWizardStage.PlaneFocus) });
            }
        }
        Mark(panel.XMin, panel.YMin, panel.XMax, panel.YMin, referenceDisplayS, 0);
        Mark(panel.XMax, panel.YMin, panel.XMax, panel.YMax, referenceDisplayS, 0);
        Mark(panel.XMax, panel.YMax, panel.XMin, panel.YMax, referenceDisplayS, 0);
        Mark(panel.XMin, panel.YMax, panel.XMin, panel.YMin, referenceDisplayS, 0);
        // Each sample gets six evenly spaced vertical scan lines that overshoot its region by 0.07
        // pitch at both ends. Its index is drawn beside them in seven-segment digits.
        foreach (PhotoFocusTrialSample sample in samples)
        {
            PhotoFocusWorldRect rect = sample.RoiRect;
            const double scanLineInsetMm = 0.07;
            for (int i = 0; i < 6; i++)
            {
                double lineX = rect.XMin + (i + 1) * rect.Width / 7.0;
                Mark(lineX, rect.YMin - options.SamplePitchMm * scanLineInsetMm,
                    lineX, rect.YMax + options.SamplePitchMm * scanLineInsetMm, sample.ActualFocusS, sample.Index);
            }
            DrawPhotoFocusNumber(sample.Index, panel.XMin + panelWidth * 0.07, rect.YMin,
                Math.Min(1.4, Math.Min(rect.Height, panelWidth * 0.16)), sample.ActualFocusS, sample.Index, Mark);
        }
        DrawPhotoFocusNumber(1, panel.XMin + panelWidth * 0.07, panel.YMax - 1.6, 1.0,
            referenceDisplayS, 0, Mark);
        // The definition hash binds the plan id, row, anchor, reference, options, frame, samples,
        // drawn points and table hashes. A completed trial is matched against this hash.
        string definition = Digest(new
        {
            planId, rowId, anchorX = x, anchorY = y, reference = referenceS, originalDelta = currentPlaneS,
            sourceHash = sourceRevision, stateHash, corHash = photoXyHash, options,
            frame = panel, samples, pointHash = Digest(points), xyHash = Hash(FocusXyCor)
        });
        var metadata = new PhotoFocusTrialMetadata(planId, rowId, x, y, referenceS, currentPlaneS,
            _stf is not null, sourceRevision, stateHash, photoXyHash, definition, panel, options, samples);
        var plan = new Mm3dWizardTrialPlan(Array.AsReadOnly(points.ToArray()),
            "Photo focus: " + sampleCount + " optical S levels in a compact neighbouring area; adopt only a candidate and recheck at the original position.",
            Mm3dWizardStage.PlaneFocus, state.Revision, state.BaselineRevision)
        {
            CoordinateSpanMm = GetFocusDomain(state).AddressSpanMm,
            CorrectionSha256 = photoXyHash,
            CorrectionRoleKey = "GuideTemporaryFocusTable"
        };
        // The state hash above was taken before the task is stored here; PhotoFocusStateHash
        // ignores that field, so the two stay comparable.
        _photoFocusTrial = new(plan, metadata);
        _photoFocusAnalysis = null; _photoFocusCompletedDefinition = null;
        _photoFocusXyHash = Hash(FocusXyCor);
        StorePhotoFocusTask(state, NewPhotoFocusTask(metadata));
        _issuedPlan = plan;
        // The binding keeps the photo correction table and passes point coordinates through
        // unchanged.
        _trialBinding = new(Digest(state), photoXy, plan.CoordinateSpanMm,
            p => (p.X, p.Y, p.Z), p => (p.X, p.Y, p.Z));
        return _photoFocusTrial;
    }

    // A tiny seven-segment drawer for the sample labels.
    private static void DrawPhotoFocusNumber(int number, double x, double y, double height,
        int focus, int id, Action<double, double, double, double, int, int> line)
    {
        string[] segments = ["abcedf", "bc", "abged", "abgcd", "fgbc", "afgcd", "afgecd", "abc", "abcdefg", "abfgcd"];
        string text = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        foreach (char digit in text)
        {
            double s = height * 0.5;
            foreach (char segment in segments[digit - '0'])
            {
                var (x1, y1, x2, y2) = segment switch
                {
                    'a' => (x, y + height, x + s, y + height),
                    'b' => (x + s, y + height, x + s, y + height * 0.5),
                    'c' => (x + s, y + height * 0.5, x + s, y),
                    'd' => (x, y, x + s, y),
                    'e' => (x, y, x, y + height * 0.5),
                    'f' => (x, y + height * 0.5, x, y + height),
                    'g' => (x, y + height * 0.5, x + s, y + height * 0.5),
                    _ => throw new InvalidOperationException()
                };
                line(x1, y1, x2, y2, focus, id);
            }
            x += height * 0.75;
        }
    }

    /// <summary>
    /// Copies the trial identifiers and hashes into a saved task, with the full metadata serialized
    /// as JSON.
    /// </summary>
    private static PhotoFocusSavedTask NewPhotoFocusTask(PhotoFocusTrialMetadata metadata) => new()
    {
        PlanId = metadata.PlanId, RowId = metadata.RowId, Options = metadata.Options,
        StateHash = metadata.StateHash, SourceHash = metadata.SourceHash, DefinitionHash = metadata.DefinitionSha256,
        MetadataJson = JsonSerializer.Serialize(metadata)
    };
}
