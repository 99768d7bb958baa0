/*
 * Manages the photo-focus trial lifecycle and the background precompilation of grid marking
 * trials, and runs measurement import and export on copies of the wizard state. A photo-focus task
 * is kept as JSON in state.PendingPhotoFocusTask, sealed with an integrity digest, and rebuilt and
 * re-checked on restore. Its steps run in order: build or restore, then run, then analyse, then
 * apply. Each step re-verifies that the trial is the live instance and that state, source revision
 * and XY correction are unchanged. Grid preparation caches one compiled trace task in
 * _gridMarkPreparation, keyed on plan, binding, laser type, focus settings and input digest. A
 * caller takes ownership of that task through TakeGridPreparation.
 */
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Laser.Protocol.CC3D;
namespace TELVIBEX.Window.SystemParameters;

internal sealed partial class Mm3dCalibrationWorkflow : IMm3dCalibrationWizardBackend
{
    /// <summary>
    /// The digest covers every persisted field except Integrity itself, so editing any stored
    /// value, including the completion evidence, makes RestorePhotoFocusTrial reject the task.
    /// </summary>
    private static string PhotoFocusTaskIntegrity(PhotoFocusSavedTask task) =>
        Digest(new
        {
            task.Version, task.PlanId, task.RowId, task.Options, task.StateHash, task.SourceHash,
            task.DefinitionHash, task.MetadataJson, task.SuccessfulRunNonce, task.SuccessfulRunUtc,
            task.CompletionHash
        });

    /// <summary>
    /// Binds the run nonce and timestamp to the plan, source, state and definition they were
    /// recorded for, so completion evidence cannot be moved onto another task.
    /// </summary>
    private static string PhotoFocusCompletionHash(PhotoFocusSavedTask task) =>
        Digest(new
        {
            task.PlanId, task.SourceHash, task.StateHash, task.DefinitionHash,
            task.SuccessfulRunNonce, task.SuccessfulRunUtc
        });

    private static void StorePhotoFocusTask(
        Mm3dCalibrationWizardState state,
        PhotoFocusSavedTask task)
    {
        // Integrity must be recomputed after every other field is set, because it is serialized
        // together with them and checked on restore.
        task.Integrity = PhotoFocusTaskIntegrity(task);
        state.PendingPhotoFocusTask = JsonSerializer.Serialize(task);
    }

