using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Occt;

namespace TELVIBEX.Window.SystemParameters
{
    internal sealed partial class Mm3dCalibrationWorkflow : IMm3dCalibrationWizardBackend
    {
        /// <summary>
        /// False when no source lens is loaded. Otherwise true only if a metadata line starts with
        /// this setting key, compared case-insensitively.
        /// </summary>
        internal bool IsCorrectionFileEditor => _original?.Lens.MetadataLines.Any(line =>
            line.StartsWith("[Setting] SOLROVIACorrectionEditorIdentity=", StringComparison.OrdinalIgnoreCase)) == true;
        /// <summary>
        /// Works on a clone so the cached bow geometry and the lens are left unchanged. Every
        /// distortion, trapezoid and ortho term is zeroed and advanced distortion is turned off.
        /// Only the field size comes from the argument.
        /// </summary>
        Mm3dLensGeometry NeutralWorkingFormula(double fieldMm)
        {
            var geometry = (_bowGeometry ?? (_original == null ? new Mm3dLensGeometry()
                : Mm3dLensGeometry.FromLens(_original.Lens))).Clone();
            geometry.FieldMm = fieldMm;
            geometry.DistortionX = geometry.DistortionXN = geometry.DistortionY = geometry.DistortionYN = 0d;
            geometry.TrapezoidX = geometry.TrapezoidY = geometry.OrthoX = geometry.OrthoY = 0d;
            geometry.UseDistortionAdvance = false;
            return geometry;
        }
        /// <summary>
        /// The JSON round trip makes a deep copy, so clearing Trial does not touch the caller's
        /// state. Trial settings such as power or frequency can then change without making a bow
        /// session stale. Any change to the accepted stages, corrections, STF, config or bow
        /// geometry changes the stamp.
        /// </summary>
        string BowStateStamp(Mm3dCalibrationWizardState state)
        {
            var copy = JsonSerializer.Deserialize<Mm3dCalibrationWizardState>(
                JsonSerializer.SerializeToUtf8Bytes(state, TrialSnapshotJson), TrialSnapshotJson);
            copy.Trial = new Mm3dWizardTrialSettings();
            return Hash(JsonSerializer.SerializeToUtf8Bytes(
                new { State = copy, _accepted, Xy = FocusXyCor, Plane = _planeCor, Stf = _stf,
                      Cfg = _cfg, Geometry = _bowGeometry }, TrialSnapshotJson));
        }
        /// <summary>
        /// Visual checks are skipped here. The candidate package goes into a fresh GUID folder
        /// under temp, and every file in the lens folder is snapshotted as bytes. The baseline
        /// focus S is the STF value at Z = 0, or the fixed focus S (0 when absent) without focus
        /// mapping.
        /// </summary>
        public Mm3dBowApproximationSession CreateBowSession(Mm3dCalibrationWizardState state)
        {
            Check(state, false);
            var parent = Path.Combine(Path.GetTempPath(), "SOLROVIA", "BowApproximation", Guid.NewGuid().ToString("N"));
            var package = ExportCandidatePackage(state, parent);
            var files = Directory.GetFiles(Path.GetDirectoryName(package.LensPath)).ToDictionary(
                path => Path.GetFileName(path), File.ReadAllBytes, StringComparer.OrdinalIgnoreCase);
            var row = package.HasFocusMapping
                ? Mm3dHeightCalibrationSession.InterpolateOriginal(package.Stf, 0d)
                : new Mm3dStfV3Row(package.Lens.FixedFocusS.GetValueOrDefault(), 0d, 1d, 1d, 1d, 1d, 0d, 0d);
            var geometry = (_bowGeometry ?? Mm3dLensGeometry.FromLens(_original?.Lens ?? package.Lens)).Clone();
            geometry.FieldMm = package.PhysicalFieldSizeMm;
            var session = new Mm3dBowApproximationSession(files[Path.GetFileName(package.GridPath)],
                package.PhysicalFieldSizeMm, package.Lens.CoordinateSpanMm, row.FocusS, geometry);
            _bowSessions.Add(session, new BowBinding(package, files, BowStateStamp(state)));
            return session;
        }
        /// <summary>
        /// Rejects a session this workflow did not create, a state whose stamp moved since
        /// creation, and any snapshotted file that is missing or whose bytes differ. Files added to
        /// the folder later are not detected.
        /// </summary>
        BowBinding RequireBowSession(Mm3dBowApproximationSession session, Mm3dCalibrationWizardState state)
        {
            Check(state, false);
            if (session == null || !_bowSessions.TryGetValue(session, out var binding))
                throw new InvalidOperationException("此桶枕校正不属于当前镜头会话。");
            if (binding.StateStamp != BowStateStamp(state))
                throw new InvalidOperationException("镜头或校正数据已改变，请重新进入桶枕七线逼近。");
            var folder = Path.GetDirectoryName(binding.Package.LensPath);
            foreach (var file in binding.Files)
            {
                var path = Path.Combine(folder, file.Key);
                if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(file.Value))
                    throw new InvalidOperationException("本轮七线试刻的基准文件已改变，请重新进入。");
            }
            return binding;
        }

#if false // repeat of the bow trial run in Mm3dCalibrationWorkflow.TrialCompilation.cs (RunBowTrialAsync)
        /// <summary>
        /// Unlike the apply path, this runs the full Check, including visual validation. The linked
        /// source lets CancelBowTrial stop the run without the caller's token source.
        /// </summary>
        public async Task RunBowTrialAsync(Mm3dBowApproximationSession session,
            Mm3dCalibrationWizardState state, bool preview, bool authorization, CancellationToken token)
        {
            Check(state);
            var binding = RequireBowSession(session, state);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
            _activeBowCancellation = linked;
            // The trial burns from a copy, not from the package itself. The lens text is rewritten
            // as UTF-16, and the table holds the session's current correction in big-endian order.
            var imitationFolder = Path.Combine(Path.GetDirectoryName(binding.Package.LensPath), "BowTrialImitation");
            Directory.CreateDirectory(imitationFolder);
            foreach (var file in binding.Files)
                File.WriteAllBytes(Path.Combine(imitationFolder, file.Key), file.Value);
            var imitationPath = Path.Combine(imitationFolder, Path.GetFileName(binding.Package.LensPath));
            File.WriteAllText(imitationPath, await ReadBinaryTextAsync(binding.Package.LensPath), Encoding.Unicode);
            Mm3dCorrectionTableBuilder.WriteBigEndianTable(session.BuildCorrection(),
                Mm3dCorrectionTableBuilder.GetTablePath(imitationPath));
            RecordBowImitationJustification(imitationFolder, session, true);
            try
            {
                // Only the non-preview options pass the authorization flag.
                var trial = Trial(state, linked.Token, imitationPath, linked.Cancel);
                await _runner.RunAsync(preview
                    ? new Mm3dTrialOptions(false, true, false, false, false, false, false, false, false, true, false)
                    : new Mm3dTrialOptions(false, false, true, authorization, false, false, false, false, false, false, false), null, 0, trial);
            }
            finally
            {
                // Runs even on failure or cancel. The field is cleared before the using disposes
                // the linked source, so a late CancelBowTrial sees null.
                DeleteBowImitationArtifacts(imitationFolder);
                _activeBowCancellation = null;
            }
        }

#endif

