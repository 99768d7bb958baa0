/*
 * Saves and reloads the calibration wizard's choices for each lens as a JSON file named by the
 * lens file's SHA-256, and seeds wizard state from the lens's "[section] key=value" metadata
 * lines. Save builds a baseline state from those metadata defaults and lays any existing saved
 * file over it through Restore. It then copies in only the fields the calling tool owns, validates
 * the result and writes it atomically. Restore and RestoreIndependentPlaneCount reject a file
 * whose version or lens hash differs from the current lens, and run the same Validate checks that
 * Save runs.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window.SystemParameters;

internal static class Mm3dCalibrationSetupPreferences
{
    /// <summary>
    /// Shape of the saved JSON file. With default System.Text.Json options the property names are
    /// the JSON keys, so renaming one stops existing files from restoring that value.
    /// </summary>
    private sealed class Settings
    {
        /// <summary>
        /// Restore and RestoreIndependentPlaneCount throw unless this is 1.
        /// </summary>
        public int Version { get; set; } = 1;
        public string LensSha256 { get; set; } = "";
        public double K { get; set; }
        public int RingCount { get; set; }
        public int PlaneRingCount { get; set; }
        /// <summary>
        /// Nullable, so a file without this key restores as null and RestoreIndependentPlaneCount
        /// returns its fallback. Validate checks it with k = 1 and the divisibility rule skipped.
        /// </summary>
        public int? IndependentPlaneRingCount { get; set; }
        public int GridSize { get; set; }
        public double CalibrationSpanMm { get; set; }
        public double WorkingDistanceMm { get; set; }
        public Mm3dWizardMethod? Method { get; set; }
        public Mm3dWizardInterpolation? Interpolation { get; set; }
        public Mm3dPlaneFocusMethod PlaneFocusMethod { get; set; }
        public Mm3dDirectionalFocusSettings? DirectionalFocus { get; set; }
        public List<Mm3dPlaneFocusDraft>? PlaneFocusDrafts { get; set; }
    }

    /// <summary>
    /// With d = round(k*32), count must be 1..min(16, d), must be 1 or even, and must divide d
    /// unless existingXy is set. Example: k = 0.5 gives d = 16, so 4 passes and 6 fails (16 % 6 =
    /// 4). A non-finite k fails every count.
    /// </summary>
    internal static bool IsPlaneRingCountValid(int count, double k, bool existingXy = false)
        => double.IsFinite(k) && count >= 1 && count <= Math.Min(16, (int)Math.Round(k * 32.0)) &&
           (count == 1 || count % 2 == 0) && (existingXy || (int)Math.Round(k * 32.0) % count == 0);

    internal static void ApplyVendorDefaults(
        Mm3dLensConfig lens, Mm3dCalibrationWizardState state)
    {
        if (lens is null) return;
        // Method starts from the lens correction type; a metadata line below can override it.
        state.Method = lens.CorrectionMethod == Mm3dLensCorrectionMethod.Parabolic
            ? Mm3dWizardMethod.Proportional : Mm3dWizardMethod.Grid;
        string methodPrefix = "[Setting] SOLROVIAXyMethod=";
        string? methodLine = lens.MetadataLines.FirstOrDefault(x =>
            x.StartsWith(methodPrefix, StringComparison.OrdinalIgnoreCase));
        // The prefix match ignores case, but this Enum.TryParse overload is case-sensitive and
        // also accepts numeric text. IsDefined then rejects numbers outside the enum.
        if (methodLine is not null &&
            Enum.TryParse(methodLine[methodPrefix.Length..], out Mm3dWizardMethod method) &&
            Enum.IsDefined(method)) state.Method = method;

        string? interpolationLine = lens.MetadataLines.FirstOrDefault(x =>
            x.StartsWith("[Setting] SOLROVIAGridAlgorithm=", StringComparison.OrdinalIgnoreCase));
        if (interpolationLine is not null &&
            Enum.TryParse(interpolationLine["[Setting] SOLROVIAGridAlgorithm=".Length..],
                out Mm3dWizardInterpolation interpolation) && Enum.IsDefined(interpolation))
            state.Interpolation = interpolation;

        // Takes the first line whose prefix matches, ignoring case, and parses the rest in
        // invariant culture. It returns the fallback when the line is missing, the text is
        // unparsable, or the value is NaN or infinite.
        double value(string section, string key, double fallback)
        {
            string prefix = $"[{section}] {key}=";
            string? line = lens.MetadataLines.FirstOrDefault(x =>
                x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return line is not null && double.TryParse(line[prefix.Length..],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double parsed) && double.IsFinite(parsed) ? parsed : fallback;
        }

        // K is kept only in [1/32, 1] and only within 1e-9 of a multiple of 1/32: 13/32 = 0.40625
        // passes, while 0.4 (12.8 steps) leaves the state's K unchanged.
        double correction = value("config", "K", 1.0);
        if (correction >= 1.0 / 32.0 && correction <= 1.0 &&
            Math.Abs(correction * 32.0 - Math.Round(correction * 32.0)) < 1e-9)
            state.K = correction;
        // The lens's true field becomes the span only when it is at least the working field; an
        // explicit metadata span then overrides it.
        if (lens.TrueFieldMm >= state.FieldMm) state.CalibrationSpanMm = lens.TrueFieldMm;
        double span = value("Setting", "SOLROVIACalibrationSpanMm", double.NaN);
        if (double.IsFinite(span) && span > 0.0) state.CalibrationSpanMm = span;
        // Uses whichever K the state now holds, accepted above or already present, so the ring
        // check below matches it.
        int divisions = (int)Math.Round(state.K * 32.0);

        double gridSize = value("Setting", "SOLROVIAGridSize", double.NaN);
        // The parabolic count is consulted only when no usable grid-size line exists; its default
        // of 3 is then tried.
        if (!double.IsFinite(gridSize) && lens.CorrectionMethod == Mm3dLensCorrectionMethod.Parabolic)
            gridSize = value("Setting", "ParabolicCount", 3.0);
        // Must be a whole number in 3..65 and one of the sizes the domain for the current field, K
        // and span supports.
        if (gridSize == Math.Truncate(gridSize) && gridSize >= 3.0 && gridSize <= 65.0)
        {
            var native = new Mm3dCalibrationDomain(state.FieldMm, state.K, state.CalibrationSpanMm, 65536);
            if (native.SupportedGridSizes.Contains((int)gridSize)) state.GridSize = (int)gridSize;
        }
        // For example K = 1 gives 32 divisions, so 4 rings are accepted and 6 are rejected.
        double rings = value("Setting", "RingCountDefault", 1.0);
        if (rings == Math.Truncate(rings) && rings >= 1 && rings <= 16 &&
            (rings == 1 || rings % 2 == 0) && divisions % (int)rings == 0)
            state.RingCount = (int)rings;
        double planeRings = value("Setting", "ZCorRingCount", 1.0);
        // The range test comes before the int cast, so a huge metadata value is rejected rather
        // than cast.
        if (planeRings == Math.Truncate(planeRings) && planeRings is >= 1 and <= 16 &&
            IsPlaneRingCountValid((int)planeRings, state.K)) state.PlaneRingCount = (int)planeRings;

        string? focusMethodLine = lens.MetadataLines.FirstOrDefault(x =>
            x.StartsWith("[Setting] SOLROVIAPlaneFocusMethod=", StringComparison.OrdinalIgnoreCase));
        if (focusMethodLine is not null &&
            Enum.TryParse(focusMethodLine[(focusMethodLine.IndexOf('=') + 1)..],
                out Mm3dPlaneFocusMethod focusMethod) && Enum.IsDefined(focusMethod))
            state.PlaneFocusMethod = focusMethod;
        string? directionalLine = lens.MetadataLines.FirstOrDefault(x =>
            x.StartsWith("[Setting] SOLROVIADirectionalFocus=", StringComparison.OrdinalIgnoreCase));
        if (directionalLine is not null)
        {
            string raw = directionalLine[(directionalLine.IndexOf('=') + 1)..];
            // Oversized text throws and aborts the whole defaulting pass, while malformed JSON
            // only clears DirectionalFocus.
            if (raw.Length > 4096)
                throw new InvalidDataException("Directional focus settings are too large.");
            try
            {
                state.DirectionalFocus = JsonSerializer.Deserialize<Mm3dDirectionalFocusSettings>(raw);
            }
            catch (JsonException)
            {
                state.DirectionalFocus = null;
            }
        }
        const string storedFocusKey = "[Setting] SOLROVIADirectionalFocusSamples=";
        string? storedLine = lens.MetadataLines.FirstOrDefault(x =>
            x.StartsWith(storedFocusKey, StringComparison.OrdinalIgnoreCase));
        if (storedLine is not null)
        {
            try
            {
                string stored = storedLine[(storedLine.IndexOf('=') + 1)..];
                // The samples are wrapped in an object before the budget check. Only a
                // JsonException is caught here; anything else propagates.
                Mm3dDirectionalFocusPersistence.ValidateJsonBudget(
                    "{\"DirectionalFocus\":" + stored + "}");
                state.StoredDirectionalFocus = JsonSerializer.Deserialize<Mm3dDirectionalFocusStoredValues>(stored);
            }
            catch (JsonException)
            {
                state.StoredDirectionalFocus = null;
            }
        }
    }

    /// <summary>
    /// The file name comes from the lens content hash, not its path, so copies of the same lens
    /// file share one setup. With no folder and no current application context it throws.
    /// </summary>
    internal static string GetPath(string lensPath, double field, string? folder = null)
    {
        var lens = Mm3dLensConfigParser.Load(lensPath);
        return Path.Combine(folder ?? Path.Combine(AppContext.Current?.LocalAppDataDirectory ??
            throw new InvalidOperationException("An application settings directory is required."),
            "SOLROVIA", "CalibrationSetup"), $"{lens.SourceSha256}.json");
    }

    /// <summary>
    /// Returns false when the lens file, a settings location or the saved file is missing. A file
    /// for another lens, or one that fails validation, throws instead.
    /// </summary>
    internal static bool Restore(
        string lensPath, Mm3dCalibrationWizardState state, string? folder = null)
    {
        if (string.IsNullOrWhiteSpace(lensPath) || !File.Exists(lensPath) ||
            folder is null && AppContext.Current is null) return false;
        string path = GetPath(lensPath, state.FieldMm, folder);
        if (!File.Exists(path)) return false;
        var saved = ReadSettings(path);
        var lens = Mm3dLensConfigParser.Load(lensPath);
        if (saved.Version != 1 || saved.LensSha256 != lens.SourceSha256)
            throw new InvalidDataException("Calibration setup belongs to another lens.");
        // Validation runs before any assignment, so a rejected file leaves the state unchanged.
        Validate(saved, state.FieldMm);
        state.K = saved.K;
        state.RingCount = saved.RingCount;
        state.PlaneRingCount = saved.PlaneRingCount;
        state.GridSize = saved.GridSize;
        state.CalibrationSpanMm = saved.CalibrationSpanMm;
        if (saved.Interpolation.HasValue) state.Interpolation = saved.Interpolation.Value;
        state.WorkingDistanceMm = saved.WorkingDistanceMm;
        state.PlaneFocusMethod = saved.PlaneFocusMethod;
        state.DirectionalFocus = saved.DirectionalFocus;
        state.PlaneFocusDrafts = saved.PlaneFocusDrafts;
        // A saved method is skipped only when both native factory geometry and the native range
        // lock are set.
        if (saved.Method.HasValue && (!state.NativeFactoryGeometry || !state.NativeRangeLocked))
            state.Method = saved.Method.Value;
        return true;
    }

    /// <summary>
    /// Returns without writing if the lens file or settings location is missing, or if the lens
    /// does not match the working field.
    /// </summary>
    internal static void Save(string lensPath, Mm3dCalibrationWizardState state,
        Mm3dCalibrationTool tool, string? folder = null)
    {
        if (string.IsNullOrWhiteSpace(lensPath) || !File.Exists(lensPath) ||
            folder is null && AppContext.Current is null) return;
        var lens = Mm3dLensConfigParser.Load(lensPath);
        if (!lens.MatchesWorkingField(state.FieldMm)) return;
        // Minimal baseline whose span is at least the field; vendor defaults and then the saved
        // file are layered onto it.
        var native = new Mm3dCalibrationWizardState
        {
            FieldMm = state.FieldMm,
            K = 1,
            RingCount = 1,
            PlaneRingCount = 1,
            GridSize = 3,
            CalibrationSpanMm = Math.Max(state.FieldMm, lens.TrueFieldMm)
        };
        ApplyVendorDefaults(lens, native);

        // Restoring into the baseline keeps values this tool does not own as they were last saved;
        // a mismatched or invalid file throws here and aborts the save.
        Restore(lensPath, native, folder);
        // Only the guided and XY tools overwrite the XY choices.
        if (tool is Mm3dCalibrationTool.Guided or Mm3dCalibrationTool.Xy)
        {
            native.K = state.K;
            native.RingCount = state.RingCount;
            native.GridSize = state.GridSize;
            native.Method = state.Method;
            native.Interpolation = state.Interpolation;
            native.CalibrationSpanMm = state.NativeFactoryGeometry
                ? Math.Max(state.FieldMm, state.CalibrationSpanMm)
                : state.CalibrationSpanMm;
            var domain = new Mm3dCalibrationDomain(
                native.FieldMm, native.K, native.CalibrationSpanMm, 65536);
            // An unsupported grid size for the new K and span falls back to 3.
            if (state.Method == Mm3dWizardMethod.Grid &&
                !domain.SupportedGridSizes.Contains(native.GridSize))
                native.GridSize = 3;
            // The ring count is held to the plane-ring rule for the new K and falls back to 1.
            if (state.Method == Mm3dWizardMethod.Grid && !IsPlaneRingCountValid(native.RingCount, native.K))
                native.RingCount = 1;
        }
        // Other tools take the state's plane ring count when valid. The Plane tool, or an invalid
        // value, keeps the restored count, or 1 if that is invalid for the new K; the Plane tool's
        // own count goes to IndependentPlaneRingCount below.
        if (tool != Mm3dCalibrationTool.Plane && IsPlaneRingCountValid(state.PlaneRingCount, native.K))
            native.PlaneRingCount = state.PlaneRingCount;
        else if (!IsPlaneRingCountValid(native.PlaneRingCount, native.K))
            native.PlaneRingCount = 1;
        // A non-positive or non-finite distance keeps the restored value.
        if (double.IsFinite(state.WorkingDistanceMm) && state.WorkingDistanceMm > 0.0)
            native.WorkingDistanceMm = state.WorkingDistanceMm;
        var saved = new Settings
        {
            LensSha256 = lens.SourceSha256,
            K = native.K,
            RingCount = native.RingCount,
            PlaneRingCount = native.PlaneRingCount,
            GridSize = native.GridSize,
            CalibrationSpanMm = native.CalibrationSpanMm,
            WorkingDistanceMm = native.WorkingDistanceMm,
            Method = native.Method,
            Interpolation = native.Interpolation,
            PlaneFocusMethod = state.PlaneFocusMethod,
            DirectionalFocus = state.DirectionalFocus,
            PlaneFocusDrafts = state.PlaneFocusDrafts is null ? null :
                new List<Mm3dPlaneFocusDraft>(state.PlaneFocusDrafts)
        };
        // The current draft replaces any stored draft with the same key.
        if (!string.IsNullOrEmpty(state.PlaneFocusDraftKey) && state.PlaneRows.Count > 0)
        {
            saved.PlaneFocusDrafts ??= [];
            saved.PlaneFocusDrafts.RemoveAll(item => item.Key == state.PlaneFocusDraftKey);
            saved.PlaneFocusDrafts.Add(new Mm3dPlaneFocusDraft
            {
                Key = state.PlaneFocusDraftKey,
                Method = state.PlaneFocusMethod,
                RadialRingCount = state.PlaneRingCount,
                Directional = state.DirectionalFocus,
                Rows = state.PlaneRows.ToList(),
                Sources = state.PlaneRows.Select(row => row.Source).ToList()
            });
        }
        Validate(saved, state.FieldMm);
        string target = GetPath(lensPath, state.FieldMm, folder);
        // Carries over the independent count already on disk; this read does not check the lens
        // hash.
        if (File.Exists(target))
            saved.IndependentPlaneRingCount = ReadSettings(target).IndependentPlaneRingCount;
        if (tool == Mm3dCalibrationTool.Plane)
            saved.IndependentPlaneRingCount = state.PlaneRingCount;
        // Runs again because the independent count may have changed since the first check.
        Validate(saved, state.FieldMm);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Writing to a uniquely named pending file and then moving it over the target keeps the
        // target from being half-written. The finally block removes the pending file if the move
        // did not happen.
        string pending = $"{target}.{Guid.NewGuid():N}.pending";
        try
        {
            File.WriteAllText(pending, JsonSerializer.Serialize(saved,
                new JsonSerializerOptions { WriteIndented = true }));
            File.Move(pending, target, true);
        }
        finally
        {
            if (File.Exists(pending)) File.Delete(pending);
        }
    }

    /// <summary>
    /// Returns the fallback when the lens or saved file is missing, or when the file has no
    /// independent count; a mismatched or invalid file throws.
    /// </summary>
    internal static int RestoreIndependentPlaneCount(
        string lensPath, double field, int fallback, string? folder = null)
    {
        if (string.IsNullOrWhiteSpace(lensPath) || !File.Exists(lensPath) ||
            folder is null && AppContext.Current is null) return fallback;
        string target = GetPath(lensPath, field, folder);
        if (!File.Exists(target)) return fallback;
        var saved = ReadSettings(target);
        if (saved.Version != 1 || saved.LensSha256 != Mm3dLensConfigParser.Load(lensPath).SourceSha256)
            throw new InvalidDataException("Calibration setup belongs to another lens.");
        Validate(saved, field);
        return saved.IndependentPlaneRingCount ?? fallback;
    }

    private static void Validate(Settings saved, double field)
    {
        // The domain built from field, K and span provides the address span and the ring and grid
        // checks used below.
        var calibration = new Mm3dCalibrationDomain(field, saved.K, saved.CalibrationSpanMm, 65536);
        if (!Enum.IsDefined(saved.PlaneFocusMethod))
            throw new InvalidDataException("Invalid focus calibration method.");
        if (saved.PlaneFocusMethod == Mm3dPlaneFocusMethod.Directional)
        {
            // Missing directional settings are checked as a default instance.
            var settings = saved.DirectionalFocus ?? new Mm3dDirectionalFocusSettings();
            double angleStep = settings.AngleStepDegrees;
            int directionalRings = settings.RingCount;
            // Rows are summed as long across all drafts so the budget check sees the full total
            // without int overflow.
            long completeRows = saved.PlaneFocusDrafts?.Sum(draft => (long)(draft.Rows?.Count ?? 0)) ?? 0;
            Mm3dDirectionalFocusSession.ValidateConfigurationBudget(
                angleStep, directionalRings, completeRows);
            // Called for its checks only; the created session is not kept.
            Mm3dDirectionalFocusSession.Create(
                calibration.AddressSpanMm, settings.RingCount, saved.K,
                settings.AngleStepDegrees, settings.StartAngleDegrees);
        }
        if (saved.Interpolation.HasValue && !Enum.IsDefined(saved.Interpolation.Value))
            throw new InvalidDataException("Invalid grid calibration algorithm.");
        if (saved.Method.HasValue && !Enum.IsDefined(saved.Method.Value))
            throw new InvalidDataException("Invalid calibration method.");
        calibration.ValidateRingCount(saved.RingCount);
        calibration.ValidateGridSize(saved.GridSize);
        // The main ring count must also be at most 16 and 1 or even. The independent count uses k
        // = 1 with divisibility skipped, so 1..16 and 1 or even. Working distance must be finite
        // and non-negative.
        if (saved.RingCount > 16 || (saved.RingCount != 1 && saved.RingCount % 2 != 0) ||
            !IsPlaneRingCountValid(saved.PlaneRingCount, saved.K) ||
            saved.IndependentPlaneRingCount is not null && !IsPlaneRingCountValid(saved.IndependentPlaneRingCount.Value, 1.0, true) ||
            !double.IsFinite(saved.WorkingDistanceMm) || saved.WorkingDistanceMm < 0.0)
            throw new InvalidDataException("Invalid calibration setup choices.");
    }

    private static Settings ReadSettings(string path)
    {
        // Size is checked before reading so a file over 16 MiB is never loaded into memory.
        if (new FileInfo(path).Length > 16 * 1024 * 1024)
            throw new InvalidDataException("Focus setup exceeds the x86 calibration memory budget.");
        string json = File.ReadAllText(path);
        Mm3dDirectionalFocusPersistence.ValidateJsonBudget(json);
        // A file holding JSON null deserializes to null and is reported as empty.
        return JsonSerializer.Deserialize<Settings>(json) ??
            throw new InvalidDataException("Empty calibration setup.");
    }
}