    /// <summary>
    /// Returns null when no task is pending. Otherwise it checks version 1, integrity, source
    /// revision and state hash, then rebuilds the trial and requires its metadata to match the
    /// stored copy exactly.
    /// </summary>
    public PhotoFocusTrial? RestorePhotoFocusTrial(Mm3dCalibrationWizardState state)
    {
        if (string.IsNullOrEmpty(state.PendingPhotoFocusTask)) return null;
        var saved = JsonSerializer.Deserialize<PhotoFocusSavedTask>(state.PendingPhotoFocusTask)
            ?? throw new InvalidDataException("Empty photo-focus task.");
        if (saved.Version != 1 || saved.Integrity != PhotoFocusTaskIntegrity(saved)
            || saved.SourceHash != SourceRevision() || saved.StateHash != PhotoFocusStateHash(state))
            throw new InvalidDataException("Photo-focus task source, state or integrity changed.");
        // The catch block puts every one of these values back, so a restore that fails at any
        // later step leaves the workflow and the pending task as they were before the call.
        var previousPlan = _issuedPlan;
        var previousBinding = _trialBinding;
        var previousTrial = _photoFocusTrial;
        var previousAnalysis = _photoFocusAnalysis;
        var previousCompleted = _photoFocusCompletedDefinition;
        var previousXySource = _photoFocusXyHash;
        var previousState = state.PendingPhotoFocusTask;
        try
        {
            var trial = BuildPhotoFocusTrial(state, saved.RowId, saved.Options, saved.PlanId);
            // Metadata is compared as serialized JSON, so any change in samples, geometry or frame
            // produces different text and rejects the task.
            if (trial.Metadata.DefinitionSha256 != saved.DefinitionHash
                || JsonSerializer.Serialize(trial.Metadata) != saved.MetadataJson)
                throw new InvalidDataException("Photo-focus sample S or geometry no longer matches the stored task.");
            // Stored completion is honoured only with a nonce, a timestamp and a matching
            // recomputed hash. Marking the definition completed here lets a restored session
            // analyse and adopt without marking again.
            if (saved.CompletionHash is not null)
            {
                if (string.IsNullOrWhiteSpace(saved.SuccessfulRunNonce)
                    || string.IsNullOrWhiteSpace(saved.SuccessfulRunUtc)
                    || saved.CompletionHash != PhotoFocusCompletionHash(saved))
                    throw new InvalidDataException("Invalid completed-trial evidence.");
                _photoFocusCompletedDefinition = saved.DefinitionHash;
            }
            // Re-storing rewrites the same task with a fresh integrity value. Because the pending
            // task is part of state, the binding's InputHash is then recomputed from the changed
            // state.
            StorePhotoFocusTask(state, saved);
            _trialBinding = _trialBinding! with { InputHash = Digest(state) };
            return trial;
        }
        catch
        {
            _issuedPlan = previousPlan;
            _trialBinding = previousBinding;
            _photoFocusTrial = previousTrial;
            _photoFocusAnalysis = previousAnalysis;
            _photoFocusCompletedDefinition = previousCompleted;
            _photoFocusXyHash = previousXySource;
            state.PendingPhotoFocusTask = previousState;
            throw;
        }
    }
    /// <summary>
    /// The trial must be the very instance held in _photoFocusTrial; an equal copy is rejected. It
    /// then checks the row and plan, and compares state hash, source revision, the XY-correction
    /// hash and reference S with the values captured when the trial was built.
    /// </summary>
    private void VerifyPhotoFocus(Mm3dCalibrationWizardState state, PhotoFocusTrial trial)
    {
        if (trial is null || !ReferenceEquals(trial, _photoFocusTrial))
            throw new InvalidOperationException("Build or restore the current photo-focus task first.");
        PhotoFocusRow(state, trial.Metadata.RowId);
        VerifyTrial(trial.Plan, state);
        if (trial.Metadata.StateHash != PhotoFocusStateHash(state)
            || trial.Metadata.SourceHash != SourceRevision()
            || FocusXyCor is null || Hash(FocusXyCor) != _photoFocusXyHash
            || ReferenceFocusS() != trial.Metadata.ReferenceS)
            throw new InvalidOperationException("The photo-focus task became stale. Restore its exact session or create a new task.");
    }
    /// <summary>
    /// Marks one focus trial, which needs explicit authorization. Before the laser runs, the task
    /// is stored without completion evidence, so an interrupted run can be restored but must be run
    /// again before adoption.
    /// </summary>
    public async Task RunPhotoFocusTrialAsync(
        Mm3dCalibrationWizardState state,
        PhotoFocusTrial trial,
        bool explicitLaserAuthorization,
        CancellationToken cancellationToken)
    {
        VerifyPhotoFocus(state, trial);
        if (!explicitLaserAuthorization)
            throw new UnauthorizedAccessException("Each photo-focus marking trial requires explicit operator authorization.");
        // Clearing these first means a failed or cancelled run leaves no completed definition and
        // no analysis from an earlier run usable for adoption.
        _photoFocusCompletedDefinition = null;
        _photoFocusAnalysis = null;
        var saved = NewPhotoFocusTask(trial.Metadata);
        StorePhotoFocusTask(state, saved);
        _trialBinding = _trialBinding! with { InputHash = Digest(state) };
        await RunTrialAsync(
            trial.Plan,
            state,
            explicitLaserAuthorization,
            cancellationToken);
        // A cancellation noticed after the run returns still throws before any completion evidence
        // is written.
        cancellationToken.ThrowIfCancellationRequested();
        // Verified again because the state or correction may have changed while the run was
        // awaited.
        VerifyPhotoFocus(state, trial);
        saved.SuccessfulRunNonce = Guid.NewGuid().ToString("N");
        saved.SuccessfulRunUtc = DateTime.UtcNow.ToString(
            "O",
            System.Globalization.CultureInfo.InvariantCulture);
        saved.CompletionHash = PhotoFocusCompletionHash(saved);
        StorePhotoFocusTask(state, saved);
        _trialBinding = _trialBinding! with { InputHash = Digest(state) };
        _photoFocusCompletedDefinition = trial.Metadata.DefinitionSha256;
    }