        /// <summary>
        /// Does nothing when no bow trial is running.
        /// </summary>
        void CancelBowTrial() => _activeBowCancellation?.Cancel();
        public Mm3dLensPackage ApplyBowSession(Mm3dBowApproximationSession session, Mm3dCalibrationWizardState state)
        {
            var binding = RequireBowSession(session, state);
            var pkg = binding.Package;
            var cor = session.BuildCorrection();
            var hash = Hash(cor);
            // The unique Bow- folder sits inside the package folder, so the snapshot and earlier
            // outputs are never overwritten. The session JSON is not carried over, and the
            // validation JSON is written fresh below.
            var parent = Path.Combine(Path.GetDirectoryName(pkg.LensPath), "Bow-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(parent);
            foreach (var file in binding.Files)
                if (!file.Key.Equals("calibration-session.json", StringComparison.OrdinalIgnoreCase)
                    && !file.Key.Equals("calibration-validation.json", StringComparison.OrdinalIgnoreCase))
                    File.WriteAllBytes(Path.Combine(parent, file.Key), file.Value);
            File.WriteAllBytes(Path.Combine(parent, Path.GetFileName(pkg.GridPath)), cor);
            // Each of these rewrites replaces every matching key line. Directional focus samples
            // are accepted only if they were recorded against the session's baseline table.
            // Otherwise the apply aborts before anything is relabelled with the new hash.
            var lens = WriteBowGeometry(File.ReadAllText(pkg.LensPath), session.SelectedGeometry, hash);
            lens = Regex.Replace(lens, @"(?im)^(SOLROVIAPlanarFocusCorSha256\s*=)[^\r\n]*",
                match => match.Groups[1].Value + hash);
            lens = Regex.Replace(lens, @"(?im)^(SOLROVIADirectionalFocusSamples\s*=)([^\r\n]*)", match =>
            {
                var values = JsonSerializer.Deserialize<Mm3dDirectionalFocusStoredValues>(match.Groups[2].Value);
                if (values == null || !string.Equals(values.CorSha256, session.BaselineSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("聚焦测点与桶枕基准不一致。");
                values.CorSha256 = hash;
                return match.Groups[1].Value + JsonSerializer.Serialize(values);
            });
            var lensPath = Path.Combine(parent, Path.GetFileName(pkg.LensPath));
            File.WriteAllText(lensPath, lens, Encoding.Unicode);
            File.WriteAllText(Path.Combine(parent, "calibration-bow.json"), JsonSerializer.Serialize(new {
                schema = "SOLROVIA.BowApproximation/1",
                method = "SEVEN_LINE_NATIVE_FORMULA_X_THEN_Y",
                baseline_cor_sha256 = session.BaselineSha256,
                final_cor_sha256 = hash,
                field_mm = session.FieldMm,
                address_span_mm = session.AddressSpanMm,
                trial_coordinate_space = "COR_INPUT_GALVO_AXES",
                bends_mm = session.RecordedValues,
                geometry = session.SelectedGeometry,
                confirmed_rounds = session.Round - 1,
                preserved_raw_z = true,
                measured_validation = false
            }, JsonOptions), new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(parent, "calibration-validation.json"), JsonSerializer.Serialize(new {
                schema = "SOLROVIA.CalibrationValidation/1",
                measured_validation = false,
                automatic_precision_certification = false,
                method = "SEVEN_LINE_XY_BOW",
                final_cor_sha256 = hash,
                source_revision = state.BaselineRevision
            }, JsonOptions), new UTF8Encoding(false));
            var saved = Mm3dLensPackageService.Inspect(lensPath, false);
            var xy = CaptureRetiredXyMeasurements(state);
            // The retired XY measurements are captured before the rebase call that receives them.
            RebaseAfterBarrelGrid(state, new BarrelGridBinding(
                binding.Package, binding.Files, binding.StateStamp, GetFocusDomain(state)), cor, xy, state);
            // Updating the bow geometry changes BowStateStamp, so every other open bow session
            // becomes stale. Removing this session means a second apply of it throws.
            _bowGeometry = session.SelectedGeometry;
            _bowSessions.Remove(session);
            return saved;
        }

        /// <summary>
        /// Set replaces all existing key lines, case-insensitively. A missing key is inserted with
        /// CRLF right after the first matching section header. If that header is absent too, the
        /// text is returned unchanged. "R" with the invariant culture keeps a round-trippable value
        /// with a '.' decimal point in any locale.
        /// </summary>
        internal static string WriteBowGeometry(string lens, Mm3dLensGeometry geometry, string corHash)
        {
            string Set(string text, string key, string value, string section)
            {
                var pattern = "(?im)^(" + Regex.Escape(key) + @"\s*=)[^\r\n]*";
                if (Regex.IsMatch(text, pattern))
                    return Regex.Replace(text, pattern, match => match.Groups[1].Value + value);
                return new Regex(@"(?im)^\[" + Regex.Escape(section) + @"\][ \t]*\r?\n").Replace(
                    text, match => match.Value + key + "=" + value + "\r\n", 1);
            }
            foreach (var field in new[] {
                ("DistortionX", geometry.DistortionX), ("DistortionXN", geometry.DistortionXN),
                ("DistortionY", geometry.DistortionY), ("DistortionYN", geometry.DistortionYN),
                ("TrapezoidX", geometry.TrapezoidX), ("TrapezoidY", geometry.TrapezoidY),
                ("OrthoX", geometry.OrthoX), ("OrthoY", geometry.OrthoY) })
                lens = Set(lens, field.Item1, field.Item2.ToString("R", CultureInfo.InvariantCulture), "config");
            lens = Set(lens, "UseDistortionAdvance", geometry.UseDistortionAdvance ? "1" : "0", "config");
            return Set(lens, "SOLROVIABowGeometryCorSha256", corHash, "Setting");
        }
        public string LensName { get; }
        public string LensPath { get; }
        public bool SupportsFocus => true;
        public bool CanExport => !_busy && _validationPassed;
        public bool CanSaveCorrectionTable => !_busy && (_focusXy != null
            || (_xyCor != null && _xyStamp != null && _accepted.ContainsKey(Mm3dWizardStage.Xy)));
        public Mm3dCalibrationWorkflow(string lensPath)
            : this(lensPath, new Mm3dCalibrationTrialRunner(null), new Mm3dCalibrationZMotion(), true)
        {
        }
        readonly Dictionary<Mm3dBarrelGridSession, BarrelGridBinding> _barrelGridSessions = new();
        readonly Dictionary<string, BarrelGridReceipt> _barrelGridReceipts = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<Mm3dBowApproximationSession, BowBinding> _bowSessions = new();
        readonly Dictionary<string, byte[]> _sources = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<Mm3dWizardStage, string> _accepted = new();
        readonly SemaphoreSlim _gridCompilationGate = new(1, 1);
        /// <summary>
        /// The byte snapshots taken here are what Check compares on every call. Paths are
        /// deduplicated case-insensitively, and only files that exist are kept.
        /// </summary>
        internal Mm3dCalibrationWorkflow(string lensPath, IMm3dCalibrationTrialRunner runner,
            IMm3dCalibrationZMotion zMotion = null, bool ownsZMotion = true)
        {
            _runner = runner ?? throw new ArgumentNullException(nameof(runner));
            _zMotion = zMotion;
            _ownsZMotion = ownsZMotion;
            LensPath = string.IsNullOrWhiteSpace(lensPath) ? "" : Path.GetFullPath(lensPath);
            LensName = LensPath.Length == 0 ? "SOLROVIA-Calibrated" : Path.GetFileNameWithoutExtension(LensPath);
            if (LensPath.Length != 0)
            {
                _original = Mm3dLensPackageService.Inspect(LensPath, true);
                foreach (var path in new[] { _original.LensPath, _original.SourceGridPath, _original.GridPath,
                    _original.StfPath, _original.FocusConfigPath }.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
                    _sources.Add(path, File.ReadAllBytes(path));
                // The lens table, when present, is the same array held in _sources.
                _baseCor = _sources.TryGetValue(_original.GridPath, out var lensCor) ? lensCor
                    : Mm3dCorrectionTableBuilder.Build(_sources[_original.SourceGridPath],
                    Mm3dLensGeometry.FromLens(_original.Lens));
                // With focus mapping, the STF and focus config files must exist, or the lookup
                // throws KeyNotFoundException.
                _stf = _original.HasFocusMapping ? _sources[_original.StfPath] : null;
                _cfg = _original.HasFocusMapping ? _sources[_original.FocusConfigPath] : null;
            }
            else _baseCor = new byte[50700];
            if (_original?.Lens.FixedFocusS is short fixedS)
            {
                // Cloning first keeps the fixed-focus write from altering the snapshot in
                // _sources, which would make Check fail.
                _baseCor = (byte[])_baseCor.Clone();
                // There are 4225 records of 12 bytes, which is 50700 bytes. The Int32 at offset 8
                // of each record becomes fixedS * 10, so fixedS 1200 writes 12000.
                for (var index = 0; index < 4225; index++)
                    BinaryPrimitives.WriteInt32LittleEndian(_baseCor.AsSpan(index * 12 + 8), (int)fixedS * 10);
            }
            // _originalCor and _xyBase are independent copies of the adjusted base.
            _originalCor = (byte[])_baseCor.Clone();
            _xyBase = (byte[])_baseCor.Clone();
        }
        public Mm3dCalibrationWizardState CreateDefaultState()
        {
            // Defaults to 300 mm when no lens is loaded. Plane focus starts enabled only when the
            // base table has no Z, which is the opposite of RetainBaselinePlaneFocus.
            var state = new Mm3dCalibrationWizardState
            {
                BaselineRevision = SourceRevision(),
                FieldMm = _original?.PhysicalFieldSizeMm ?? 300,
                K = 1, CalibrationSpanMm = _original?.PhysicalFieldSizeMm ?? 300,
                CenterLineCommandMm = _original?.PhysicalFieldSizeMm ?? 300,
                RingCount = 1, PlaneRingCount = 1, GridSize = 3,
                RetainBaselinePlaneFocus = Mm3dCorGrid.Parse(_baseCor).HasZ,
                NativeFactoryGeometry = true,
                NativeRangeLocked = _original != null && !_original.Lens.IsBlank,
                Trial = new Mm3dWizardTrialSettings { Pattern = Mm3dWizardPattern.Line, PowerPercent = 20, FrequencyKhz = 20,
                    ShowPointNumbers = true, FeatureSizeMm = 1, FillSpacingMm = 0.08, FocusHalfCount = 3,
                    GridZLineSpacingMm = 0.1, GridZLineHeightMm = 5 },
                EnablePlaneFocus = !Mm3dCorGrid.Parse(_baseCor).HasZ, EnableHeight = false,
                HeightMode = Mm3dWizardHeightMode.NonLargeField, SMin = 32767, SMax = -32768,
                HeightReferenceUsesDistance = true, ZMinMm = -10, ZMaxMm = 10, HeightScaleFrameMm = 100,
                OutputDirectory = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "SOLROVIA", "Laser", "LensLibrary")
            };
            if (_original?.HasFocusMapping == true)
            {
                var f = _original.FocusConfig;
                state.ZMinMm = f.ZMin;
                state.ZMaxMm = f.ZMax;
                state.SMin = f.SMin;
                state.SMax = f.SMax;
                state.WorkingDistanceMm = f.HasWorkingDistance
                    ? f.WorkingDistance
                    : DefaultCalibrationBootstrap.GetInitialWorkingDistance(_original.Lens) ?? state.WorkingDistanceMm;
                state.XZFactor = f.XZFactor;
                state.YZFactor = f.YZFactor;
                state.FocusJumpSpeedMmPerSecond = f.FocusJumpSpeedMmPerSecond;
                state.FocusJumpDelayMilliseconds = f.FocusJumpDelayMilliseconds;
                state.CustomNaturePosition = f.NaturePosition;
                // ZMax 0 with NaturePosition short.MinValue gives large-field, NaturePosition 0
                // non-large-field, and anything else custom (the inverse of NativeNature).
                state.HeightMode = f.ZMax == 0 && f.NaturePosition == short.MinValue
                    ? Mm3dWizardHeightMode.LargeField : f.NaturePosition == 0
                        ? Mm3dWizardHeightMode.NonLargeField : Mm3dWizardHeightMode.CustomNatural;
            }
            else if (DefaultCalibrationBootstrap.GetInitialWorkingDistance(_original?.Lens) is double initialDistance)
                state.WorkingDistanceMm = initialDistance;
            // This runs after the focus config values, so any field it sets overrides them.
            Mm3dCalibrationSetupPreferences.ApplyVendorDefaults(_original?.Lens, state);
            if (_cfg != null)
            {
                var (startChoice, automatic) = Mm3dNativeStfEditor.ReadWizardOptions(_cfg);
                state.NativeAutomaticZ = automatic;
                state.NativeHeightStartChoice = startChoice;
            }
            return state;
        }
        /// <summary>
        /// An accepted XY wins over the loaded basis. The basis is loaded only when neither exists.
        /// </summary>
        public void UseExistingXyForFocus(Mm3dCalibrationWizardState state)
        {
            Check(state, false);
            RequireRecoveredXyDomain();
            if (_acceptedXy == null && _basisXy == null && HasAcceptedCurrentXy(state))
                _acceptedXy = CaptureXy(_xyCor, state);
            // Computed before the basis is loaded, because loading it would make this false.
            var imported = _acceptedXy == null && _basisXy == null && state.ProportionalRows.Count == 0
                && state.GridRows.Count == 0;
            if (_acceptedXy == null && _basisXy == null) _basisXy = LoadedXy(state);
            var basis = _acceptedXy ?? _basisXy;
            ValidateFocusXy(basis, state); var digest = Digest(basis);
            // Reusing the same basis returns early, so existing plane focus data is not discarded.
            if (_focusXy != null && Digest(_focusXy) == digest) return;
            _focusXy = CloneXy(basis); _xyCor ??= (byte[])basis.Cor.Clone();
            InvalidateFrom(Mm3dWizardStage.PlaneFocus, state);
            _planeCor = null; state.PlaneRows.Clear();
            if (imported) state.ExistingXyForFocus = true;
        }
        /// <summary>
        /// The busy check comes first. Each call rereads every source file in full. A null state
        /// throws InvalidDataException, not ArgumentNullException.
        /// </summary>
        void Check(Mm3dCalibrationWizardState s, bool validateVisual = true)
        {
            if (_busy) throw new InvalidOperationException("Stop the current trial before changing its calibration session.");
            foreach (var item in _sources)
                if (!File.Exists(item.Key) || !File.ReadAllBytes(item.Key).AsSpan().SequenceEqual(item.Value))
                    throw new InvalidDataException("The source lens bundle changed. Reopen the calibration session.");
            if (s == null || s.BaselineRevision != SourceRevision()) throw new InvalidDataException("The measurements belong to another source lens revision.");
            if (s.Method == Mm3dWizardMethod.Grid && !s.SparseXyFit) GridAlgorithm(s.Interpolation);
            if (!Enum.IsDefined(s.PlaneFocusMethod)) throw new InvalidDataException("Unknown focus calibration method.");
            if (IsDirectionalPlane(s))
            {
                var settings = DirectionalSettings(s);
                Mm3dDirectionalFocusSession.ValidateConfigurationBudget(settings.AngleStepDegrees,
                    settings.RingCount, s.PlaneFocusDrafts?.Sum(draft => draft.Rows.LongCount()) ?? 0L);
            }
            CheckSparseFitConfiguration(s);
            if (validateVisual) ValidateVisualSource(s);
        }
        /// <summary>
        /// Sorted by path so dictionary insertion order cannot change the revision.
        /// </summary>
        string SourceRevision() => Hash(JsonSerializer.SerializeToUtf8Bytes(_sources.OrderBy(x => x.Key).Select(x => new { path = x.Key, sha = Hash(x.Value) })));
        static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        static string Digest(object value) => Hash(JsonSerializer.SerializeToUtf8Bytes(value));
        /// <summary>
        /// Rejects null, NaN and infinity.
        /// </summary>
        static double Required(double? value, string name) { if (!value.HasValue || !double.IsFinite(value.Value)) throw new InvalidDataException("Enter a finite measured value: " + name); return value.Value; }
        Mm3dCalibrationDomain Domain(Mm3dCalibrationWizardState s) => new(s.FieldMm, s.K, s.CalibrationSpanMm, 65536);
        static object RowData(Mm3dWizardMeasurementRow r) => new { r.Id, r.TargetX, r.TargetY, r.TargetZ, r.MeasuredX, r.MeasuredY, r.MeasuredZ, r.ValueA, r.ValueB, r.ValueC, r.ValueD, r.FocusS, r.FocusCompensationS, r.MechanicalPositionMm, r.OffsetXmm, r.OffsetYmm, r.PositionConfirmed, r.ReferenceRevision };
        /// <summary>
        /// Later-stage fields are null, so editing a later stage never changes an earlier stage's
        /// stamp. Once a focus XY is set, plane and later stamps use FocusBasisStamp. From then on,
        /// range and XY inputs no longer affect them.
        /// </summary>
        string Stamp(Mm3dWizardStage stage, Mm3dCalibrationWizardState s)
        {
            if (_focusXy == null || stage < Mm3dWizardStage.PlaneFocus)
                return Digest(new { s.BaselineRevision, s.FieldMm, s.BaseFilePath, s.ResetBase, s.Method, s.GcdZOffset,
                    range = stage >= Mm3dWizardStage.Range ? new { s.K, s.CalibrationSpanMm, s.CenterLineMeasuredShortMm, s.CenterLineMeasuredXmm, s.CenterLineMeasuredYmm, s.CenterLineTrialMeasured } : null,
                    xy = stage >= Mm3dWizardStage.Xy ? XyStamp(s) : null, plane = stage >= Mm3dWizardStage.PlaneFocus ? PlaneStamp(s) : null,
                    height = stage >= Mm3dWizardStage.Height ? new { s.EnableHeight, config = HeightConfiguration(s), rows = s.HeightRows.Select(RowData).ToArray() } : null,
                    validation = stage >= Mm3dWizardStage.Validation ? new { s.ValidationToleranceMm, s.Trial.TestZMm, cfg = _cfg == null ? "" : Hash(_cfg), rows = s.ValidationRows.Select(RowData).ToArray() } : null });
            return Digest(new
            {
                s.BaselineRevision, focusBasis = FocusBasisStamp(), plane = PlaneStamp(s),
                height = stage >= Mm3dWizardStage.Height ? new
                    { s.EnableHeight, config = HeightConfiguration(s), rows = s.HeightRows.Select(RowData).ToArray() } : null,
                validation = stage >= Mm3dWizardStage.Validation ? new { s.ValidationToleranceMm,
                    s.Trial.TestZMm, cfg = _cfg == null ? "" : Hash(_cfg),
                    rows = s.ValidationRows.Select(RowData).ToArray() } : null
            });
        }
        static string GridAlgorithmRevision(Mm3dCalibrationWizardState s)
            => !s.SparseXyFit
                ? s.Interpolation == Mm3dWizardInterpolation.Polynomial ? PolynomialWorkflowRevision
                    : !s.UsePhotoGridInverse ? "ELCALIB.GENZGRID.CLASSIC/1" : PhotoGridRevision
                : "SPARSE_XY_QUADRATIC_RADIAL_QR/1";
    }
}
