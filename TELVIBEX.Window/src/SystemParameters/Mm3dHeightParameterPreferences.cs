/*
 * Saves the height-calibration values of a wizard state to a JSON record under the local app-data
 * directory and restores them later. TryPath builds the record path from a SHA-256 of the scope
 * and a fingerprint of the lens package, and Restore reads a record back only while the lens files
 * still hash the same. Save fills non-finite inputs from the previous record for the same lens and
 * validates the result. It then writes a temp file and swaps it in only if neither the lens nor
 * the record changed in the meantime. Restore re-validates the record and copies it onto the
 * state, and both methods run under one static lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TELVIBEX.Window.SystemParameters;

internal static class Mm3dHeightParameterPreferences
{
    /// <summary>
    /// Written into every record; Read rejects any record whose schema string is not exactly this.
    /// </summary>
    private const string Schema = "SOLROVIA.NativeHeightParameters/1";
    /// <summary>
    /// Serializes Save and Restore within this process; changes made by other processes are caught
    /// by the byte comparison just before the swap.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Used only for writing; Read deserializes with default options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Returns without writing when TryPath cannot form a path, such as when there is no app-data
    /// directory or the lens file is blank or missing. Throws and leaves any existing record
    /// untouched if the current record is invalid, if a required value is non-finite with no
    /// previous value to fall back on, or if the lens or record changes during the write.
    /// </summary>
    internal static void Save(string scope, string lensPath, Mm3dCalibrationWizardState state, string referenceText)
    {
        if (!TryPath(scope, lensPath, out var path, out var scopeHash)) return;
        ArgumentNullException.ThrowIfNull(state);
        lock (Gate)
        {
            var fingerprint = Fingerprint(lensPath);
            var original = File.Exists(path) ? File.ReadAllBytes(path) : null;
            // Read throws on a corrupt or mismatched record, so an unreadable file stops the save
            // instead of being overwritten.
            var existing = original is null ? null : Read(original, scopeHash);
            // Previous values serve as fallbacks only when the stored record has the current lens
            // fingerprint; otherwise a non-finite input counts as having no previous value.
            var old = existing?.SourceFingerprint == fingerprint ? existing.Values : null;
            // For required values, NaN or infinity is replaced by the previous record's value, so
            // ZMin = NaN with an old ZMin of -2 stores -2; with no previous record it throws.
            double Number(double value, Func<Parameters, double> previous)
            {
                if (!double.IsFinite(value))
                    return old is null
                        ? throw new InvalidDataException("高度参数不是有限数值；原保存记录未被覆盖。 / Non-finite height parameter; the previous record was preserved.")
                        : previous(old);
                return value;
            }
            // Nullable reference values: null passes through, and a non-finite value falls back to
            // the previous value, or to null when there is none, so this never throws.
            double? Optional(double? value, Func<Parameters, double?> previous)
            {
                if (value.HasValue && !double.IsFinite(value.Value))
                    return old is null ? null : previous(old);
                return value;
            }
            var parameters = new Parameters
            {
                Mode = state.HeightMode, Nature = state.CustomNaturePosition,
                WorkingDistance = Number(state.WorkingDistanceMm, p => p.WorkingDistance),
                Z0 = Number(state.Z0Mm, p => p.Z0),
                ZMin = Number(state.ZMinMm, p => p.ZMin),
                ZMax = Number(state.ZMaxMm, p => p.ZMax),
                SMin = Number(state.SMin, p => p.SMin),
                SMax = Number(state.SMax, p => p.SMax),
                CapturedMask = state.HeightReferenceCaptured,
                ReferenceMeasured = state.HeightReferenceMeasured,
                Probe = state.HeightReferenceProbe,
                UsesDistance = state.HeightReferenceUsesDistance,
                ReferenceDistance = Optional(state.HeightReferenceDistanceMm, p => p.ReferenceDistance),
                ReferenceMechanical = Optional(state.HeightReferenceMechanicalMm, p => p.ReferenceMechanical),
                AutomaticZ = state.NativeAutomaticZ,
                StartZ = Number(state.NativeHeightStartZ, p => p.StartZ),
                StartChoice = state.NativeHeightStartChoice,
                Step = Number(state.ZStepMm, p => p.Step)
            };
            // Rejects inconsistent state, such as a bad mask, an out-of-range start choice, or
            // ReferenceMeasured without complete captures, before anything touches the disk.
            Validate(parameters);
            var saved = new Saved
            {
                Schema = Schema, ScopeSha256 = scopeHash, SourceFingerprint = fingerprint,
                ReferenceState = Complete(parameters) ? "CompleteParameters" : "Partial",
                ReferenceText = referenceText,
                Values = parameters
            };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(saved, Json);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique temp name in the target's own directory keeps concurrent saves from
            // colliding, and CreateNew fails rather than overwrite an existing file.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".pending";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes);
                    // Flushes to disk so the full content is written before the temp file takes
                    // the record's place.
                    stream.Flush(flushToDisk: true);
                }
                // Re-hashes the lens package after writing; if any hashed lens file or setting
                // changed since the save began, the temp file is discarded.
                if (Fingerprint(lensPath) != fingerprint)
                    throw new IOException("保存期间镜头档已改变；高度参数记录未被覆盖。 / Lens files changed while saving height parameters.");
                var exists = File.Exists(path);
                // Optimistic concurrency check: the record must exist exactly when it existed at
                // the start and, if it does, hold the same bytes. For example, a record created by
                // another window since then gives true == true and throws.
                if ((original is null) == exists || (exists && !File.ReadAllBytes(path).AsSpan().SequenceEqual(original)))
                    throw new IOException("高度参数记录已由另一个窗口改变；请重新打开。 / Height parameters changed in another window.");
                if (exists)
                {
                    // When the record being replaced came from a different lens fingerprint,
                    // File.Replace keeps it as a .bak file named after that old fingerprint; a
                    // same-lens update keeps no backup.
                    var backup = existing is not null && existing.SourceFingerprint != fingerprint
                        ? path + ".source-" + existing.SourceFingerprint + "." + Guid.NewGuid().ToString("N") + ".bak"
                        : null;
                    File.Replace(temp, path, backup);
                }
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    /// <summary>
    /// Returns false when no path can be formed, no record exists, or the record's fingerprint
    /// differs from the current lens. Throws from Read when the file is invalid, and on success
    /// overwrites every stored field of the state.
    /// </summary>
    internal static bool Restore(string scope, string lensPath, Mm3dCalibrationWizardState state, out string? referenceText)
    {
        referenceText = null;
        if (!TryPath(scope, lensPath, out var path, out var scopeHash) || !File.Exists(path)) return false;
        ArgumentNullException.ThrowIfNull(state);
        lock (Gate)
        {
            var saved = Read(File.ReadAllBytes(path), scopeHash);
            if (saved.SourceFingerprint != Fingerprint(lensPath)) return false;
            var value = saved.Values!;
            state.HeightMode = value.Mode; state.CustomNaturePosition = value.Nature;
            state.WorkingDistanceMm = value.WorkingDistance; state.Z0Mm = value.Z0; state.ZMinMm = value.ZMin; state.ZMaxMm = value.ZMax;
            state.SMin = value.SMin; state.SMax = value.SMax; state.HeightReferenceCaptured = value.CapturedMask;
            state.HeightReferenceProbe = value.Probe; state.HeightReferenceUsesDistance = value.UsesDistance;
            state.HeightReferenceDistanceMm = value.ReferenceDistance; state.HeightReferenceMechanicalMm = value.ReferenceMechanical;
            state.NativeAutomaticZ = value.AutomaticZ; state.NativeHeightStartZ = value.StartZ; state.NativeHeightStartChoice = value.StartChoice;
            // HeightReferenceMeasured comes from Complete rather than the stored flag, so a record
            // with all required captures restores as measured even if its flag was false.
            state.ZStepMm = value.Step; state.HeightReferenceMeasured = Complete(value);
            // These confirmations are reset rather than stored, so a restored state never carries
            // them over.
            state.HeightReferencePositionConfirmed = false;
            state.NativeHeightStartAcknowledged = false;
            referenceText = saved.ReferenceText;
            return true;
        }
    }

    /// <summary>
    /// The record lives at Settings/NativeHeightParameters/&lt;scope hash&gt;.&lt;lens
    /// fingerprint&gt;.json under local app data. A blank scope falls back to the lens file's full
    /// path in upper case, so the same file reached with different letter case maps to one scope.
    /// </summary>
    private static bool TryPath(string? scope, string lensPath, out string path, out string scopeHash)
    {
        path = null!; scopeHash = null!;
        var directory = AppContext.Current?.LocalAppDataDirectory;
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(lensPath) || !File.Exists(lensPath)) return false;
        var exactScope = string.IsNullOrWhiteSpace(scope) ? Path.GetFullPath(lensPath).ToUpperInvariant() : scope;
        scopeHash = Hash(Encoding.UTF8.GetBytes(exactScope));
        path = Path.Combine(directory, "Settings", "NativeHeightParameters", scopeHash + "." + Fingerprint(lensPath) + ".json");
        return true;
    }

    /// <summary>
    /// Hashes a JSON description of the lens identity: grid source hash, STF and focus-config file
    /// hashes when focus mapping exists, the last copy-identity line, field, K and coordinate span.
    /// K comes from the first "[config] K=" metadata line, parsed with the invariant culture, and
    /// defaults to 1 when absent; it must be finite and positive, so K=0 throws.
    /// </summary>
    private static string Fingerprint(string lensPath)
    {
        var package = Mm3dLensPackageService.Inspect(lensPath);
        var useLine = package.Lens.MetadataLines.FirstOrDefault(line => line.StartsWith("[config] K=", StringComparison.OrdinalIgnoreCase));
        var configuredK = useLine is null
            ? 1
            : double.Parse(useLine["[config] K=".Length..], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture);
        if (!double.IsFinite(configuredK) || configuredK <= 0)
            throw new InvalidDataException("Invalid lens K.");
        var identityBytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            cor = package.Grid.SourceSha256.ToUpperInvariant(),
            stf = package.HasFocusMapping ? Hash(File.ReadAllBytes(package.StfPath)) : null,
            cfg = package.HasFocusMapping ? Hash(File.ReadAllBytes(package.FocusConfigPath)) : null,
            copyIdentity = package.Lens.MetadataLines.LastOrDefault(line => line.StartsWith("[Setting] SOLROVIACopyIdentity=", StringComparison.OrdinalIgnoreCase)),
            field = package.Lens.FieldMm,
            k = configuredK,
            span = package.Lens.CoordinateSpanMm
        });
        return Hash(identityBytes);
    }

    /// <summary>
    /// Checks schema, scope hash, a 64-hex-digit fingerprint, valid values, and a ReferenceState
    /// that matches Complete, throwing InvalidDataException on any mismatch. Malformed JSON
    /// surfaces as JsonException from the deserializer.
    /// </summary>
    private static Saved Read(byte[] bytes, string scopeHash)
    {
        var value = JsonSerializer.Deserialize<Saved>(bytes) ?? throw new InvalidDataException("Empty height parameter record.");
        if (value.Schema != Schema || value.ScopeSha256 != scopeHash || value.SourceFingerprint?.Length != 64 ||
            !value.SourceFingerprint.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid height parameter record identity.");
        Validate(value.Values);
        if (value.ReferenceState != (Complete(value.Values!) ? "CompleteParameters" : "Partial"))
            throw new InvalidDataException("Height parameter reference state does not match its captured values.");
        return value;
    }

    /// <summary>
    /// LargeField needs capture bits 0 and 1 (mask 3), while every other mode needs all three bits
    /// (mask 7). For example, mask 5 in a non-large-field mode gives 5 &amp; 7 = 5, which is not 7,
    /// so the captures are incomplete.
    /// </summary>
    private static bool Complete(Parameters p)
    {
        var expected = p.Mode == Mm3dWizardHeightMode.LargeField ? 3 : 7;
        return p.ReferenceMeasured && (p.CapturedMask & expected) == expected;
    }

    /// <summary>
    /// The mask may use only bits 0–2, and bits 1 or 2 require bit 0; mask 4 fails because 4 &amp;
    /// 6 is non-zero while 4 &amp; 1 is 0. StartChoice must be null or 0–3, ReferenceMeasured
    /// requires Complete, every number present must be finite, and a null object also fails.
    /// </summary>
    private static void Validate(Parameters? p)
    {
        if (p is null || !Enum.IsDefined(p.Mode) || !Enum.IsDefined(p.Probe) || (p.CapturedMask & ~7) != 0 || ((p.CapturedMask & 6) != 0 && (p.CapturedMask & 1) == 0) ||
            p.StartChoice is < 0 or > 3 || p.ReferenceMeasured && !Complete(p) ||
            new[] { p.WorkingDistance, p.Z0, p.ZMin, p.ZMax, p.SMin, p.SMax, p.StartZ, p.Step }.Any(value => !double.IsFinite(value)) ||
            p.ReferenceDistance.HasValue && !double.IsFinite(p.ReferenceDistance.Value) ||
            p.ReferenceMechanical.HasValue && !double.IsFinite(p.ReferenceMechanical.Value))
            throw new InvalidDataException("Invalid stored height parameters; the previous record was preserved.");
    }

    /// <summary>
    /// Upper-case hex of SHA-256, always 64 characters, which is the form Read checks.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Serialized record shape; property names become the JSON keys and default deserialization
    /// matches them case-sensitively, so renaming one stops existing files from reading back.
    /// </summary>
    private sealed class Saved
    {
        public string? Schema { get; set; }
        public string? ScopeSha256 { get; set; }
        public string? SourceFingerprint { get; set; }
        public string? ReferenceState { get; set; }
        public string? ReferenceText { get; set; }
        public Parameters? Values { get; set; }
    }

    /// <summary>
    /// Stored copy of the wizard's height values, mapped field by field in Save and Restore.
    /// </summary>
    private sealed class Parameters
    {
        public Mm3dWizardHeightMode Mode { get; set; }
        public int Nature { get; set; }
        public double WorkingDistance { get; set; }
        public double Z0 { get; set; }
        public double ZMin { get; set; }
        public double ZMax { get; set; }
        public double SMin { get; set; }
        public double SMax { get; set; }
        /// <summary>
        /// Bit flags for captured reference points, limited by Validate to bits 0–2.
        /// </summary>
        public int CapturedMask { get; set; }
        public bool ReferenceMeasured { get; set; }
        public Mm3dWizardHeightReferenceProbe Probe { get; set; }
        public bool UsesDistance { get; set; }
        public double? ReferenceDistance { get; set; }
        public double? ReferenceMechanical { get; set; }
        public bool AutomaticZ { get; set; }
        public double StartZ { get; set; }
        /// <summary>
        /// Null means no choice; otherwise the value must be 0–3.
        /// </summary>
        public int? StartChoice { get; set; }
        public double Step { get; set; }
    }
}