    /// <summary>
    /// The image must already be rectified to the whole frame. Each sample's ROI in frame units is
    /// converted to pixel rectangles before the analyzer runs.
    /// </summary>
    public PhotoFocusAnalysisResult AnalyzePhotoFocus(
        Mm3dCalibrationWizardState state,
        PhotoFocusTrial trial,
        byte[] rectifiedGray,
        int width,
        int height,
        bool brightMarks = false,
        CancellationToken cancellationToken = default)
    {
        VerifyPhotoFocus(state, trial);
        _photoFocusAnalysis = null;
        var frame = trial.Metadata.FrameRect;
        // At least 32 pixels per side, with aspect ratio within 3 % of the frame. For a 100 × 50
        // frame (ratio 2), a 640 × 310 image has ratio 2.065, off by 3.2 %, and is rejected; 640 ×
        // 315 (2.032, off by 1.6 %) is accepted.
        if (width < 32 || height < 32 || Math.Abs((double)width / height - frame.Width / frame.Height)
            / (frame.Width / frame.Height) > 0.03)
            throw new InvalidDataException("Rectify the whole frame at its physical aspect ratio before analysing focus.");
        var samples = trial.Metadata.Samples.Select(sample =>
        {
            var rect = sample.RoiRect;
            // Frame Y grows upward and pixel rows grow downward, so top and bottom are measured
            // from frame.YMax. Ceiling on left/top and floor on right/bottom keep the ROI inside
            // the sample. Example: frame XMin 0, width 100, 640 px wide: XMin 10.1 → 64.64 → 65
            // and XMax 20.1 → 128.64 → 128, giving width 63.
            var left = (int)Math.Ceiling((rect.XMin - frame.XMin) * width / frame.Width);
            var top = (int)Math.Ceiling((frame.YMax - rect.YMax) * height / frame.Height);
            var right = (int)Math.Floor((rect.XMax - frame.XMin) * width / frame.Width);
            var bottom = (int)Math.Floor((frame.YMax - rect.YMin) * height / frame.Height);
            return new PhotoFocusSample(
                sample.Index,
                sample.ActualFocusS,
                new PhotoFocusRoi(left, top, right - left, bottom - top));
        }).ToArray();
        var result = PhotoFocusAnalyzer.Analyze(
            rectifiedGray,
            width,
            height,
            samples,
            brightMarks: brightMarks,
            cancellationToken: cancellationToken);
        // Re-verified after the analysis returns, before its result is recorded. Adoption later
        // requires this exact result instance.
        VerifyPhotoFocus(state, trial);
        _photoFocusAnalysis = result;
        return result;
    }

    /// <summary>
    /// Wraps the adoption checks; any exception, including a duplicate sample index, yields false
    /// instead of being thrown.
    /// </summary>
    public bool CanApplyPhotoFocus(
        Mm3dCalibrationWizardState state,
        PhotoFocusTrial trial,
        PhotoFocusAnalysisResult result)
    {
        try { VerifyPhotoFocusAdoption(state, trial, result); return true; }
        catch (Exception) { return false; }
    }

