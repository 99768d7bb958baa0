/*
 * Keeps one 3D calibration profile per field size, stored as JSON files in a settings folder that
 * can be redirected. A plain-text marker file holds the active field size. Each field has an
 * active file, written only once the profile passes IsComplete, and a draft file for wizard
 * checkpoints. Saves write a uniquely named temporary file and then move it over the target, so
 * the target is replaced in one step. Loads fall back to defaults or null instead of throwing. The
 * runtime-focus and wizard loaders choose between active and draft by completeness, by checks on
 * the focus data and source file hashes, and by file write times.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using TELVIBEX.Interaction.Editors.Toolkits.Laser;

namespace TELVIBEX.Interaction.Tools.Laser
{
    /// <summary>
    /// Manages loading and saving of complete profile groups.
    /// A custom directory may be supplied for isolated integration tests.
    /// </summary>
    public static class ProfileManager
    {
        /// <summary>
        /// Lives under the current user's roaming application-data folder; used whenever no custom
        /// directory has been set.
        /// </summary>
        private static readonly string DefaultConfigFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SOLROVIA",
            "Laser");
        /// <summary>
        /// Null means the default folder is in effect; when set, it always holds an absolute path.
        /// </summary>
        private static string? _customConfigFolder;

        /// <summary>
        /// Every derived path below is recomputed from this on each access, so changing the custom
        /// directory takes effect immediately for later calls.
        /// </summary>
        private static string ConfigFolder => _customConfigFolder ?? DefaultConfigFolder;

        public static string LastUsedFile
        {
            get { return Path.Combine(ConfigFolder, "LastUsed.json"); }
        }

        /// <summary>
        /// Holds the active profile of each field, its draft and the active-field marker, all side
        /// by side.
        /// </summary>
        private static string ThreeDProfileFolder
        {
            get { return Path.Combine(ConfigFolder, "3DGalvoProfiles"); }
        }

        private static string CurrentFieldFile
        {
            get { return Path.Combine(ThreeDProfileFolder, "CurrentField.txt"); }
        }

        /// <summary>
        /// Resolves relative folders against the process's current directory at call time, so
        /// callers get an absolute path.
        /// </summary>
        public static string GetThreeDProfileDirectory(string? profileFolder = null)
        {
            return Path.GetFullPath(profileFolder ?? ThreeDProfileFolder);
        }

        /// <summary>
        /// Overrides the CalibrationProfile configurations path dynamically for integration testing.
        /// </summary>
        public static void SetCustomConfigDirectory(string? directory)
        {
            // Null, empty or whitespace input returns to the default folder; any other value is
            // resolved to an absolute path now, not at later use.
            _customConfigFolder = string.IsNullOrWhiteSpace(directory)
                ? null
                : Path.GetFullPath(directory);
        }

        public const int DefaultFieldSizeMm = 300;
        public const int MinimumFieldSizeMm = 1;
        public const int MaximumFieldSizeMm = 10_000;
        /// <summary>
        /// Used both as the tolerance between focus heights and to compare the lens's double field
        /// size with the integer field size.
        /// </summary>
        private const double FocusHeightEpsilon = 0.001;
        /// <summary>
        /// Raised only by SaveForField, after the active file has been written, with the normalized
        /// size; static, so handlers stay attached until removed.
        /// </summary>
        public static event Action<int>? FieldProfileChanged;
        /// <summary>
        /// Out-of-range sizes silently become 300 rather than failing: 0 or 10001 both give 300,
        /// while 600 stays 600.
        /// </summary>
        public static int NormalizeFieldSize(int fieldSizeMm) =>
            IsValidFieldSize(fieldSizeMm) ? fieldSizeMm : DefaultFieldSizeMm;

        public static bool IsValidFieldSize(int fieldSizeMm) =>
            fieldSizeMm >= MinimumFieldSizeMm && fieldSizeMm <= MaximumFieldSizeMm;

        /// <summary>
        /// The file name comes from the normalized size, so 600 gives "600mm.json" and an invalid 0
        /// gives "300mm.json", the same file as 300.
        /// </summary>
        public static string GetFieldProfilePath(int fieldSizeMm, string? profileFolder = null)
        {
            int fieldSize = NormalizeFieldSize(fieldSizeMm);
            return Path.Combine(profileFolder ?? ThreeDProfileFolder, $"{fieldSize}mm.json");
        }

        public static string GetFieldDraftProfilePath(int fieldSizeMm, string? profileFolder = null)
        {
            int fieldSize = NormalizeFieldSize(fieldSizeMm);
            return Path.Combine(profileFolder ?? ThreeDProfileFolder, $"{fieldSize}mm.draft.json");
        }

        /// <summary>
        /// A missing marker, unparseable text or a read error all yield 300; a parsed but
        /// out-of-range value is normalized to 300 as well.
        /// </summary>
        public static int LoadCurrentFieldSize(string? profileFolder = null)
        {
            string markerPath = profileFolder == null
                ? CurrentFieldFile
                : Path.Combine(profileFolder, "CurrentField.txt");
            try
            {
                return File.Exists(markerPath)
                    && int.TryParse(File.ReadAllText(markerPath), out int fieldSize)
                    ? NormalizeFieldSize(fieldSize)
                    : DefaultFieldSizeMm;
            }
            catch
            {
                return DefaultFieldSizeMm;
            }
        }

        public static void SaveCurrentFieldSize(int fieldSizeMm, string? profileFolder = null)
        {
            string markerPath = profileFolder == null
                ? CurrentFieldFile
                : Path.Combine(profileFolder, "CurrentField.txt");
            try
            {
                // Creates the profile folder on first use so the marker can be written before any
                // profile exists.
                Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
                File.WriteAllText(markerPath, NormalizeFieldSize(fieldSizeMm).ToString());
            }
            catch (Exception)
            {
                // The active field marker is recoverable: loading falls back to 300 mm.
            }
        }

        /// <summary>
        /// Loads one independent 3D profile. A field can never read another field's
        /// focus, lens, or completion state because each path is derived from its size.
        /// </summary>
        public static CalibrationProfile LoadForField(int fieldSizeMm, string? profileFolder = null)
        {
            // Returns a usable profile in every case: a missing, unreadable or mismatched file
            // gives a fresh empty profile instead of null.
            int fieldSize = NormalizeFieldSize(fieldSizeMm);
            var loaded = LoadProfile(GetFieldProfilePath(fieldSize, profileFolder));
            if (loaded == null)
                return CreateEmptyFieldProfile(fieldSize);

            // A file whose stored size or lens field size disagrees with the requested field by
            // more than 0.001 is ignored rather than loaded under the wrong size.
            if (loaded.FieldSizeMm != fieldSize
                || Math.Abs((loaded.LensParams?.FieldSize ?? 0.0) - fieldSize) > FocusHeightEpsilon)
            {
                return CreateEmptyFieldProfile(fieldSize);
            }

            // A profile written by the v2 schema has finished the whole wizard; TELVIBEX
            // calibration data was not represented yet, so it must not block runtime.
            if (loaded.SchemaVersion < CalibrationProfile.CurrentSchemaVersion && loaded.IsXYCalibrated)
            {
                // Legacy files that were already XY calibrated get both newer acceptance flags
                // set, so IsComplete's three-flag check does not reject them.
                loaded.IsXYFrameCalibrated = true;
                loaded.IsEdgeVerified = true;
            }

            // Fills sub-objects that the JSON may have omitted, so callers can dereference
            // LensParams, MarkParams and FocusParams without null checks.
            loaded.LensParams ??= new LensCorrectionParams { FieldSize = fieldSize };
            loaded.MarkParams ??= new MarkingParams();
            loaded.FocusParams ??= new FocusCalibrationParams();
            return loaded;
        }

        public static void SaveForField(
            int fieldSizeMm,
            CalibrationProfile profile,
            string? profileFolder = null)
        {
            // The profile object is changed in place: size fields, missing sub-objects and, for
            // schema 3 and later, IsXYCalibrated are rewritten before validation.
            if (profile == null) throw new ArgumentNullException(nameof(profile));

            int fieldSize = NormalizeFieldSize(fieldSizeMm);
            // SchemaVersion is not set here, so a profile below
            // CalibrationProfile.CurrentSchemaVersion never passes IsComplete and is always
            // rejected.
            profile.FieldSizeMm = fieldSize;
            profile.LensParams ??= new LensCorrectionParams();
            profile.LensParams.FieldSize = fieldSize;
            profile.MarkParams ??= new MarkingParams();
            profile.FocusParams ??= new FocusCalibrationParams();

            // Merge a completed TELVIBEX frame/edge acceptance result into the structured
            // calibration state. Legacy files loaded from disk have no TELVIBEX result yet,
            // so this does not erase their historical acceptance flag.
            if (profile.SchemaVersion >= 3)
            {
                profile.IsXYCalibrated = profile.IsXYFrameCalibrated && profile.IsEdgeVerified;
            }

            // An incomplete three-dimensional profile must never atomically replace the
            // field's last complete one.  Incremental wizard autosaves can therefore
            // preserve their checkpoint without creating a plausible but unverified
            // production profile.
            if (!IsComplete(profile, fieldSize))
            {
                // Clears the caller's completion stamp before throwing, and nothing is written, so
                // neither the active nor the draft file changes.
                profile.CompletedAtUtc = null;
                throw new InvalidOperationException(
                    "An incomplete 3D calibration profile cannot replace the active field profile.");
            }

            // An existing completion time is kept; only a first completed save is stamped with the
            // current UTC time.
            profile.CompletedAtUtc ??= DateTimeOffset.UtcNow;
            SaveProfileOrThrow(GetFieldProfilePath(fieldSize, profileFolder), profile);
            // The draft is removed only after the active write succeeded; if SaveProfileOrThrow
            // throws, the draft stays and the event is not raised.
            TryDeleteFile(GetFieldDraftProfilePath(fieldSize, profileFolder));
            FieldProfileChanged?.Invoke(fieldSize);
        }

        /// <summary>
        /// Saves a partial calibration without touching the complete active profile.
        /// </summary>
        public static void SaveDraftForField(
            int fieldSizeMm,
            CalibrationProfile profile,
            string? profileFolder = null)
        {
            // Writes only the draft file and throws on I/O failure; the active file, the marker
            // and FieldProfileChanged are untouched.
            if (profile == null) throw new ArgumentNullException(nameof(profile));

            int fieldSize = NormalizeFieldSize(fieldSizeMm);
            // Drafts are always marked schema 3 with no completion time, whatever the caller's
            // profile held.
            profile.SchemaVersion = 3;
            profile.FieldSizeMm = fieldSize;
            profile.LensParams ??= new LensCorrectionParams();
            profile.LensParams.FieldSize = fieldSize;
            profile.MarkParams ??= new MarkingParams();
            profile.FocusParams ??= new FocusCalibrationParams();
            profile.IsXYCalibrated = profile.IsXYFrameCalibrated && profile.IsEdgeVerified;
            profile.CompletedAtUtc = null;
            SaveProfileOrThrow(GetFieldDraftProfilePath(fieldSize, profileFolder), profile);
        }

        /// <summary>
        /// Serializes an incomplete draft on the UI thread and returns the disjoint
        /// filesystem request that may be written by a background task.
        /// </summary>
        public static (string Path, byte[] Data) PrepareDraftForField(
            int fieldSizeMm,
            CalibrationProfile profile,
            string? profileFolder = null)
        {
            // Applies the same in-place normalization as SaveDraftForField but performs no file
            // I/O; the caller writes the returned bytes to the returned path.
            if (profile == null) throw new ArgumentNullException(nameof(profile));

            int fieldSize = NormalizeFieldSize(fieldSizeMm);
            profile.SchemaVersion = 3;
            profile.FieldSizeMm = fieldSize;
            profile.LensParams ??= new LensCorrectionParams();
            profile.LensParams.FieldSize = fieldSize;
            profile.MarkParams ??= new MarkingParams();
            profile.FocusParams ??= new FocusCalibrationParams();
            profile.IsXYCalibrated = profile.IsXYFrameCalibrated && profile.IsEdgeVerified;
            profile.CompletedAtUtc = null;
            // The bytes capture the profile as it is now; later changes to the object are not
            // reflected in the returned data.
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(
                profile,
                new JsonSerializerOptions { WriteIndented = true });
            return (GetFieldDraftProfilePath(fieldSize, profileFolder), bytes);
        }

        /// <summary>
        /// Returns null, not an empty profile, for a missing, unreadable or mismatched draft, and
        /// applies no legacy flag upgrade.
        /// </summary>
        public static CalibrationProfile? LoadDraftForField(int fieldSizeMm, string? profileFolder = null)
        {
            int fieldSize = NormalizeFieldSize(fieldSizeMm);
            var loaded = LoadProfile(GetFieldDraftProfilePath(fieldSize, profileFolder));
            if (loaded == null
                || loaded.FieldSizeMm != fieldSize
                || Math.Abs((loaded.LensParams?.FieldSize ?? 0.0) - fieldSize) > FocusHeightEpsilon)
            {
                return null;
            }

            loaded.LensParams ??= new LensCorrectionParams { FieldSize = fieldSize };
            loaded.MarkParams ??= new MarkingParams();
            loaded.FocusParams ??= new FocusCalibrationParams();
            return loaded;
        }

        /// <summary>
        /// Prefers the draft unless an active file exists and the draft was not written later;
        /// equal write times keep the active profile.
        /// </summary>
        public static CalibrationProfile LoadWizardProfileForField(int fieldSizeMm, string? profileFolder = null)
        {
            int fieldSize = NormalizeFieldSize(fieldSizeMm);
            var active = LoadForField(fieldSize, profileFolder);
            var draft = LoadDraftForField(fieldSize, profileFolder);
            // With no usable draft this returns LoadForField's result, which is an empty profile
            // when no active file exists either.
            if (draft == null)
                return active;

            string activePath = GetFieldProfilePath(fieldSize, profileFolder);
            string draftPath = GetFieldDraftProfilePath(fieldSize, profileFolder);
            return File.Exists(activePath) && File.GetLastWriteTimeUtc(draftPath) <= File.GetLastWriteTimeUtc(activePath)
                ? active
                : draft;
        }

        /// <summary>
        /// Returns the imported MM3D focus profile that may be consulted while still
        /// running the Stage 3 edge probe.  The imported draft is never treated as a
        /// user-completed wizard profile.
        /// </summary>
        public static CalibrationProfile? LoadRuntimeFocusProfileForField(int fieldSizeMm, string? profileFolder = null)
        {
            // An imported focus draft takes priority when it passes the focus checks and either
            // the active profile is incomplete or the draft file is newer.
            int fieldSize = NormalizeFieldSize(fieldSizeMm);
            var active = LoadForField(fieldSize, profileFolder);
            var draft = LoadDraftForField(fieldSize, profileFolder);
            bool activeComplete = IsComplete(active, fieldSize);
            if (IsImportedMm3dFocusUsable(draft, fieldSize)
                && (!activeComplete || IsDraftNewerThanActive(fieldSize, profileFolder)))
            {
                return draft;
            }

            // Otherwise the active result is returned, which may be an empty profile if no active
            // file exists.
            return active;
        }

        /// <summary>
        /// Evaluates the negation of LoadRuntimeFocusProfileForField's condition, so for unchanged
        /// files it names the file that method's result came from.
        /// </summary>
        public static string GetRuntimeFocusProfilePath(int fieldSizeMm, string? profileFolder = null)
        {
            int fieldSize = NormalizeFieldSize(fieldSizeMm);
            var active = LoadForField(fieldSize, profileFolder);
            var draft = LoadDraftForField(fieldSize, profileFolder);
            bool activeComplete = IsComplete(active, fieldSize);
            // The active path is returned even when no active file exists on disk.
            return !IsImportedMm3dFocusUsable(draft, fieldSize)
                || (activeComplete && !IsDraftNewerThanActive(fieldSize, profileFolder))
                ? GetFieldProfilePath(fieldSize, profileFolder)
                : GetFieldDraftProfilePath(fieldSize, profileFolder);
        }

        /// <summary>
        /// Checks only the focus side: schema version and the XY flags are not consulted, so a
        /// draft can qualify before the wizard is finished.
        /// </summary>
        public static bool IsImportedMm3dFocusUsable(CalibrationProfile? profile, int fieldSizeMm)
        {
            if (profile == null) return false;
            int fieldSize = NormalizeFieldSize(fieldSizeMm);
            var focus = profile.FocusParams;
            // Requires a matching field size, a calibrated focus block, at least one reference
            // point with all values finite, three or more distinct heights, finite factors and
            // coefficients, and both source files matching their recorded SHA-256 hashes.
            if (profile.FieldSizeMm != fieldSize
                || Math.Abs((profile.LensParams?.FieldSize ?? 0.0) - fieldSize) > FocusHeightEpsilon
                || focus?.IsCalibrated != true
                || focus.Points?.Any(point =>
                    point?.IsReference == true && IsFiniteFocusPoint(point)) != true
                || CountDistinctFocusPoints(focus) < 3
                || !double.IsFinite(focus.XZFactor)
                || !double.IsFinite(focus.YZFactor)
                || !double.IsFinite(focus.CoeffA)
                || !double.IsFinite(focus.CoeffB)
                || !double.IsFinite(focus.CoeffC)
                || !FileMatchesSha256(focus.StfSourcePath, focus.StfSourceSha256)
                || !FileMatchesSha256(
                    focus.FocusConfigSourcePath,
                    focus.FocusConfigSourceSha256))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Missing or mismatched files pass through LoadForField as an empty profile and are judged
        /// like any other profile.
        /// </summary>
        public static bool IsComplete(int fieldSizeMm, string? profileFolder = null)
        {
            int fieldSize = NormalizeFieldSize(fieldSizeMm);
            return IsComplete(LoadForField(fieldSize, profileFolder), fieldSize);
        }

        public static bool IsComplete(CalibrationProfile? profile, int fieldSizeMm)
        {
            if (profile == null) return false;
            int fieldSize = NormalizeFieldSize(fieldSizeMm);
            var focus = profile.FocusParams;
            // Schema 3 and later need five distinct focus heights for fields of 600 mm or more and
            // three below; a 300 mm field needs 3, a 600 mm field needs 5.
            int minimumFocusTableSize = profile.SchemaVersion < 3
                ? 3
                : fieldSize >= 600 ? 5 : 3;
            int distinctFocusHeightCount = CountDistinctFocusPoints(focus);
            // Reference points must exist but, unlike IsImportedMm3dFocusUsable, they need not be
            // finite; finiteness is checked only through the distinct-height count.
            bool hasDerivedReferences = profile.SchemaVersion >= 3
                && focus?.Points?.Any(point => point?.IsReference == true) == true;
            // Schema 3 and later require all three XY flags; older schemas rely on IsXYCalibrated
            // alone.
            bool xyCalibrationComplete = profile.SchemaVersion < 3
                ? profile.IsXYCalibrated
                : profile.IsXYCalibrated
                  && profile.IsXYFrameCalibrated
                  && profile.IsEdgeVerified;
            return profile.SchemaVersion >= CalibrationProfile.CurrentSchemaVersion
                && profile.FieldSizeMm == fieldSize
                && Math.Abs((profile.LensParams?.FieldSize ?? 0.0) - fieldSize) <= FocusHeightEpsilon
                && xyCalibrationComplete
                && focus?.IsCalibrated == true
                && hasDerivedReferences
                && distinctFocusHeightCount >= minimumFocusTableSize
                && double.IsFinite(focus.XZFactor)
                && double.IsFinite(focus.YZFactor)
                && double.IsFinite(focus.CoeffA)
                && double.IsFinite(focus.CoeffB)
                && double.IsFinite(focus.CoeffC);
        }

        /// <summary>
        /// Sorts the finite points' heights and counts a new height only when it is more than 0.001
        /// above the last counted one; null focus or points give 0.
        /// </summary>
        private static int CountDistinctFocusPoints(FocusCalibrationParams? focus)
        {
            int count = 0;
            double? previousHeight = null;
            foreach (double height in focus?.Points?
                .Where(IsFiniteFocusPoint)
                .Select(point => point.Z)
                .OrderBy(value => value)
                ?? Enumerable.Empty<double>())
            {
                // Heights 0, 0.0005, 0.002 and 1 count as 3: 0.0005 is within 0.001 of 0, while
                // 0.002 is compared with 0, not 0.0005, and counts.
                if (!previousHeight.HasValue
                    || Math.Abs(height - previousHeight.Value) > FocusHeightEpsilon)
                {
                    count++;
                    previousHeight = height;
                }
            }
            return count;
        }

        /// <summary>
        /// Null points, or any NaN or infinite value among the eight fields, exclude a point from
        /// height counting and from the reference check.
        /// </summary>
        private static bool IsFiniteFocusPoint(FocusPoint point) =>
            point != null
            && double.IsFinite(point.Z)
            && double.IsFinite(point.E)
            && double.IsFinite(point.ScaleXPositive)
            && double.IsFinite(point.ScaleXNegative)
            && double.IsFinite(point.ScaleYPositive)
            && double.IsFinite(point.ScaleYNegative)
            && double.IsFinite(point.OffsetX)
            && double.IsFinite(point.OffsetY);

        private static bool FileMatchesSha256(string? path, string? expectedSha256)
        {
            // The expected hash is trimmed and lower-cased, so upper-case or padded hex still
            // matches; anything that is not exactly 64 hex digits fails.
            string expected = (expectedSha256 ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(path)
                || expected.Length != 64
                || expected.Any(character => !Uri.IsHexDigit(character)))
            {
                return false;
            }

            try
            {
                if (!File.Exists(path))
                    return false;

                // Hashes the whole file in memory and compares lower-case hex exactly; a missing
                // file or any read error yields false.
                byte[] content = File.ReadAllBytes(path);
                byte[] hash = System.Security.Cryptography.SHA256.HashData(content);
                return string.Equals(
                    Convert.ToHexString(hash).ToLowerInvariant(),
                    expected,
                    StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when a draft exists and either no active file exists or the draft's write time is
        /// strictly later; any file-system error yields false.
        /// </summary>
        private static bool IsDraftNewerThanActive(int fieldSizeMm, string? profileFolder)
        {
            try
            {
                string activePath = GetFieldProfilePath(fieldSizeMm, profileFolder);
                string draftPath = GetFieldDraftProfilePath(fieldSizeMm, profileFolder);
                return File.Exists(draftPath)
                    && (!File.Exists(activePath)
                        || File.GetLastWriteTimeUtc(draftPath) > File.GetLastWriteTimeUtc(activePath));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// All three acceptance flags start false; CompletedAtUtc and SchemaVersion keep the class
        /// defaults. A 300 mm field is named "3D Galvo 300 mm".
        /// </summary>
        public static CalibrationProfile CreateEmptyFieldProfile(int fieldSizeMm)
        {
            int fieldSize = NormalizeFieldSize(fieldSizeMm);
            return new CalibrationProfile
            {
                ProfileName = $"3D Galvo {fieldSize} mm",
                FieldSizeMm = fieldSize,
                LensParams = new LensCorrectionParams { FieldSize = fieldSize },
                MarkParams = new MarkingParams(),
                FocusParams = new FocusCalibrationParams(),
                IsXYCalibrated = false,
                IsXYFrameCalibrated = false,
                IsEdgeVerified = false,
            };
        }

        /// <summary>
        /// Swallows every error, so callers get no signal that the write failed.
        /// </summary>
        public static void SaveProfile(string filePath, CalibrationProfile profile)
        {
            try
            {
                SaveProfileOrThrow(filePath, profile);
            }
            catch (Exception)
            {
                // Direct low-level saves retain their historical fire-and-forget contract.
            }
        }

        /// <summary>
        /// Throws on directory, serialization or file errors; the target is either left untouched
        /// or fully replaced by the move.
        /// </summary>
        private static void SaveProfileOrThrow(string filePath, CalibrationProfile profile)
        {
            string? dir = Path.GetDirectoryName(filePath);
            if (dir != null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(profile, options);
            // A new GUID in the name keeps concurrent saves of one file from sharing a temporary
            // file, and keeping it beside the target keeps the move inside one folder.
            string temporaryPath = $"{filePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(temporaryPath, json);
                File.Move(temporaryPath, filePath, overwrite: true);
            }
            finally
            {
                // A successful move normally leaves no temporary file.  On an I/O failure
                // this still removes the partial replacement before the error propagates.
                TryDeleteFile(temporaryPath);
            }
        }

        /// <summary>
        /// Used both for temporary files and for the stale draft after a completed save; a failed
        /// deletion never turns a successful save into an error.
        /// </summary>
        private static void TryDeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch (Exception)
            {
                // Temporary-file cleanup is best effort; the requested save result is
                // already determined by File.Move's success or failure.
            }
        }

        /// <summary>
        /// Missing files, read errors and invalid JSON all yield null; a JSON literal null also
        /// deserializes to null.
        /// </summary>
        public static CalibrationProfile? LoadProfile(string filePath)
        {
            if (!File.Exists(filePath)) return null;
            try
            {
                string json = File.ReadAllText(filePath);
                return JsonSerializer.Deserialize<CalibrationProfile>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes LastUsed.json through the error-swallowing SaveProfile, so a failed write is
        /// silent.
        /// </summary>
        public static void SaveLastUsed(LensCorrectionParams lens, MarkingParams mark)
        {
            var profile = new CalibrationProfile("AutoSave", lens, mark);
            SaveProfile(LastUsedFile, profile);
        }

        /// <summary>
        /// Null when the last-used file is missing, unreadable or not valid profile JSON.
        /// </summary>
        public static CalibrationProfile? LoadLastUsed()
        {
            return LoadProfile(LastUsedFile);
        }
    }
}
