/*
 * Keeps a percent speed range for each board key. A profile holds the key and both bounds, and it
 * can be checked on its own, against the span the axis allows, or against one requested speed. The
 * store writes each profile as a versioned JSON file named from a SHA-256 digest of the key, and
 * it checks shape, version and key again on load. The session caches one entry per key, including
 * boards with nothing saved, and falls back to a range built from the axis config. Drafts keep the
 * raw text of both bounds between edits and turn it back into a checked profile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    internal sealed class MechanicalZSpeedRangeProfile
    {
        public string BoardKey { get; set; }
        public double MinimumPercent { get; set; }
        public double MaximumPercent { get; set; }

        internal MechanicalZSpeedRangeProfile Clone() => new()
        {
            BoardKey = BoardKey,
            MinimumPercent = MinimumPercent,
            MaximumPercent = MaximumPercent
        };

        internal void Validate()
        {
            // Equal bounds pass (50..50), but the minimum must be strictly positive, so 0..100
            // fails; NaN and infinities are rejected by IsFinite.
            if (string.IsNullOrWhiteSpace(BoardKey) || !double.IsFinite(MinimumPercent)
                || !double.IsFinite(MaximumPercent) || MinimumPercent <= 0
                || MinimumPercent > MaximumPercent)
                throw new MechanicalZSpeedRangeValidationException("SpeedRangeInvalid");
        }

        internal void ValidateWithin((double Minimum, double Maximum) permitted)
        {
            Validate();
            // Both permitted bounds are inclusive: with permitted (10, 200), a profile of 10..200
            // passes, while 5..150 fails because 5 < 10.
            if (!double.IsFinite(permitted.Minimum) || !double.IsFinite(permitted.Maximum)
                || MinimumPercent < permitted.Minimum || MaximumPercent > permitted.Maximum)
                throw new MechanicalZSpeedRangeValidationException("SpeedRangeOutsideAxis",
                    permitted.Minimum, permitted.Maximum);
        }

        internal void ValidateRequest(double percent)
        {
            Validate();
            // The requested percent may equal either saved bound; NaN fails IsFinite before any
            // comparison.
            if (!double.IsFinite(percent) || percent < MinimumPercent || percent > MaximumPercent)
                throw new MechanicalZSpeedRangeValidationException("SpeedOutsideSavedRange",
                    MinimumPercent, MaximumPercent);
        }

        /// <summary>
        /// Builds the fallback profile from the axis span; Validate makes an unusable span, such as
        /// a zero minimum, throw instead of returning a bad default.
        /// </summary>
        internal static MechanicalZSpeedRangeProfile FromAxis(
            MechanicalZCoordinateReference reference, Core.ExtensionAxis.ExtensionAxisConfig config)
        {
            ArgumentNullException.ThrowIfNull(reference);
            (double minimum, double maximum) = MechanicalZSpeedOverride.Range(config);
            MechanicalZSpeedRangeProfile profile = new()
            {
                BoardKey = reference.BoardKey, MinimumPercent = minimum, MaximumPercent = maximum
            };
            profile.Validate();
            return profile;
        }
    }

    internal sealed class MechanicalZSpeedRangeFile
    {
        public MechanicalZSpeedRangeProfile Profile { get; set; }

        internal void Validate()
        {
            // A null Profile is rejected here before Profile.Validate could dereference it.
            if (Version != 1 || Profile == null)
                throw new InvalidDataException(MechanicalZControlText.T("SpeedRangeFileInvalid"));
            Profile.Validate();
        }

        /// <summary>
        /// Defaults to 1 so files written by Save carry the only version that Validate and Load
        /// accept.
        /// </summary>
        public int Version { get; set; } = 1;
    }

    internal sealed class MechanicalZSpeedRangeStore : IMechanicalZSpeedRangeStore
    {
        private readonly string _directory;
        internal static string DefaultPath => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "SOLROVIA", "MechanicalZ", "speed-ranges");

        internal MechanicalZSpeedRangeStore(string directory) => _directory = Path.GetFullPath(directory);

        internal string PathFor(string boardKey)
        {
            if (string.IsNullOrWhiteSpace(boardKey))
                throw new ArgumentException(MechanicalZControlText.T("ReferenceRequired"));
            // Hashing gives a fixed-length, filename-safe name for any key; Load compares the
            // stored BoardKey, so a file whose key differs from the requested one is rejected.
            string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(boardKey)));
            return Path.Combine(_directory, $"{digest}.json");
        }

        public MechanicalZSpeedRangeProfile Load(string boardKey)
        {
            string path = PathFor(boardKey);
            string json;
            // A missing file or folder means nothing is saved and yields null; other IO errors
            // propagate to the caller.
            try { json = File.ReadAllText(path); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                JsonElement root = document.RootElement;
                // The raw shape is checked before deserializing because JsonSerializer leaves
                // absent members at their defaults, so a file without Version would get 1 from the
                // initializer and a missing bound would read as 0.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("Version", out JsonElement version)
                    || !version.TryGetInt32(out int parsedVersion) || parsedVersion != 1
                    || !root.TryGetProperty("Profile", out JsonElement profile) || profile.ValueKind != JsonValueKind.Object
                    || !profile.TryGetProperty("BoardKey", out _) || !profile.TryGetProperty("MinimumPercent", out _)
                    || !profile.TryGetProperty("MaximumPercent", out _))
                    throw new InvalidDataException(MechanicalZControlText.T("SpeedRangeFileInvalid"));
            }
            MechanicalZSpeedRangeFile file = JsonSerializer.Deserialize<MechanicalZSpeedRangeFile>(json)
                ?? throw new InvalidDataException(MechanicalZControlText.T("SpeedRangeFileInvalid"));
            file.Validate();
            // Ordinal string comparison; a file holding another board's key is treated as invalid,
            // not returned.
            if (file.Profile.BoardKey != boardKey)
                throw new InvalidDataException(MechanicalZControlText.T("SpeedRangeFileInvalid"));
            return file.Profile;
        }

        public void Save(MechanicalZSpeedRangeProfile profile)
        {
            // Cloning before validation and writing keeps later edits by the caller out of what is
            // serialized; nothing touches disk if validation fails.
            MechanicalZSpeedRangeFile writable = new() { Profile = profile.Clone() };
            writable.Validate();
            string path = PathFor(profile.BoardKey);
            Directory.CreateDirectory(_directory);
            // The text goes to a uniquely named temporary file and is then moved over the target,
            // so the target is replaced as a whole; the finally block deletes the temporary file
            // only when the write or move failed and left it behind.
            string temporary = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(writable, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temporary, path, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    internal sealed class MechanicalZSpeedRangeSession
    {
        private readonly IMechanicalZSpeedRangeStore _store;
        internal MechanicalZCoordinateReference LastReference { get; private set; }
        /// <summary>
        /// A null value records that a board has no saved profile, so the store is read at most
        /// once per key.
        /// </summary>
        private readonly Dictionary<string, MechanicalZSpeedRangeProfile> _settings = [];
        private readonly Dictionary<string, MechanicalZSpeedRangeDraft> _drafts = [];

        internal MechanicalZSpeedRangeSession(IMechanicalZSpeedRangeStore store = null) => _store = store;

        private MechanicalZSpeedRangeProfile Load(string boardKey)
        {
            if (_settings.TryGetValue(boardKey, out MechanicalZSpeedRangeProfile active))
                return active;
            MechanicalZSpeedRangeProfile stored = _store?.Load(boardKey);
            if (stored != null)
            {
                // The store is reached through an interface, so its result is checked again here
                // instead of being trusted to match the key.
                stored.Validate();
                if (stored.BoardKey != boardKey)
                    throw new InvalidDataException(MechanicalZControlText.T("SpeedRangeFileInvalid"));
            }
            // The cache keeps a clone, so changes to the returned object do not alter the cached
            // entry.
            _settings.Add(boardKey, stored?.Clone());
            return stored;
        }

        internal MechanicalZSpeedRangeProfile Select(MechanicalZCoordinateReference reference,
            ExtensionAxisConfig config)
        {
            ArgumentNullException.ThrowIfNull(reference);
            MechanicalZSpeedRangeProfile loaded = Load(reference.BoardKey);
            LastReference = reference;
            // LastReference is set only after Load succeeded; the clone keeps callers from editing
            // the cached or default profile.
            return (loaded ?? MechanicalZSpeedRangeProfile.FromAxis(reference, config)).Clone();
        }

        internal bool HasSavedProfile(string boardKey) => Load(boardKey) != null;

        internal void Save(MechanicalZSpeedRangeProfile profile)
        {
            profile.Validate();
            // Loading first means a stored file that fails validation throws here, before anything
            // new is written.
            Load(profile.BoardKey);
            MechanicalZSpeedRangeProfile committed = profile.Clone();
            _store?.Save(committed);
            // A failed durable replacement leaves the previous active/drafted state intact.
            _settings[profile.BoardKey] = committed;
        }

        internal MechanicalZSpeedRangeDraft Draft(MechanicalZSpeedRangeProfile profile)
        {
            // One draft per board key, built from the first profile given; later calls return it
            // unchanged, so typed text survives reopening even if the saved range changed.
            if (!_drafts.TryGetValue(profile.BoardKey, out MechanicalZSpeedRangeDraft draft))
                _drafts.Add(profile.BoardKey, draft = new MechanicalZSpeedRangeDraft(profile));
            return draft;
        }
    }

    internal sealed class MechanicalZSpeedRangeDraft
    {
        internal string Minimum;
        internal string Maximum;

        internal MechanicalZSpeedRangeDraft(MechanicalZSpeedRangeProfile profile)
        {
            // G17 keeps enough digits to round-trip the double; the current culture makes the text
            // match what a user would type.
            Minimum = profile.MinimumPercent.ToString("G17", CultureInfo.CurrentCulture);
            Maximum = profile.MaximumPercent.ToString("G17", CultureInfo.CurrentCulture);
        }

        internal MechanicalZSpeedRangeProfile Parse(MechanicalZSpeedRangeProfile original)
        {
            MechanicalZSpeedRangeProfile parsed = original.Clone();
            parsed.MinimumPercent = Number(Minimum);
            parsed.MaximumPercent = Number(Maximum);
            parsed.Validate();
            return parsed;
        }

        private static double Number(string raw)
        {
            // The invariant culture is tried first, then the current one: "1.5" parses
            // invariantly, while "1,5" fails there (Float allows no group separators) and parses
            // as 1.5 under a comma-decimal culture; "Infinity" parses but fails IsFinite.
            if (!(double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double invariant)
                || double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out invariant))
                || !double.IsFinite(invariant))
                throw new MechanicalZSpeedRangeValidationException("SpeedRangeInvalid");
            return invariant;
        }
    }

    internal sealed class MechanicalZSpeedRangeValidationException(string key, params object[] values)
        : ArgumentException(MechanicalZControlText.F(key, values))
    {
        internal static string Format(Exception error, bool expectedCancellation = false)
        {
            // Range validation messages are shown as they are and the full exception is recorded;
            // everything else, including validation errors with an owned failure, goes through
            // MechanicalZOperationFailure.Format.
            if (error is MechanicalZSpeedRangeValidationException && !MechanicalZOperationFailure.HasOwnedFailure(error))
            {
                OperatorErrorText.RecordDiagnostic(error.ToString());
                return error.Message;
            }
            return MechanicalZOperationFailure.Format(error, expectedCancellation);
        }
    }
}