    private void VerifyPhotoFocusAdoption(
        Mm3dCalibrationWizardState state, PhotoFocusTrial trial, PhotoFocusAnalysisResult result)
    {
        VerifyPhotoFocus(state, trial);
        // Adoption needs the analysis from this session, a completed run of the same definition,
        // and a supported result that names a best sample and focus.
        if (result is null || !ReferenceEquals(result, _photoFocusAnalysis)
            || _photoFocusCompletedDefinition != trial.Metadata.DefinitionSha256
            || !result.IsSupported || result.BestSampleIndex is null || result.BestFocusS is null)
            throw new InvalidOperationException(
                "Adoption requires this completed trial and a supported analysis produced for its current photo.");
        // SingleOrDefault throws when two samples share the index, so duplicates also block
        // adoption.
        var sample = trial.Metadata.Samples.SingleOrDefault(item =>
            item.Index == result.BestSampleIndex.Value);
        // The reported focus must equal the sample's ActualFocusS exactly. A matching index alone
        // is not enough.
        if (sample is null || sample.ActualFocusS != result.BestFocusS.Value)
            throw new InvalidDataException("The selected focus does not belong to this task.");
    }

    /// <summary>
    /// Writes the chosen sample's CompensationS, not its ActualFocusS, into the plane row and
    /// appends a JSON evidence record. It then clears the pending task and all in-memory
    /// photo-focus state, so the same trial cannot be applied twice.
    /// </summary>
    public void ApplyPhotoFocus(
        Mm3dCalibrationWizardState state,
        PhotoFocusTrial trial,
        PhotoFocusAnalysisResult result)
    {
        VerifyPhotoFocusAdoption(state, trial, result);
        var sample = trial.Metadata.Samples.Single(item => item.Index == result.BestSampleIndex!.Value);
        var row = state.PlaneRows.Single(item => item.Id == trial.Metadata.RowId);
        const string schema = "SOLROVIA.PhotoFocusAdoption/1";
        var evidence = JsonSerializer.Serialize(new
        {
            Schema = schema,
            AdoptedUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            trial.Metadata.PlanId,
            trial.Metadata.GeometryKind,
            trial.Metadata.RowId,
            trial.Metadata.SourceHash,
            trial.Metadata.StateHash,
            trial.Metadata.CorrectionSha256,
            trial.Metadata.DefinitionSha256,
            trial.Metadata.FrameRect,
            result.ImageSha256,
            result.InputBindingSha256,
            result.BestSampleIndex,
            sample.ActualFocusS,
            sample.CompensationS,
            result.PixelPeriodSpreadFraction,
            result.Issues,
            Quality = result.Samples.Select(item => new
            {
                item.Index, item.IsValid, item.LineWidthPixels, item.PeriodPixels,
                item.NormalizedLineWidth, item.Contrast, item.SignalToNoise, item.Issues
            }).ToArray(),
            RequiresOriginalPositionRemeasurement = true,
            PositionConfirmed = false
        });
        // The position is marked unconfirmed, matching the evidence's
        // RequiresOriginalPositionRemeasurement flag.
        row.FocusS = sample.CompensationS;
        row.PositionConfirmed = false;
        (state.PhotoFocusEvidence ??= []).Add(evidence);
        state.PendingPhotoFocusTask = null;
        // Called with the PlaneFocus stage once the row's focus has changed.
        InvalidateFrom(Mm3dWizardStage.PlaneFocus, state);
        _photoFocusTrial = null;
        _photoFocusAnalysis = null;
        _photoFocusCompletedDefinition = null;
    }
    /// <summary>
    /// Falls back to 983025 and 800 when there is no config, or when a parsed value is null. The
    /// configured delay is multiplied by 1,000, while the fallback 800 is used as given.
    /// </summary>
    private CC3DCalibrationFocusSettings CaptureTrialFocusSettings()
    {
        var values = _cfg is null ? null : Mm3dFocusConfigParser.Parse(_cfg);
        return new CC3DCalibrationFocusSettings(
            values?.FocusJumpSpeedDacPerSecond ?? 983025d,
            (values?.FocusJumpDelayMilliseconds * 1_000) ?? 800d);
    }
    internal void ClearGridTrialPreparation()
    {
        // The field is cleared before Release, so it never refers to a preparation already being
        // released.
        var prepared = _gridMarkPreparation;
        _gridMarkPreparation = null;
        prepared?.Release();
    }
    /// <summary>
    /// Precompiles only native-DAC XY grid plans of at most 200,000 points. Any other plan discards
    /// the cached preparation and returns a completed task. A matching preparation is reused, and
    /// its existing compilation task is returned.
    /// </summary>
    internal Task PrepareGridTrialAsync(
        Mm3dWizardTrialPlan plan,
        Mm3dCalibrationWizardState state)
    {
        VerifyTrial(plan, state);
        if (plan.Stage != Mm3dWizardStage.Xy
            || !plan.NativeMm3dDac
            || state.Method != Mm3dWizardMethod.Grid
            || plan.Points.Count > 200_000)
        {
            ClearGridTrialPreparation();
            return Task.CompletedTask;
        }
        if (MatchesGridPreparation(_gridMarkPreparation, plan, state))
            return _gridMarkPreparation!.Compilation;

        ClearGridTrialPreparation();
        // Settings are deep-copied through a JSON round trip, so later edits to state.Trial cannot
        // change what is being compiled.
        GridMarkPreparation prepared = new()
        {
            Plan = plan,
            Binding = _trialBinding!,
            Settings = JsonSerializer.Deserialize(JsonSerializer.SerializeToUtf8Bytes(
                state.Trial, Mm3dTrialSnapshotJsonContext.Default.Mm3dWizardTrialSettings),
                Mm3dTrialSnapshotJsonContext.Default.Mm3dWizardTrialSettings)!,
            LaserType = state.Trial.LaserType ?? LaserDeviceState.CurrentType,
                Focus = CaptureTrialFocusSettings()
        };
        prepared.Compilation = CompilePreparedGridAsync(prepared);
        _gridMarkPreparation = prepared;
        // Reading the exception of a faulted compilation marks it observed, so a preparation that
        // is dropped without being awaited does not raise an unobserved-task exception.
        prepared.Compilation.ContinueWith(
            static task => _ = task.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return prepared.Compilation;
    }

    private async Task<CC3DProtocolTraceDocument> CompilePreparedGridAsync(
        GridMarkPreparation prepared)
    {
        // The gate lets one grid compilation run at a time. The token belongs to this preparation,
        // so waiting and compiling stop when it is cancelled.
        var token = prepared.Cancellation.Token;
        await _gridCompilationGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await Task.Run(() => Mm3dCalibrationTrialRunner.Compile(
                prepared.Plan,
                prepared.Settings,
                prepared.Binding.Cor,
                prepared.Binding.AddressSpan,
                prepared.Binding.InputHash,
                preview: false,
                transform: prepared.Binding.Transform,
                laserType: prepared.LaserType,
                nativeSamplingTransform: prepared.Binding.NativeSamplingTransform,
                nativeCurveFocus: prepared.Focus,
                nativeReturnTarget: prepared.Binding.ReturnTarget,
                cancellationToken: token), token).ConfigureAwait(false);
        }
        finally
        {
            _gridCompilationGate.Release();
        }
    }

