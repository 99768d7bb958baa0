/*
 * Runs the barrel/pincushion XY grid correction as a child session and folds its result back into
 * this workflow. CreateBarrelGridSession exports the loaded lens to a temporary package, builds a
 * child workflow restricted to manual grid XY input, and records a binding of that package's file
 * bytes, a parent state stamp and the working domain. The child keeps a receipt of its saved state
 * and files per lens path. AcceptBarrelGridSession checks binding, stamps, file bytes, domain and
 * unchanged raw focus values, then publishes a new package directory and rebases the parent onto
 * the published correction. AbandonBarrelGridSession discards the child.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Presentation;
using TELVIBEX.Resources;

namespace TELVIBEX.Window.SystemParameters;

internal sealed partial class Mm3dCalibrationWorkflow : IMm3dCalibrationWizardBackend
{
    /// <summary>
    /// Set only on the child built in CreateBarrelGridSession; RegisterBarrelGridCandidate does
    /// nothing unless it is true.
    /// </summary>
    bool _barrelGridChild;
    CancellationTokenSource? _activeBowCancellation;
    Mm3dLensGeometry? _bowGeometry;
    readonly Mm3dLensPackage _original;
    readonly IMm3dCalibrationTrialRunner _runner;
    readonly IMm3dCalibrationZMotion _zMotion;
    readonly bool _ownsZMotion;
    /// <summary>
    /// After a grid session is accepted, the three XY buffers and _baseCor are set to separate
    /// clones of the published correction, and _planeCor to a clone or null.
    /// </summary>
    byte[] _baseCor, _xyBase, _xyCor, _planeCor, _stf, _cfg, _heightBaseBytes;
    /// <summary>
    /// Used in ExportRetainedDirectionalFocusMetadata as one of the tables a stored directional
    /// focus hash may be bound to.
    /// </summary>
    readonly byte[] _originalCor;
    FocusXySnapshot? _resetXyBasis;
    Mm3dHeightCalibrationSession? _height;
    Mm3dStfV3Table? _heightBase;
    string? _heightConfiguration;
    string _xyStamp;
    Mm3dWizardTrialPlan? _issuedPlan;
    TrialBinding? _trialBinding;
    /// <summary>
    /// Accept and Abandon both refuse to proceed while the child's _busy is set.
    /// </summary>
    bool _busy, _validationPassed, _heightPositionLive;
    double? _planeReferenceFocusS;
    const string PhotoGridRevision = "METRIC_PHOTO_INVERSE/1";
    // 带版本的算法标识必须精确匹配 SOLROVIA 生成器压入校正表头的值。
    const string PolynomialWorkflowRevision =
        "GLOBAL_NATURAL_CUBIC_COORDINATE_INVERSE/1;NEW_Z=LOCAL_BISPLINE/1";
    string? _lastCompletedFocusDiagnostic;
    /// <summary>
    /// CreateBarrelGridSession falls back in the order accepted, then basis, then loaded snapshot
    /// when the focus XY must be restored.
    /// </summary>
    FocusXySnapshot? _acceptedXy, _basisXy, _focusXy;
    string? _xyDomainRecoveryError;
    int? _nativeZReadyIndex;
    Mm3dCalibrationZControlSession? _nativeZControlSession;
    byte[]? _outputKStf;
    byte[]? _outputKCfg;
    bool _outputKOnly;
    PhotoFocusTrial? _photoFocusTrial;
    PhotoFocusAnalysisResult? _photoFocusAnalysis;
    string? _photoFocusCompletedDefinition, _photoFocusXyHash;
    GridMarkPreparation? _gridMarkPreparation;
    /// <summary>
    /// Prefers the focus snapshot's table, then the current XY table, and throws when neither
    /// exists; Accept compares the child's value byte for byte with the saved grid file.
    /// </summary>
    byte[] FocusXyCor => _focusXy?.Cor ?? _xyCor ?? throw new InvalidOperationException("Compute the current XY correction first.");

    public Mm3dBarrelGridSession CreateBarrelGridSession(Mm3dCalibrationWizardState state)
    {
        // The restore below runs only when no correction table can be saved, so the exported
        // candidate reflects an accepted XY rather than an unsaved one.
        Check(state);
        // 无法保存校正表时，先把聚焦 XY 恢复为已接受的快照。
        if (!CanSaveCorrectionTable)
        {
            var snapshot = _acceptedXy ?? _basisXy ?? LoadedXy(state);
            ValidateFocusXy(snapshot, state);
            _focusXy = CloneXy(snapshot);
            // The table is cloned, so later edits to _xyCor do not write into the snapshot's
            // array.
            _xyCor = (byte[])snapshot.Cor.Clone();
        }
        var domain = GetFocusDomain(state);

        // 临时父页始终指向当前的加载镜头，并只把划分畸变网格暴露给子页。
        // 线条、十字和点阵图案完全由该镜头的校正表计算。
        var tempRoot = Path.Combine(Path.GetTempPath(), "SOLROVIA", "BarrelGrid", Guid.NewGuid().ToString("N"));
        var candidate = ExportCandidatePackage(state, tempRoot);
        // Both the physical field and the coordinate span must match the accepted domain, within
        // SameNumber's relative tolerance.
        if (!SameNumber(candidate.PhysicalFieldSizeMm, domain.WorkingFieldMm)
            || !SameNumber(candidate.Lens.CoordinateSpanMm, domain.AddressSpanMm))
            throw new InvalidDataException("当前镜头的校正范围与已接受的幅面不一致。");
        // This byte snapshot of the parent package is what CheckPackageFiles later compares
        // against and what PublishBarrelGridCandidate copies from.
        var files = PackageFiles(candidate);
        // The child shares this workflow's trial runner and Z motion but loads the exported
        // candidate lens.
        var child = new Mm3dCalibrationWorkflow(candidate.LensPath, _runner, _zMotion)
        {
            _barrelGridChild = true
        };
        var childState = child.CreateDefaultState();
        childState.Method = Mm3dWizardMethod.Grid;
        childState.NativeFactoryGeometry = true;
        childState.BarrelGridXyOnly = true;
        childState.XyInputKind = Mm3dWizardXyInputKind.Manual;
        childState.SparseXyFit = childState.UsePhotoGridInverse = childState.DirectProportional = false;
        childState.FieldMm = domain.WorkingFieldMm;
        childState.K = domain.K;
        childState.CalibrationSpanMm = domain.CalibrationSpanMm;
        childState.CenterLineMeasuredShortMm = domain.CalibrationSpanMm;
        childState.CenterLineCommandMm = domain.WorkingFieldMm;
        childState.NativeRangeLocked = true;
        // Height and plane focus are switched off so the child produces only an XY result.
        childState.EnableHeight = childState.EnablePlaneFocus = false;
        // 图案中心和原位平面焦点是同一系统标定的两部分，不能在网格子页半写并弃掉。
        childState.RetainBaselinePlaneFocus = true;
        childState.PlaneFocusMethod = Mm3dPlaneFocusMethod.Radial;
        childState.Interpolation = state.Interpolation;
        var availableGridSizes = child.Domain(childState).SupportedGridSizes;
        // Keeps the parent's grid size when the child's domain supports it; otherwise takes the
        // first supported size.
        childState.GridSize = availableGridSizes.Contains(state.GridSize) ? state.GridSize : availableGridSizes.First();
        childState.Trial = CopyFocusValue(state.Trial);
        childState.Trial.Pattern = Mm3dWizardPattern.Line;
        // Trials run at Z 0 on the full line pattern, not on selected points only.
        childState.Trial.TestZMm = 0d;
        childState.Trial.SelectedOnly = false;
        childState.OutputDirectory = state.OutputDirectory;
        // 子状态接受的是临时父页的基准；子页成功保存产物作为候选。只有
        // 桶形/枕形图专用外壳发布，父页留下对应图形的记录。
        child.CommitStage(Mm3dWizardStage.Baseline, childState);
        child.CommitStage(Mm3dWizardStage.Range, childState);
        child.GenerateRows(Mm3dWizardStage.Xy, childState);
        var session = new Mm3dBarrelGridSession(child, childState);
        // The stamp recorded here is compared in Accept; any change to the parent's optical
        // parameters in between rejects the result.
        _barrelGridSessions.Add(session, new(candidate, files, BowStateStamp(state), domain));
        return session;
    }

    /// <summary>
    /// Relative tolerance with a floor of 1: for 100 and 100+1e-11 the limit is 100*1e-12 = 1e-10,
    /// so they match; NaN or infinity never matches.
    /// </summary>
    static bool SameNumber(double a, double b)
        => double.IsFinite(a) && double.IsFinite(b)
           && Math.Abs(a - b) <= Math.Max(1d, Math.Max(Math.Abs(a), Math.Abs(b))) * 1e-12;

    /// <summary>
    /// Reads only the top level of the lens directory, keyed by file name without case, so lookups
    /// such as "Calibration-Session.json" still hit.
    /// </summary>
    static Dictionary<string, byte[]> PackageFiles(Mm3dLensPackage package)
        => Directory.GetFiles(Path.GetDirectoryName(package.LensPath)!)
            .ToDictionary(path => Path.GetFileName(path), File.ReadAllBytes, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Checks only files present in the snapshot; each must still exist with identical bytes, while
    /// files added since are not examined.
    /// </summary>
    static void CheckPackageFiles(Mm3dLensPackage package, IReadOnlyDictionary<string, byte[]> files)
    {
        var directory = Path.GetDirectoryName(package.LensPath)!;
        foreach (var item in files)
        {
            var path = Path.Combine(directory, item.Key);
            if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(item.Value))
                throw new InvalidDataException("本轮格点校正的基准或候选文件已改变，请重新进入。");
        }
    }

    static void ValidateBarrelGridInputs(Mm3dCalibrationWizardState state)
    {
        // Applies only to grid-only child states; other states pass unchecked.
        if (!state.BarrelGridXyOnly) return;
        if (!state.NativeFactoryGeometry || state.Method != Mm3dWizardMethod.Grid
            || state.XyInputKind != Mm3dWizardXyInputKind.Manual || state.SparseXyFit || state.UsePhotoGridInverse)
            throw new InvalidDataException("桶形／枕形格点校正使用当前镜头的 XY 格点测量。");
        if (state.Trial.Pattern == Mm3dWizardPattern.ZSteps)
            throw new InvalidDataException("桶形／枕形格点校正只输出 XY 图案，请选择网格线、十字或点。");
    }
    void RegisterBarrelGridCandidate(Mm3dCalibrationWizardState state, Mm3dLensPackage package)
    {
        if (!_barrelGridChild) return;
        ValidateBarrelGridInputs(state);
        // Keyed by the full path, so Accept finds the receipt whether the result path was given
        // relative or absolute; a later save replaces the earlier receipt.
        _barrelGridReceipts[Path.GetFullPath(package.LensPath)] = new(state, PackageFiles(package));
    }

    public Mm3dLensPackage AcceptBarrelGridSession(Mm3dBarrelGridSession session,
        Mm3dLensPackage childResult, Mm3dCalibrationWizardState state)
    {
        Check(state);
        // The session must have been created by this instance and its child must be a workflow of
        // this type.
        if (session is null || !_barrelGridSessions.TryGetValue(session, out var binding)
            || childResult is null || session.ChildBackend is not Mm3dCalibrationWorkflow child)
            throw new InvalidOperationException("格点校正结果不属于当前镜头会话。");
        if (BowStateStamp(state) != binding.ParentStamp)
            throw new InvalidOperationException("父页的光学参数已改变，请保留测量并重新进入格点校正。");
        if (child._busy) throw new InvalidOperationException("请先停止当前格点试刻。");
        // Parent files are verified before the child's, so a changed baseline fails even if the
        // child result is intact.
        CheckPackageFiles(binding.Package, binding.Files);

        if (!child._barrelGridReceipts.TryGetValue(Path.GetFullPath(childResult.LensPath), out var receipt))
            throw new InvalidOperationException("请先保存此格点会话的校正结果。");
        child.Check(receipt.State);
        child.RequireExportXy(receipt.State);
        // The child result must still be byte-identical to what was on disk when its receipt was
        // recorded.
        CheckPackageFiles(childResult, receipt.Files);
        var candidate = Mm3dLensPackageService.Inspect(childResult.LensPath);
        var correction = File.ReadAllBytes(candidate.GridPath);
        // 子会话必须仍是在同一父状态上生成的候选；业务代码不得把桶形目标
        // 静默改成直线目标后发布。
        if (!child.FocusXyCor.AsSpan().SequenceEqual(correction)
            || !SameNumber(candidate.PhysicalFieldSizeMm, binding.Domain.WorkingFieldMm)
            || !SameNumber(candidate.Lens.CoordinateSpanMm, binding.Domain.AddressSpanMm)
            || !SameNumber(receipt.State.FieldMm, binding.Domain.WorkingFieldMm)
            || !SameNumber(receipt.State.CalibrationSpanMm, binding.Domain.CalibrationSpanMm)
            || !SameNumber(receipt.State.K, binding.Domain.K))
            throw new InvalidDataException("格点候选与本轮已接受的校正表或幅面不一致。");
        // 子轮的聚焦面强制没有产物。已保存的发布必须仍逐字节地重放原测点，
        // 表头规范化只能改 XY 头部，不能因此改变父页的聚焦轴修正。
        if (!SameRawFocus(binding.Files[Path.GetFileName(binding.Package.GridPath)], correction))
            throw new InvalidDataException("XY 格点校正不能替换原有的聚焦轴校正。");

        // 先备份退役的 XY 测点史记录，再发布。历史必须同留在最终包和父页。
        var retiredXyHistory = CaptureRetiredXyMeasurements(state);
        // Publishing happens before the rebase, which clears rows and accepted stamps; the history
        // captured above still reflects the retired rows.
        var package = PublishBarrelGridCandidate(binding, candidate, receipt, correction, state, retiredXyHistory);
        RebaseAfterBarrelGrid(state, binding, correction, retiredXyHistory, receipt.State);
        _barrelGridSessions.Remove(session);
        // The session is removed and the child disposed only after publish and rebase have both
        // succeeded; any exception above leaves the session open.
        child.Dispose();
        return package;
    }

    public void AbandonBarrelGridSession(Mm3dBarrelGridSession? session)
    {
        // Null or unknown sessions are ignored, so a second abandon is harmless.
        if (session is null || !_barrelGridSessions.TryGetValue(session, out _)) return;
        var child = (Mm3dCalibrationWorkflow)session.ChildBackend;
        // Throwing while busy leaves the session registered, so it can be abandoned again after
        // stopping.
        if (child._busy)
            throw new InvalidOperationException("请先停止当前格点试刻。");
        _barrelGridSessions.Remove(session);
        child.Dispose();
    }

    static bool SameRawFocus(byte[]? a, byte[]? b)
    {
        // 保留的聚焦轴和固定的 XY 格点都使用 50700 B 的镜头空间校正表，
        // 保留的只是每个测量的 float 聚焦坐标。校验绝对位置可发现任何正交覆盖。
        if (a is null || b is null || a.Length != 50700 || b.Length != a.Length) return false;
        // Starting at offset 8 with a stride of 12, only the four bytes at that position in each
        // 12-byte record are compared; bytes 0 to 7 of each record may differ.
        for (int i = 8; i < a.Length; i += 12)
            if (!a.AsSpan(i, 4).SequenceEqual(b.AsSpan(i, 4))) return false;
        return true;
    }
    // Baseline-shared v2 saves that already used the current directional
    // measurement may run the ordinary polynomial XY.  Its output remains the
    // source file and its published v3, while the saved decimal samples and
    // directional evidence retain the unchanged XYA basis.  TELVIBEX's saved-run
    // metadata is the only authorization; the sample header alone is not.
    string ExportRetainedDirectionalFocusMetadata(Mm3dCalibrationWizardState state, byte[] correction, Mm3dCalibrationDomain domain)
    {
        var saved = state.StoredDirectionalFocus;
        // A table binds the stored samples only when its hash equals the saved hash and its raw
        // focus bytes equal those of the correction.
        bool Bound(byte[]? bytes)
            => bytes is not null && string.Equals(saved.CorSha256, Hash(bytes), StringComparison.OrdinalIgnoreCase)
                                 && SameRawFocus(bytes, correction);
        // No settings, no focus values, another algorithm, or a different span or K yields an
        // empty result, meaning no metadata line.
        if (saved?.Settings is null || saved.FocusValues is null
            || saved.Algorithm != "DIRECTIONAL_NATURAL_CUBIC_ANGULAR_LINEAR/1"
            || !SameNumber(saved.AddressSpanMm, domain.AddressSpanMm) || !SameNumber(saved.K, domain.K))
            return "";
        var rawHash = Hash(correction);
        // 桶形/枕形 XY 完成后应存储原始已接受快照。历史上若恢复状态失败，则旧
        // 二进制快照可能仍以其自己的源哈希保存；仅接受基线快照正好匹配该源，
        // 将此桶形图作为具有同一 Interpolation 的直接相关验证输出。绝不宽松到其他校正。
        if (!string.Equals(saved.CorSha256, rawHash, StringComparison.OrdinalIgnoreCase)
            && !Bound(_originalCor) && !Bound(_baseCor)) return "";
        saved = CopyFocusValue(saved);
        saved.CorSha256 = rawHash;
        // Emits one header line of the form key=JSON ending in CRLF, with the sample hash set to
        // the correction being exported.
        return $"SOLROVIADirectionalFocusSamples={JsonSerializer.Serialize(saved)}\r\n";
    }
    Mm3dXyMeasurementHistory? CaptureRetiredXyMeasurements(Mm3dCalibrationWizardState state)
    {
        // Returns null when there are no rows, no visual input path and no photo evidence, so no
        // empty history entry is added.
        if (state.ProportionalRows.Count == 0 && state.GridRows.Count == 0
            && string.IsNullOrEmpty(state.VisualInputPath) && state.PhotoMeasurementEvidence is null) return null;
        return new()
        {
            BaselineRevision = state.BaselineRevision, BasisCorSha256 = Hash(_xyBase), BasisCor = (byte[])_xyBase!.Clone(),
            Method = state.Method, Interpolation = state.Interpolation, InputKind = state.XyInputKind,
            FieldMm = state.FieldMm, K = state.K, CalibrationSpanMm = state.CalibrationSpanMm,
            RingCount = state.RingCount, GridSize = state.GridSize, DirectProportional = state.DirectProportional,
            SparseXyFit = state.SparseXyFit, UsePhotoGridInverse = state.UsePhotoGridInverse,
            ProportionalRows = CopyFocusValue(state.ProportionalRows.ToList()), GridRows = CopyFocusValue(state.GridRows.ToList()),
            ProportionalSources = [.. state.ProportionalRows.Select(row => row.Source)], GridSources = [.. state.GridRows.Select(row => row.Source)],
            // 此历史会生命周期捆绑到被替换的 XY 基准以及需要重新测量的派生状态。
            VisualInputsJson = JsonSerializer.Serialize(new { state.VisualInputPath, state.VisualSourceHash,
                state.VisualReferenceRevision, state.VisualBasisCor, state.VisualSourceFiles,
                state.VisualUnboundBaselineReviewed, PhotoMeasurementEvidence = state.PhotoMeasurementEvidence })
        };
    }
    Mm3dLensPackage PublishBarrelGridCandidate(BarrelGridBinding binding, Mm3dLensPackage candidate,
        BarrelGridReceipt receipt, byte[] correction, Mm3dCalibrationWizardState state, Mm3dXyMeasurementHistory? history)
    {
        // The published package goes in a new sibling folder next to the candidate, so neither the
        // parent nor the candidate files are overwritten.
        var final = Path.Combine(Path.GetDirectoryName(candidate.LensPath)!, $"BarrelGrid-{Guid.NewGuid():N}");
        Directory.CreateDirectory(final);
        // 基准父页产物是本次结果的一部分；会话与验证记录另行写入。
        foreach (var item in binding.Files)
        {
            // Parent session and validation records are skipped because new ones for this result
            // are written below.
            if (item.Key.Equals("calibration-session.json", StringComparison.OrdinalIgnoreCase)
                || item.Key.Equals("calibration-validation.json", StringComparison.OrdinalIgnoreCase)) continue;
            File.WriteAllBytes(Path.Combine(final, item.Key), item.Value);
        }
        var hash = Hash(correction);
        // The correction replaces the parent's grid file under the parent's file name.
        File.WriteAllBytes(Path.Combine(final, Path.GetFileName(binding.Package.GridPath)), correction);
        // The lens file is read as UTF-16 from the snapshot and any byte-order mark is removed
        // before the header lines are rewritten.
        var lens = Encoding.Unicode.GetString(binding.Files[Path.GetFileName(binding.Package.LensPath)]).TrimStart('\uFEFF');
        // (?im) makes ^ match each line start and ignores case; the rest of the matching line is
        // replaced, and a missing key leaves the text unchanged.
        lens = Regex.Replace(lens, @"(?im)^(SOLROVIAPlanarFocusCorSha256\s*=)[^\r\n]*", match => match.Groups[1].Value + hash);
        // 校验器仅在相同源哈希和域下才信任已有元数据；因此替换表头时必须同步其帧，
        // 否则现存 Cor 图在第一次验证复制时，会被误判为过期而无法通过验证。
        lens = Regex.Replace(lens, @"(?im)^(SOLROVIADirectionalFocusSamples\s*=)([^\r\n]*)", match =>
        {
            var samples = JsonSerializer.Deserialize<Mm3dDirectionalFocusStoredValues>(match.Groups[2].Value);
            // Samples are rehashed only when they were bound to the parent grid's source table;
            // any other binding aborts the publish.
            if (samples is null || !string.Equals(samples.CorSha256, binding.Package.Grid.SourceSha256,
                StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("原聚焦测点与格点基准校正表不一致。");
            samples.CorSha256 = hash;
            return match.Groups[1].Value + JsonSerializer.Serialize(samples);
        });
        lens = Regex.Replace(lens, @"(?im)^(SOLROVIABowGeometryCorSha256\s*=)[^\r\n]*", match => match.Groups[1].Value + hash);
        lens = Regex.Replace(lens, @"(?im)^(SOLROVIAGridAlgorithm\s*=)[^\r\n]*", match => match.Groups[1].Value + receipt.State.Interpolation);
        lens = Regex.Replace(lens, @"(?im)^(SOLROVIAGridSize\s*=)[^\r\n]*", match => match.Groups[1].Value + receipt.State.GridSize);
        var lensPath = Path.Combine(final, Path.GetFileName(binding.Package.LensPath));
        File.WriteAllText(lensPath, lens, Encoding.Unicode);
        if (receipt.Files.TryGetValue("calibration-session.json", out var session))
            File.WriteAllBytes(Path.Combine(final, "calibration-barrel-grid-session.json"), session);
        // Earlier history entries are kept and the newly retired measurements appended; the file
        // is written only when at least one entry exists.
        var xyHistory = (state.XyMeasurementHistory ?? []).ToList();
        if (history is not null) xyHistory.Add(history);
        if (xyHistory.Count > 0) File.WriteAllText(Path.Combine(final,
            "calibration-xy-measurement-history.json"), JsonSerializer.Serialize(xyHistory, JsonOptions), new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(final, "calibration-validation.json"), JsonSerializer.Serialize(new
        {
            schema = "SOLROVIA.CalibrationValidation/1", measured_validation = false, automatic_precision_certification = false,
            method = "BARREL_PINCUSHION_XY_GRID",
            algorithm = GridAlgorithmRevision(receipt.State),
            interpolation = receipt.State.Interpolation.ToString(),
            baseline_cor_sha256 = binding.Package.Grid.SourceSha256, final_cor_sha256 = hash, preserved_raw_z = true,
            domain = binding.Domain
        }, JsonOptions), new UTF8Encoding(false));
        // The returned package is inspected from the new folder, not from the candidate.
        return Mm3dLensPackageService.Inspect(lensPath);
    }

    void RebaseAfterBarrelGrid(Mm3dCalibrationWizardState state, BarrelGridBinding binding, byte[] correction,
        Mm3dXyMeasurementHistory? history, Mm3dCalibrationWizardState gridState)
    {
        // Must run before any state change: a stage is reaffirmed only if its stored stamp still
        // equals the stamp of the unchanged state; Validation is always dropped.
        var reaffirmed = new HashSet<Mm3dWizardStage>(_accepted.Where(item => item.Key != Mm3dWizardStage.Validation && item.Value == Stamp(item.Key, state)).Select(item => item.Key));
        // Plane drafts survive only when their key matches one rebuilt from the current baseline
        // revision and ring count; their keys are recomputed after the rebase.
        var preservedPlaneDrafts = (state.PlaneFocusDrafts ?? []).Where(draft =>
        {
            var testState = new Mm3dCalibrationWizardState { BaselineRevision = state.BaselineRevision, PlaneRingCount = draft.RadialRingCount };
            return draft.Key == PlaneDraftKey(testState, draft.Method, draft.Directional ?? new());
        }).ToArray();
        state.Interpolation = gridState.Interpolation;
        // The child's grid size is adopted only when this domain supports it.
        if (Domain(state).SupportedGridSizes.Contains(gridState.GridSize)) state.GridSize = gridState.GridSize;
        var xy = new FocusXySnapshot { Cor = (byte[])correction.Clone(), FieldMm = binding.Domain.WorkingFieldMm,
            K = binding.Domain.K, CalibrationSpanMm = binding.Domain.CalibrationSpanMm,
            AddressSpanMm = binding.Domain.AddressSpanMm, Method = state.Method, RingCount = state.RingCount,
            GridSize = gridState.GridSize, Interpolation = gridState.Interpolation, BaselineRevision = state.BaselineRevision };
        _baseCor = (byte[])correction.Clone(); _xyBase = (byte[])correction.Clone();
        _xyCor = (byte[])correction.Clone();
        _basisXy = CloneXy(xy); _acceptedXy = CloneXy(xy); _focusXy = CloneXy(xy); _xyDomainRecoveryError = null;
        // A plane focus table is kept only if the PlaneFocus stage was reaffirmed; otherwise it is
        // cleared and the reference focus is left as it was.
        _planeCor = reaffirmed.Contains(Mm3dWizardStage.PlaneFocus) ? (byte[])correction.Clone() : null;
        // 基准聚焦本身未更改，沿用父页的映射文件。
        _stf = binding.Package.HasFocusMapping ? (byte[])binding.Files[Path.GetFileName(binding.Package.StfPath)].Clone() : null;
        _cfg = binding.Package.HasFocusMapping ? (byte[])binding.Files[Path.GetFileName(binding.Package.FocusConfigPath)].Clone() : null;
        if (_planeCor is not null) _planeReferenceFocusS = ReferenceFocusS();
        // 定向聚焦测点若绑定在格点基准校正表上，则重新绑定到发布的校正表哈希。
        if (state.StoredDirectionalFocus is not null && string.Equals(
            state.StoredDirectionalFocus.CorSha256, binding.Package.Grid.SourceSha256, StringComparison.OrdinalIgnoreCase)
            && SameNumber(state.StoredDirectionalFocus.AddressSpanMm, binding.Domain.AddressSpanMm)
            && SameNumber(state.StoredDirectionalFocus.K, binding.Domain.K))
        {
            state.StoredDirectionalFocus = CopyFocusValue(state.StoredDirectionalFocus);
            state.StoredDirectionalFocus.CorSha256 = Hash(correction);
        }
        if (history is not null) (state.XyMeasurementHistory ??= []).Add(history);
        state.ProportionalRows = [];
        state.GridRows = [];
        // 发布前的 XY 测量已退役，按发布的校正表重建空白测点。
        var proportionalReference = MeasurementRevision(Mm3dWizardStage.Xy, state);
        var xyDomain = Domain(state);
        if (state.Method == Mm3dWizardMethod.Proportional)
            state.ProportionalRows = new ObservableCollection<Mm3dWizardMeasurementRow>(Enumerable.Range(1, state.RingCount).Select(i => new Mm3dWizardMeasurementRow
            {
                Id = i, Label = $"A/B/C/D {i}", TargetX = xyDomain.CalibrationSpanMm * i / (2 * state.RingCount),
                ReferenceRevision = proportionalReference
            }));
        else
            state.GridRows = new ObservableCollection<Mm3dWizardMeasurementRow>(xyDomain.CreateGridTargets(state.GridSize).Select(point => new Mm3dWizardMeasurementRow
            {
                Id = point.Index, Label = point.Index.ToString(), TargetX = point.MeasuredXmm, TargetY = point.MeasuredYmm,
                ReferenceRevision = proportionalReference
            }));
        // Photo and visual inputs described the retired XY basis, so input returns to manual entry
        // with empty visual fields.
        state.XyInputKind = Mm3dWizardXyInputKind.Manual; state.UsePhotoGridInverse = false; state.PhotoMeasurementEvidence = null;
        state.VisualReferenceRevision = state.VisualSummary = state.VisualSourceHash = state.VisualInputPath = "";
        state.VisualBasisCor = null; state.VisualSourceFiles.Clear(); state.VisualUnboundBaselineReviewed = false;
        // Plane focus and height rows keep their values but are rebound to the revision derived
        // from the new XY.
        foreach (var stage in new[] { Mm3dWizardStage.PlaneFocus, Mm3dWizardStage.Height })
        {
            var reference = MeasurementRevision(stage, state);
            foreach (var row in Rows(stage, state)) row.ReferenceRevision = reference;
        }
        foreach (var draft in preservedPlaneDrafts)
        {
            var draftState = new Mm3dCalibrationWizardState { BaselineRevision = state.BaselineRevision, PlaneRingCount = draft.RadialRingCount };
            draft.Key = PlaneDraftKey(draftState, draft.Method, draft.Directional ?? new());
        }
        if (state.PlaneRows.Count > 0) state.PlaneFocusDraftKey = PlaneDraftKey(state);
        // Xy is always accepted afresh; every accepted stage is restamped against the rebased
        // state.
        _accepted.Clear(); reaffirmed.Add(Mm3dWizardStage.Xy);
        foreach (var stage in reaffirmed) _accepted[stage] = Stamp(stage, state);
        _xyStamp = _accepted[Mm3dWizardStage.Xy];
        // Completed stages are listed in enum order.
        state.CompletedStages = [.. _accepted.Keys.OrderBy(stage => stage)];
        state.Revision++;
        // Trial, validation and photo focus results refer to the old table and are cleared, as are
        // any outstanding grid receipts.
        _validationPassed = false; _issuedPlan = null; _trialBinding = null; _photoFocusTrial = null;
        _photoFocusAnalysis = null; _photoFocusCompletedDefinition = null; _photoFocusXyHash = null;
        _lastCompletedFocusDiagnostic = null; _barrelGridReceipts.Clear();
    }
}
