/*
 * Guards and rebuilds the XY correction domain, applies photo-grid measurements, writes the blank
 * Xy text template, and edits the native height and focus configuration with the Z-axis moves that
 * go with it. RequireRecoveredXyDomain blocks export only when a legacy session left an error and
 * neither the accepted nor the focus XY snapshot exists. Native height edits keep _stf, _cfg,
 * _heightBaseBytes and _heightBase in step, then call InvalidateFrom(Height). Z moves record
 * _nativeZReadyIndex, which RequireNativeZArrival checks. Starting a capture, a failed move, and
 * new focus or reference settings all clear that index.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace TELVIBEX.Window.SystemParameters;
using Core = TELVIBEX.Core.Laser.Calibration;

internal sealed partial class Mm3dCalibrationWorkflow : IMm3dCalibrationWizardBackend
{
    /// <summary>
    /// A focus XY snapshot is validated on its own. Without one, the Xy stage must be complete and
    /// its current correction accepted.
    /// </summary>
    private void RequireExportXy(Mm3dCalibrationWizardState state)
    {
        RequireRecoveredXyDomain();
        if (_focusXy is not null)
            ValidateFocusXy(_focusXy, state);
        else
        {
            RequirePrevious(Mm3dWizardStage.Xy, state);
            if (!HasAcceptedCurrentXy(state))
                throw new InvalidOperationException("Calculate the current measured correction before saving and using it.");
        }
    }

    private void RequireRecoveredXyDomain()
    {
        if (_xyDomainRecoveryError is { } error &&
            _acceptedXy is null &&
            _focusXy is null)
            throw new InvalidDataException(error);
    }

    /// <summary>
    /// Keys from PlaneFocus onward are removed by enum order, so every later accepted stamp and
    /// completed flag goes together with the plane rows.
    /// </summary>
    private void RetirePlaneRows(Mm3dCalibrationWizardState state)
    {
        state.PlaneRows.Clear();
        foreach (var key in _accepted.Keys.Where(key => key >= Mm3dWizardStage.PlaneFocus).ToArray())
            _accepted.Remove(key);
        state.CompletedStages.RemoveAll(key => key >= Mm3dWizardStage.PlaneFocus);
        _planeCor = null;
        _validationPassed = false;
    }

    private bool ContinueStoredFocusBaseline(Mm3dCalibrationWizardState state)
    {
        // Continues only when a focus snapshot exists, no reset or base file is selected, and the
        // field size and baseline revision still match the snapshot.
        if (_focusXy is null || state.ResetBase ||
            !string.IsNullOrWhiteSpace(state.BaseFilePath) ||
            state.FieldMm != _focusXy.FieldMm ||
            state.BaselineRevision != _focusXy.BaselineRevision)
            return false;
        // The focus snapshot becomes the new basis and the candidate, stamp and accepted XY are
        // cleared. A focus copy is kept only when the native output K was edited.
        _basisXy = CloneXy(_focusXy);
        _xyBase = (byte[])_basisXy.Cor.Clone();
        _xyCor = null; _xyStamp = null; _acceptedXy = null;
        _focusXy = state.NativeOutputKEdited ? CloneXy(_basisXy) : null;
        RetirePlaneRows(state);
        return true;
    }

    private static bool SameRawXy(byte[]? left, byte[]? right)
    {
        // Both arrays must be exactly 50,700 bytes. They are compared as 4,225 records of 12
        // bytes, looking only at the first 8 bytes of each, so differences in the last 4 bytes of
        // a record are ignored.
        if (left is null || right is null || left.Length is not 50_700 || right.Length != left.Length) return false;
        for (var i = 0; i < left.Length; i += 12)
            if (!left.AsSpan(i, 8).SequenceEqual(right.AsSpan(i, 8))) return false;
        return true;
    }

    private void RecoverLegacyXyDomain(SavedSession saved)
    {
        var state = saved.State;
        // Only sessions that have none of the three XY snapshots are recovered; any other session
        // returns at once.
        if (saved.AcceptedXy is not null || saved.BasisXy is not null || saved.FocusXy is not null) return;
        // untampered holds when _original is null, K is 1 and the calibration span equals the
        // field.
        var untampered = _original is null && state.K == 1D &&
                         state.CalibrationSpanMm == state.FieldMm;
        // This path requires every stored XY table to match _originalCor record by record. The
        // newest of the plane, candidate and base tables must also match before it becomes the
        // basis and the focus XY.
        if (state.ExistingXyForFocus && (_original is not null || untampered) && !state.ResetBase &&
            string.IsNullOrWhiteSpace(state.BaseFilePath) && SameRawXy(_baseCor, _originalCor) && SameRawXy(_xyBase, _originalCor) && (_xyCor is null || SameRawXy(_xyCor, _originalCor)))
        {
            var currentBytes = _planeCor ?? _xyCor ?? _xyBase;
            if (SameRawXy(currentBytes, _originalCor))
            {
                _basisXy = LoadedXy(state);
                _basisXy.Cor = (byte[])currentBytes.Clone();
                _focusXy = CloneXy(_basisXy); _xyCor = (byte[])currentBytes.Clone();
                _xyStamp = null;
                // Accepted stamps from Xy onward are dropped, and CompletedStages is rebuilt,
                // sorted, from the stamps that remain.
                foreach (var key in _accepted.Keys.Where(key => key >= Mm3dWizardStage.Xy).ToArray())
                    _accepted.Remove(key);
                RetirePlaneRows(state);
                _xyDomainRecoveryError = null;
                state.CompletedStages = _accepted.Keys.OrderBy(key => key).ToList();
                return;
            }
        }
        // Otherwise, snapshots are rebuilt from stamps that are still valid. An accepted current
        // Xy gives _acceptedXy, and a Range stamp equal to the recomputed one gives _basisXy from
        // _xyBase.
        if (_acceptedXy is null && !state.ExistingXyForFocus && HasAcceptedCurrentXy(state))
            _acceptedXy = CaptureXy(_xyCor, state);
        if (_basisXy is null && !state.ExistingXyForFocus &&
            _accepted.TryGetValue(Mm3dWizardStage.Range, out var rangeStamp) && rangeStamp == Stamp(Mm3dWizardStage.Range, state))
            _basisXy = CaptureXy(_xyBase, state);
        if (_acceptedXy is null && _basisXy is null)
        {
            // Unlike SameRawXy, this is a full byte comparison. A focus-existing session, or any
            // changed byte in _xyBase or the candidate relative to _baseCor, records the error
            // that RequireRecoveredXyDomain later throws.
            if (state.ExistingXyForFocus || !_xyBase.AsSpan().SequenceEqual(_baseCor) ||
                (_xyCor is not null && !_xyCor.AsSpan().SequenceEqual(_baseCor)))
                _xyDomainRecoveryError =
                    "已保留旧会话的 XY 校正表和测量数据，但缺少该成果对应的 K 与坐标跨度。请打开当时保存的镜头档，或按当前参数重新测量校正；软件没有退回原始校正表。";
        }
    }

    public string GetGridPhotoToken(Mm3dCalibrationWizardState state, bool nextRound)
    {
        Check(state);
        RequirePrevious(Mm3dWizardStage.Xy, state);
        if (state.SparseXyFit)
            throw new InvalidOperationException("Use the manual coordinates for this sparse-fit round, or start a separate photo-grid task.");
        if (state.Method != Mm3dWizardMethod.Grid)
            throw new InvalidOperationException("先选择格点法。");
        // The token digests every input the photo depends on, including hashes of the base and
        // candidate tables. If any of them changes between reading a photo and applying it,
        // ApplyGridPhoto refuses the photo.
        return Digest(new
        {
            state.Revision, state.BaselineRevision, state.K, state.FieldMm,
            state.CalibrationSpanMm, state.GridSize, state.Interpolation, xyBase = Hash(_xyBase),
            candidate = _xyCor is null ? null : Hash(_xyCor), nextRound
        });
    }

    public Mm3dCalibrationWizardState ApplyGridPhoto(Mm3dCalibrationWizardState state,
        string token, Core.GridPhotoMeasurement result, bool nextRound)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (token != GetGridPhotoToken(state, nextRound))
            throw new InvalidOperationException("校正基准已改变，请重新识别本轮照片。");
        // The sample count must equal GridSize squared, for example 81 samples for a grid size of
        // 9.
        if (result.Settings.GridSize != state.GridSize || result.Samples.Count != state.GridSize * state.GridSize)
            throw new InvalidDataException("识别点数与本轮格点数不符。");
        // For a next round, the image hash must not be one applied before; the same photo can
        // still be applied again within the current round.
        if (nextRound && state.AppliedPhotoImages?.Contains(result.ImageSha256) == true)
            throw new InvalidDataException("这是之前使用的照片，请试刻当前校正后重新拍摄。");
        return EditMeasurementRound(state, Mm3dWizardStage.Xy, nextRound,
            keepChanges: true, working =>
        {
            working.XyInputKind = Mm3dWizardXyInputKind.Manual;
            // The visual-input fields are reset, since the rows now come from the photo.
            working.VisualBasisCor = null; working.VisualInputPath = working.VisualSourceHash =
                working.VisualReferenceRevision = working.VisualSummary = "";
            working.VisualSourceFiles.Clear();
            working.VisualUnboundBaselineReviewed = false;
            // Rows are generated if absent and targets validated before samples are written.
            // Single throws if a sample index has no row.
            if (working.GridRows.Count == 0) GenerateRows(Mm3dWizardStage.Xy, working);
            ValidateTargets(Mm3dWizardStage.Xy, working);
            foreach (var sample in result.Samples)
            {
                var row = working.GridRows.Single(r => r.Id == sample.Index);
                row.MeasuredX = sample.MeasuredXmm;
                row.MeasuredY = sample.MeasuredYmm;
                row.Source = "Photo / external metric frame";
            }
            working.PhotoMeasurementEvidence = JsonSerializer.Serialize(result);
            working.UsePhotoGridInverse = true;
            working.AppliedPhotoImages ??= new();
            if (!working.AppliedPhotoImages.Contains(result.ImageSha256))
                working.AppliedPhotoImages.Add(result.ImageSha256);
            // Later stages are invalidated first. The candidate is then built from every row's
            // measured X and Y (Value throws if a row got no sample), becomes _xyCor, and its
            // stamp is stored as the accepted Xy result.
            InvalidateFrom(Mm3dWizardStage.Xy, working);
            var candidate = BuildGridInverseCandidate(working,
                working.GridRows.Select(r => new Core.Mm3dGridCalibrationSample(
                    r.Id, r.MeasuredX!.Value, r.MeasuredY!.Value)).ToArray());
            _xyCor = candidate.CorBytes;
            _planeCor = null;
            _xyStamp = Stamp(Mm3dWizardStage.Xy, working);
            _accepted[Mm3dWizardStage.Xy] = _xyStamp;
            RememberAcceptedXy(working);
            if (!working.CompletedStages.Contains(Mm3dWizardStage.Xy))
                working.CompletedStages.Add(Mm3dWizardStage.Xy);
        });
    }

    private bool TryExportBlankTextMeasurements(string path, Mm3dWizardStage stage,
        Mm3dCalibrationWizardState state)
    {
        // Handles only Xy exports whose extension is .txt, compared case-insensitively.
        if (stage != Mm3dWizardStage.Xy || !Path.GetExtension(path).Equals(".txt",
                StringComparison.OrdinalIgnoreCase))
            return false;
        var rows = Rows(stage, state);
        var proportional = state.Method == Mm3dWizardMethod.Proportional;
        // Z is a column only for native grid geometry with at least one row holding a Z.
        var includeZ = !proportional && state.NativeFactoryGeometry && rows.Any(row => row.MeasuredZ is not null);
        // The values of one row in column order; a blank (null) one is still to be measured.
        double?[] measurementValues(Mm3dWizardMeasurementRow row) => proportional
            ? [row.ValueA, row.ValueB, row.ValueC, row.ValueD]
            : includeZ ? [row.MeasuredX, row.MeasuredY, row.MeasuredZ] : [row.MeasuredX, row.MeasuredY];
        // A row with blanks needs its columns divided, so an empty value keeps its place.
        bool NeedsDividingHead(Mm3dWizardMeasurementRow row) => measurementValues(row).Any(value => value is null);
        // A blank value in any row switches every row to tab separation, so an empty field keeps
        // its column. For example, row 5 with X 1.5 and Y blank becomes '5', tab, '1.5', tab, then
        // nothing. Native grid without Z also goes through this writer, using spaces when nothing
        // is blank.
        var divide = rows.Any(NeedsDividingHead);
        var normalInverseScale = !proportional && state.NativeFactoryGeometry && !includeZ;
        if (!divide && !normalInverseScale) return false;
        var text = new StringBuilder()
            .AppendLine("# SOLROVIA.Measurements/1")
            .AppendLine("# Stage=" + (int)stage)
            .AppendLine("# ReferenceRevision=" + MeasurementRevision(stage, state))
            .AppendLine(proportional ? "# Id\tA(mm)\tB(mm)\tC(mm)\tD(mm)" : "# Id\tMeasuredX(mm)\tMeasuredY(mm)" + (includeZ ? "\tMeasuredZ(mm)" : ""))
            .AppendLine("# 空白项为待填写的实测值；目标坐标仅供参考，不会自动作为测量结果。");
        foreach (var row in rows)
        {
            var values = measurementValues(row);
            // Null values are allowed as blanks, but an infinite or NaN value stops the export
            // before the file is written.
            if (values.Any(value => value is not null && !double.IsFinite(value.Value)))
                throw new InvalidDataException($"第 {row.Id} 项包含无效测量数值，请修正后再导出模板。");
            // Each data line is preceded by a comment showing its target. Proportional rows show
            // TargetX as the distance.
            text.AppendLine(proportional
                ? FormattableString.Invariant($"# Target {row.Id}: distance={row.TargetX:R} mm")
                : FormattableString.Invariant($"# Target {row.Id}: X={row.TargetX:R}, Y={row.TargetY:R} mm"));
            text.Append(row.Id.ToString(CultureInfo.InvariantCulture));
            foreach (var value in values) text.Append(divide ? '\t' : ' ').Append(value?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty);
            text.AppendLine();
        }
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        return true;
    }

    /// <summary>
    /// The revision is the pair of STF and CFG hashes. It is available only while the working
    /// height table is accepted and both tables are loaded.
    /// </summary>
    public string? GetAcceptedNativeHeightRevision(Mm3dCalibrationWizardState? state) =>
        state?.NativeHeightWorkingAccepted == true && _stf is not null && _cfg is not null
            ? Hash(_stf) + ":" + Hash(_cfg) : null;

    /// <summary>
    /// The large-field and non-large-field modes use fixed positions, and any other mode uses
    /// CustomNaturePosition. ApplyNativeFocusSettings maps these values back to modes.
    /// </summary>
    private static int NativeNature(Mm3dCalibrationWizardState s) =>
        s.HeightMode == Mm3dWizardHeightMode.LargeField ? -32768 :
        s.HeightMode == Mm3dWizardHeightMode.NonLargeField ? 0 : s.CustomNaturePosition;

    public void UpdateNativeHeightStartOptions(Mm3dCalibrationWizardState state, bool startChoice)
    {
        Check(state);
        if (_cfg is null) return;
        // startChoice decides which option is written: either the start choice with automatic Z
        // passed as null, or the reverse. With no CFG loaded, nothing changes.
        _cfg = Core.Mm3dNativeStfEditor.SetWizardOptions(_cfg, null,
            startChoice ? state.NativeHeightStartChoice : null,
            startChoice ? null : state.NativeAutomaticZ);
        state.NativeHeightWorkingAccepted = _stf is not null;
    }

    public void SelectNativeHeightMode(Mm3dCalibrationWizardState state)
    {
        Check(state);
        // The nature position is stored even without a CFG. With an STF loaded, that table also
        // becomes the new height base.
        state.CustomNaturePosition = NativeNature(state);
        if (_cfg is null) return;
        _cfg = Core.Mm3dNativeStfEditor.SetWizardOptions(_cfg,
            state.CustomNaturePosition);
        if (_stf is not null)
        {
            _heightBaseBytes = (byte[])_stf.Clone();
            _heightBase = Core.Mm3dStfV3Parser.Parse(_stf);
            state.NativeHeightWorkingAccepted = true;
        }
    }

    public void AcceptNativeHeightReference(
        Mm3dCalibrationWizardState state, bool natureReference)
    {
        Check(state);
        if (!state.NativeHeightSequence) throw new InvalidOperationException("Open the native height reference sequence.");
        // With natureReference, the nature position and working distance are written into the CFG
        // first. The reference rows are rebuilt only once HeightReferenceMeasured is set.
        if (natureReference && _cfg is not null)
        {
            _cfg = Core.Mm3dNativeStfEditor.SetWizardOptions(_cfg,
                NativeNature(state), null, null, state.WorkingDistanceMm);
            if (_stf is not null) state.NativeHeightWorkingAccepted = true;
        }
        if (!state.HeightReferenceMeasured) return;
        // Z limits are stored relative to Z0, so ZMin 5 mm with Z0 2 mm becomes 3 mm.
        var values = new Core.Mm3dFocusConfigValues((int)state.SMin, (int)state.SMax,
            state.ZMinMm - state.Z0Mm, state.ZMaxMm - state.Z0Mm, state.XZFactor, state.YZFactor,
            NativeNature(state), state.WorkingDistanceMm);
        // Any existing CFG is parsed so that ReconcileReferences sees the saved values. The new
        // CFG is built over the old one, or over empty bytes.
        var saved = _cfg is null ? null : Core.Mm3dFocusConfigParser.Parse(_cfg);
        var updatedStf = Core.Mm3dNativeStfEditor.ReconcileReferences(_stf, saved, values);
        var updatedCfg = Core.Mm3dFocusConfigWriter.Build(_cfg ?? [], values);
        // A new three-point reference replaces an older layer model; stale fields are not hidden.
        _height = null; _heightConfiguration = null; _heightPositionLive = false;
        _nativeZReadyIndex = null;
        _stf = updatedStf; _cfg = updatedCfg; _heightBaseBytes = (byte[])updatedStf.Clone(); _heightBase = Core.Mm3dStfV3Parser.Parse(updatedStf);
        var parsed = Core.Mm3dFocusConfigParser.Parse(updatedCfg);
        // Jump speed and delay are read back from the written CFG rather than taken from the
        // inputs.
        state.FocusJumpSpeedMmPerSecond = parsed.FocusJumpSpeedMmPerSecond; state.FocusJumpDelayMilliseconds = parsed.FocusJumpDelayMilliseconds;
        // Height rows are cleared, and the Z start must be acknowledged again for the new
        // reference.
        state.NativeHeightWorkingAccepted = true; state.NativeHeightStartAcknowledged = false; state.HeightRows.Clear();
        // When a plane correction exists, its reference focus is recomputed from the new table.
        if (_planeCor is not null) _planeReferenceFocusS = ReferenceFocusS();
        InvalidateFrom(Mm3dWizardStage.Height, state);
    }

    /// <summary>
    /// Without native focus settings the basis is returned unchanged; the null-forgiving operator
    /// assumes it is present.
    /// </summary>
    private byte[] AcceptedNativeFocusConfig(Mm3dCalibrationWizardState state, byte[]? basis) =>
        state.NativeFocusSettings is null
            ? basis!
            : Core.Mm3dFocusConfigWriter.Build(basis ?? [], state.NativeFocusSettings);

    public void ApplyNativeFocusSettings(
        Core.Mm3dFocusConfigValues values, Mm3dCalibrationWizardState state)
    {
        Check(state);
        ArgumentNullException.ThrowIfNull(values);
        // The writer builds on the working CFG if there is one. Otherwise it uses the original
        // focus configuration when the source has a focus mapping, and failing that, empty bytes.
        var basis = _cfg ?? (_original?.HasFocusMapping == true
            ? _sources[_original.FocusConfigPath] : []);
        var bytes = Core.Mm3dFocusConfigWriter.Build(basis, values);
        var saved = Core.Mm3dFocusConfigParser.Parse(bytes);
        // Values are stored with the jump speed and delay the writer actually saved, and every
        // field is then mirrored into the state. A nature position of -32768 sets LargeField, 0
        // sets NonLargeField, and anything else sets CustomNatural.
        state.NativeFocusSettings = values with
        {
            FocusJumpSpeedMmPerSecond = saved.FocusJumpSpeedMmPerSecond,
            FocusJumpDelayMilliseconds = saved.FocusJumpDelayMilliseconds
        };
        _cfg = bytes;
        state.SMin = values.SMin; state.SMax = values.SMax;
        state.ZMinMm = values.ZMin; state.ZMaxMm = values.ZMax;
        state.WorkingDistanceMm = values.WorkingDistance;
        state.XZFactor = values.XZFactor; state.YZFactor = values.YZFactor;
        state.FocusJumpSpeedMmPerSecond = saved.FocusJumpSpeedMmPerSecond;
        state.FocusJumpDelayMilliseconds = saved.FocusJumpDelayMilliseconds;
        state.CustomNaturePosition = values.NaturePosition;
        state.HeightMode = values.NaturePosition == -32768 ? Mm3dWizardHeightMode.LargeField :
            values.NaturePosition == 0 ? Mm3dWizardHeightMode.NonLargeField : Mm3dWizardHeightMode.CustomNatural;
        // Any settings change drops the Z start acknowledgement and the ready position.
        state.NativeHeightStartAcknowledged = false;
        _nativeZReadyIndex = null;
        InvalidateFrom(Mm3dWizardStage.Height, state);
    }

    /// <summary>
    /// Every Z call goes through this property, which throws when no Z motion is set.
    /// </summary>
    private IMm3dCalibrationZMotion ZMotion => _zMotion ?? throw new InvalidOperationException("Z 轴未连接。 / Z axis is unavailable.");

    public Mm3dCalibrationZControlSession GetNativeZControlSession()
    {
        // The session is created once and reused. Presets go under the local app-data Settings
        // folder, or are not stored when that directory is unknown.
        if (_nativeZControlSession is not null) return _nativeZControlSession;
        if (ZMotion is not IMm3dCalibrationZControlMotion control)
            throw new NotSupportedException(
                "Z 轴运行时没有独立轴控能力。 / The Z runtime does not support manual calibration controls.");
        var root = AppContext.Current?.LocalAppDataDirectory;
        var store = string.IsNullOrWhiteSpace(root)
            ? null
            : Path.Combine(root, "Settings", "Mm3dCalibrationZPresets.json");
        return _nativeZControlSession = new Mm3dCalibrationZControlSession(control, store);
    }

    public Task<double> ReadNativeZAsync(CancellationToken ct) => ZMotion.ReadAsync(ct);

    public Task<double> JogNativeZAsync(double deltaMm, CancellationToken ct) =>
        ZMotion.JogAsync(deltaMm, ct);

    public async Task CaptureNativeZStartAsync(Mm3dCalibrationWizardState state, CancellationToken ct)
    {
        Check(state);
        if (!state.NativeHeightSequence || !state.NativeAutomaticZ || !state.HeightReferenceMeasured)
            throw new InvalidOperationException("Open the automatic Z starting step first.");
        // Acknowledgement and ready index are cleared before the await, so a failed or cancelled
        // capture leaves them cleared. Success marks position 0 as ready.
        state.NativeHeightStartAcknowledged = false; _nativeZReadyIndex = null;
        await ZMotion.CaptureStartAsync(state.NativeHeightStartZ, ct);
        _nativeZReadyIndex = 0; state.NativeHeightStartAcknowledged = true;
    }

    public async Task MoveNativeZPositionAsync(int index, Mm3dCalibrationWizardState state,
        CancellationToken ct)
    {
        Check(state);
        EnsureCurrentHeightRowPosition(state);
        if (!state.NativeHeightSequence || !state.NativeAutomaticZ ||
            index < 0 || index >= state.HeightRows.Count)
            throw new InvalidOperationException("Select a valid automatic Z position.");
        // Any exception from the verify or move clears the acknowledgement and ready index before
        // it is rethrown.
        try
        {
            // When the target Z equals the current layer's, the axis is verified rather than
            // moved.
            if (state.HeightRows[index].TargetZ == state.HeightRows[state.CurrentHeightLayerIndex].TargetZ)
                await ZMotion.VerifyAsync(ct);
            else await ZMotion.MoveToRelativeAsync(state.HeightRows[index].TargetZ, ct);
            _nativeZReadyIndex = index;
        }
        catch { state.NativeHeightStartAcknowledged = false; _nativeZReadyIndex = null; throw; }
    }

    /// <summary>
    /// Stops only the Z adapter owned by the wizard.
    /// </summary>
    public void Dispose()
    {
        ClearGridTrialPreparation();
        if (_ownsZMotion) _zMotion?.Dispose();
    }

    private void RequireNativeZArrival(Mm3dCalibrationWizardState state, int index)
    {
        // Arrival is enforced only in the automatic native sequence, where the layer index must
        // equal the last position reached.
        if (state.NativeAutomaticZ && state.NativeHeightSequence &&
            _nativeZReadyIndex != index)
            throw new InvalidOperationException(
                "请等待 Z 轴到达当前校正位置。 / Wait for Z to reach the calibration position.");
    }

    public void ApplyNativeHeightFocus(double deltaMm, Mm3dCalibrationWizardState state)
    {
        RequireNativeHeight(state, Core.Mm3dHeightCalibrationStage.Focus);
        // Edits start from _heightBase, and ReplaceNativeWorkingTable makes each result the new
        // base, so successive focus or scale edits build on one another.
        ReplaceNativeWorkingTable(Core.Mm3dNativeStfEditor.ApplyFocusMillimetres(_heightBase!,
            _height!.Configuration, _height.CurrentLayer.TargetZMm, deltaMm), state);
    }

    public void ApplyNativeHeightScale(double plusX, double plusY, double minusX, double minusY,
        double offsetX, double offsetY, Mm3dCalibrationWizardState state)
    {
        RequireNativeHeight(state, Core.Mm3dHeightCalibrationStage.ScaleAndOffsets);
        ReplaceNativeWorkingTable(Core.Mm3dNativeStfEditor.ApplyScale(_heightBase!,
            _height!.CurrentLayer.TargetZMm, plusX, plusY, minusX, minusY, offsetX, offsetY), state);
    }

    public void ReturnToNativeHeightFocus(Mm3dCalibrationWizardState state)
    {
        RequireNativeHeight(state, Core.Mm3dHeightCalibrationStage.ScaleAndOffsets);
        // Allowed only from the scale-and-offsets step.
        _height!.ReturnToNativeFocus(); SyncHeight(state);
        InvalidateFrom(Mm3dWizardStage.Height, state);
    }

    private void RequireNativeHeight(Mm3dCalibrationWizardState state,
        Core.Mm3dHeightCalibrationStage stage)
    {
        Check(state); RequirePrevious(Mm3dWizardStage.Height, state);
        // The height model must be the native manual sequence, built for the current height
        // configuration and at the requested step.
        if (!state.NativeHeightSequence || _height?.NativeManualSequence != true ||
            _heightConfiguration != HeightConfiguration(state) ||
            _height.Stage != stage)
            throw new InvalidOperationException("Open the current native height calibration step.");
        EnsureCurrentHeightRowPosition(state);
    }

    private void ReplaceNativeWorkingTable(byte[] bytes, Mm3dCalibrationWizardState state)
    {
        var parsed = Core.Mm3dStfV3Parser.Parse(bytes);
        // A table with fewer than three parsed rows is refused before any state changes.
        if (parsed.Rows.Count < 3) throw new InvalidDataException("The runtime STF requires three reference rows.");
        _height!.AdoptNativeWorkingTable(parsed);
        // _stf gets its own copy, while the base keeps the bytes passed in.
        _heightBaseBytes = bytes; _heightBase = parsed; _stf = (byte[])bytes.Clone();
        state.NativeHeightWorkingAccepted = true;
        if (_planeCor is not null) _planeReferenceFocusS = ReferenceFocusS();
        foreach (var row in state.HeightRows)
        {
            // The edited absolute rows are now the focus baseline.
            row.FocusCompensationS = 0;
            row.ValueA = row.ValueB = row.ValueC = row.ValueD = 1; row.OffsetXmm = row.OffsetYmm = 0;
        }
        SyncHeight(state);
        InvalidateFrom(Mm3dWizardStage.Height, state);
    }

    public void ResetCorrection(Mm3dCalibrationWizardState state, bool resetFocus)
    {
        // Refused while a trial is running.
        if (_busy) throw new InvalidOperationException("Stop the current trial before resetting calibration.");
        ArgumentNullException.ThrowIfNull(state);
        // Keeping the focus requires a usable XY domain. The basis is a clone of the first
        // available of the focus, accepted, basis and loaded XY.
        if (!resetFocus) RequireRecoveredXyDomain();
        _resetXyBasis = resetFocus ? null : CloneXy(
            _focusXy ?? _acceptedXy ?? _basisXy ?? LoadedXy(state));
        // The first 8 bytes of every 12-byte record are zeroed (the same part SameRawXy compares),
        // leaving the last 4 bytes of each record.
        if (_resetXyBasis is not null)
            for (var i = 0; i < _resetXyBasis.Cor.Length; i += 12) Array.Clear(_resetXyBasis.Cor, i, 8);
        state.ResetBase = true; _bowGeometry = NeutralWorkingFormula(state.FieldMm);
        InvalidateFrom(Mm3dWizardStage.Baseline, state);
        // Without a basis, as when the focus is reset, the base table is all zeros at the original
        // table length. _xyBase starts as a copy of it.
        _baseCor = _resetXyBasis is null ? new byte[_originalCor.Length] : (byte[])_resetXyBasis.Cor.Clone();
        _xyBase = (byte[])_baseCor.Clone();
    }
}