    /// <summary>
    /// A preparation matches only if the plan is the issued plan and the one it was built from, and
    /// the binding is the same instance. The compilation must be neither cancelled nor faulted, so
    /// it may still be running. Laser type, focus settings and input digest must all agree with
    /// current values.
    /// </summary>
    private bool MatchesGridPreparation(
        GridMarkPreparation? prepared,
        Mm3dWizardTrialPlan plan,
        Mm3dCalibrationWizardState state) =>
        prepared is not null
        && ReferenceEquals(plan, _issuedPlan)
        && ReferenceEquals(plan, prepared.Plan)
        && ReferenceEquals(_trialBinding, prepared.Binding)
        && !prepared.Compilation.IsCanceled
        && !prepared.Compilation.IsFaulted
        && prepared.LaserType == LaserDeviceState.CurrentType
        && prepared.LaserType == (state.Trial.LaserType ?? LaserDeviceState.CurrentType)
        && prepared.Focus == CaptureTrialFocusSettings()
        && prepared.Binding.InputHash == TrialSnapshotDigest(state, plan.Stage);
    /// <summary>
    /// Any mismatch also discards the cached preparation as a side effect.
    /// </summary>
    internal bool TryGetPreparedGridPlan(
        Mm3dWizardStage stage,
        Mm3dCalibrationWizardState state,
        out Mm3dWizardTrialPlan? plan)
    {
        plan = _gridMarkPreparation?.Plan;
        if (stage == Mm3dWizardStage.Xy
            && plan?.Stage == stage
            && MatchesGridPreparation(_gridMarkPreparation, plan, state))
            return true;

        plan = null;
        ClearGridTrialPreparation();
        return false;
    }
    /// <summary>
    /// Hands the preparation to the caller and nulls the field without releasing it, so releasing
    /// it becomes the caller's job. On a mismatch the cache is cleared and null is returned.
    /// </summary>
    private GridMarkPreparation? TakeGridPreparation(
        Mm3dWizardTrialPlan plan,
        Mm3dCalibrationWizardState state)
    {
        if (!MatchesGridPreparation(_gridMarkPreparation, plan, state))
        {
            ClearGridTrialPreparation();
            return null;
        }
        var prepared = _gridMarkPreparation;
        _gridMarkPreparation = null;
        return prepared;
    }
    /// <summary>
    /// Runs on a working copy whose changes are kept. A visual import is allowed only for the XY
    /// stage. A plain XY measurement import first switches the copy to manual input and clears all
    /// visual-input data.
    /// </summary>
    public Mm3dCalibrationWizardState ImportForTrial(
        string path,
        Mm3dWizardStage stage,
        Mm3dCalibrationWizardState state,
        bool nextRound,
        Mm3dWizardXyInputKind? visualKind = null) =>
        EditMeasurementRound(state, stage, nextRound, true, working =>
        {
            if (visualKind is { } kind)
            {
                if (stage != Mm3dWizardStage.Xy)
                    throw new InvalidOperationException("Visual input belongs to the XY stage.");
                ImportVisualCandidate(kind, path, working);
            }
            else
            {
                if (stage == Mm3dWizardStage.Xy)
                {
                    working.XyInputKind = Mm3dWizardXyInputKind.Manual;
                    working.UsePhotoGridInverse = false;
                    working.PhotoMeasurementEvidence = null;
                    working.VisualBasisCor = null;
                    // Chained assignment: all four properties receive the empty string.
                    working.VisualInputPath =
                    working.VisualReferenceRevision =
                    working.VisualSourceHash =
                    working.VisualSummary = "";
                    working.VisualSourceFiles.Clear();
                    working.VisualUnboundBaselineReviewed = false;
                }
                ImportMeasurements(path, stage, working);
            }
        });
    /// <summary>
    /// The working copy is discarded (keepChanges is false), so exporting changes neither the
    /// caller's state nor the in-memory artifacts.
    /// </summary>
    public void ExportForTrial(
        string path,
        Mm3dWizardStage stage,
        Mm3dCalibrationWizardState state,
        bool nextRound) =>
        EditMeasurementRound(state, stage, nextRound, false, working =>
            ExportMeasurements(path, stage, working));

    /// <summary>
    /// Runs an operation on a deep copy of the state. It snapshots the in-memory correction and
    /// acceptance fields and restores them when the operation throws, or whenever changes are not
    /// kept. The caller's state object is never modified.
    /// </summary>
    private Mm3dCalibrationWizardState EditMeasurementRound(
        Mm3dCalibrationWizardState state,
        Mm3dWizardStage stage,
        bool nextRound,
        bool keepChanges,
        Action<Mm3dCalibrationWizardState> operation)
    {
        Check(state, false);
        if (nextRound && stage != Mm3dWizardStage.Xy)
            throw new InvalidOperationException("Only an XY measurement round can be advanced here.");
        // Work on an independent copy.
        JsonSerializerOptions copyOptions = new()
        {
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
        };
        // AllowNamedFloatingPointLiterals lets NaN and infinite doubles survive the
        // serialize-and-deserialize copy instead of failing it.
        var working = JsonSerializer.Deserialize<Mm3dCalibrationWizardState>(
            JsonSerializer.Serialize(state, copyOptions), copyOptions)!;
        // These two values are assigned directly from the original after the copy.
        working.OutputDirectory = state.OutputDirectory;
        working.VisualSummary = state.VisualSummary;
        // The dictionary is copied because _accepted is mutated in place; the restore below
        // refills the same instance rather than replacing it.
        var previousAccepted = new Dictionary<Mm3dWizardStage, string>(_accepted);
        var previousXyBase = _xyBase;
        var previousXyCor = _xyCor;
        var previousPlaneCor = _planeCor;
        var previousAcceptedXy = _acceptedXy;
        var previousBasisXy = _basisXy;
        var previousFocusXy = _focusXy;
        var previousXyStamp = _xyStamp;
        var previousValidation = _validationPassed;
        var previousIssuedPlan = _issuedPlan;
        var previousTrialBinding = _trialBinding;
        var succeeded = false;
        try
        {
            if (nextRound)
            {
                // A next round is allowed only while the calculated XY
                // correction is unchanged; otherwise the operator must
                // recalculate first.
                if (_xyCor is null || _xyStamp != Stamp(Mm3dWizardStage.Xy, state))
                    throw new InvalidOperationException(
                        "The next measurement round requires the unchanged calculated XY correction.");
                // New rows are generated on the working copy only, after the correction stamp has
                // been checked against the original state.
                GenerateRows(Mm3dWizardStage.Xy, working);
            }
            operation(working);
            succeeded = true;
            return working;
        }
        finally
        {
            // If the operation fails or its changes are not kept, restore
            // every in-memory artifact of the untouched original state.
            if (!succeeded || !keepChanges)
            {
                _xyBase = previousXyBase;
                _xyCor = previousXyCor;
                _planeCor = previousPlaneCor;
                _xyStamp = previousXyStamp;
                _acceptedXy = previousAcceptedXy;
                _basisXy = previousBasisXy;
                _focusXy = previousFocusXy;
                _accepted.Clear();
                foreach (var item in previousAccepted) _accepted.Add(item.Key, item.Value);
                _validationPassed = previousValidation;
                _issuedPlan = previousIssuedPlan;
                _trialBinding = previousTrialBinding;
            }
        }
    }

    /// <summary>
    /// Required is applied to FocusS, so a row without a focus value cannot become a spatial
    /// sample.
    /// </summary>
    private static TELVIBEX.Core.Laser.Calibration.Mm3dSpatialFocusSample SpatialFocusSample(
        Mm3dWizardMeasurementRow row) =>
        new(row.Id, row.TargetX, row.TargetY, Required(row.FocusS, "spatial focus S"));

    private TELVIBEX.Core.Laser.Calibration.Mm3dSparseFocusFit CreateSparsePlaneFit(
        Mm3dCalibrationWizardState s)
    {
        // Only rows with Id below 9 are the training positions; every one must be confirmed, and
        // later rows are left out of the fit.
        if (s.PlaneRows.Where(r => r.Id < 9).Any(r => !r.PositionConfirmed))
            throw new InvalidDataException("Measure and confirm the nine training positions first.");
        return new Mm3dSparseFocusFit(GetFocusDomain(s).WorkingFieldMm,
            s.PlaneRows.Where(r => r.Id < 9).Select(SpatialFocusSample).ToArray());
    }

    private static void CheckSparseFitConfiguration(Mm3dCalibrationWizardState s)
    {
        // Sparse XY fitting is valid only for a manual 3 × 3 grid that does not use the photo-grid
        // inverse.
        if (s.SparseXyFit && (s.Method != Mm3dWizardMethod.Grid || s.GridSize != 3
            || s.UsePhotoGridInverse || s.XyInputKind != Mm3dWizardXyInputKind.Manual))
            throw new InvalidDataException("Sparse XY fitting uses a separate manual 3 × 3 grid round.");
        // The sparse plane fit needs a finite tolerance between 1 and 32767 S, inclusive.
        if (s.SparsePlaneFit && (!double.IsFinite(s.FocusFitToleranceS)
            || s.FocusFitToleranceS < 1.0 || s.FocusFitToleranceS > 32767d))
            throw new InvalidDataException("Set the focus-fit agreement limit in S units (at least 1 S).");
    }
}
