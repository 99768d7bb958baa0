/*
 * Keeps a program Z origin and ten optional presets for each board key and coordinate system,
 * stored together in one JSON file. A profile maps mechanical millimetres to program millimetres
 * by subtracting its origin. The file allows at most one profile for each board and coordinates
 * pair. The store checks the raw JSON shape before it deserializes. It writes to a temp file that
 * is later moved over the target, so a save can be prepared first and committed afterwards. The
 * session loads the file once, caches it, hands out clones, and keeps one edit draft for each
 * board and coordinates pair.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

internal sealed class MechanicalZProgramProfile {
	public string BoardKey { get; set; } = null!;
	public MechanicalZCoordinateSystem Coordinates { get; set; } = null!;
	public double ProgramOriginMm { get; set; }
	public double?[] Presets { get; set; } = new double?[10];
	/// <summary>
	/// A key such as "SN:1234" shows as "1234"; any other key, including null, shows the generic
	/// connection text.
	/// </summary>
	internal string DisplayName => BoardKey?.StartsWith("SN:", StringComparison.Ordinal) == true ? BoardKey[3..] : MechanicalZControlText.T("ConnectionProfile");
	internal bool Matches(MechanicalZCoordinateReference? reference) => reference is not null && BoardKey == reference.BoardKey && Coordinates == reference.Coordinates;
	/// <summary>
	/// The presets array is copied, so changing a clone's presets leaves this profile unchanged.
	/// </summary>
	internal MechanicalZProgramProfile Clone() => new() { BoardKey = BoardKey, Coordinates = Coordinates, ProgramOriginMm = ProgramOriginMm, Presets = (double?[])Presets.Clone() };
	/// <summary>
	/// Coordinates are checked first, then the board key must be non-blank, the origin finite, and
	/// the ten preset slots each null or finite.
	/// </summary>
	internal void Validate() {
		Coordinates.Validate();
		if (string.IsNullOrWhiteSpace(BoardKey) || !double.IsFinite(ProgramOriginMm) || Presets is null || Presets.Length != 10 || Presets.Any(v => v is not null && !double.IsFinite(v.Value)))
			throw new InvalidDataException(MechanicalZControlText.T("ProgramSettingsInvalid"));
	}
	/// <summary>
	/// Example: with origin 12.5, mechanical 20 gives program 7.5, and ToMechanical(7.5) gives 20
	/// again. A result that overflows to infinity throws the target error.
	/// </summary>
	internal double ToProgram(double mechanical) => Finite(mechanical - ProgramOriginMm);
	internal double ToMechanical(double program) => Finite(program + ProgramOriginMm);
	private static double Finite(double value) {
		if (!double.IsFinite(value)) throw new ArgumentException(MechanicalZControlText.T("TargetInvalid"));
		return value;
	}
	/// <summary>
	/// An index outside 0..9 and an unset slot both throw the same preset-unset error.
	/// </summary>
	internal double Preset(int index) {
		if (index < 0 || index >= 10 || Presets[index] is null) throw new ArgumentException(MechanicalZControlText.T("PresetUnset"));
		return Presets[index]!.Value;
	}
}

internal sealed class MechanicalZProgramFile {
	public int Version { get; set; } = 1;
	public List<MechanicalZProgramProfile> Profiles { get; set; } = [];
	internal void Validate() {
		if (Version != 1 || Profiles is null) throw new InvalidDataException(MechanicalZControlText.T("ProgramSettingsInvalid"));
		foreach (var profile in Profiles) {
			if (profile is null) throw new InvalidDataException(MechanicalZControlText.T("ProgramSettingsInvalid"));
			profile.Validate();
		}
		// A board key and coordinates pair may appear only once, so a lookup by reference finds at
		// most one profile.
		if (Profiles.GroupBy(p => (p.BoardKey, p.Coordinates)).Any(g => g.Count() != 1))
			throw new InvalidDataException(MechanicalZControlText.T("ProgramSettingsInvalid"));
	}
	/// <summary>
	/// Version keeps its default of 1, the only value Validate accepts.
	/// </summary>
	internal MechanicalZProgramFile Clone() => new() { Profiles = [.. Profiles.Select(p => p.Clone())] };
}

internal interface IMechanicalZProgramStore {
	MechanicalZProgramFile Load();
	void Save(MechanicalZProgramFile settings);
	/// <summary>
	/// Stores that do not override this throw, so CommitZero only works with a store that can
	/// prepare saves.
	/// </summary>
	IMechanicalZProgramSave PrepareSave(MechanicalZProgramFile settings) => throw new NotSupportedException("This program store does not support a prepared zero commit.");
}

internal sealed class MechanicalZProgramStore : IMechanicalZProgramStore {
	private readonly string _path;
	internal static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLROVIA", "MechanicalZ", "program-coordinates.json");
	/// <summary>
	/// The path is made absolute at construction, so a relative path is resolved against the
	/// working directory at that moment.
	/// </summary>
	internal MechanicalZProgramStore(string path) => _path = Path.GetFullPath(path);
	/// <summary>
	/// A missing file or folder yields an empty version-1 file; any other read or parse error
	/// propagates.
	/// </summary>
	public MechanicalZProgramFile Load() {
		string text;
		try { text = File.ReadAllText(_path); }
		catch (FileNotFoundException) { return new(); }
		catch (DirectoryNotFoundException) { return new(); }
		// Properties missing from the JSON would otherwise silently keep their defaults, such as
		// origin 0 or ten empty presets. So every row must name all four fields, and its
		// coordinates must carry a positive finite PulsesPerMm and a boolean Reverse.
		using (var document = System.Text.Json.JsonDocument.Parse(text)) {
			var root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("Version", out var version) || !version.TryGetInt32(out var fileVersion) || fileVersion != 1 ||
				!root.TryGetProperty("Profiles", out var rows) || rows.ValueKind != JsonValueKind.Array)
				throw new InvalidDataException(MechanicalZControlText.T("ProgramSettingsInvalid"));
			foreach (var row in rows.EnumerateArray()) {
				if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("BoardKey", out _) || !row.TryGetProperty("Coordinates", out var coordinates) ||
					!row.TryGetProperty("ProgramOriginMm", out _) || !row.TryGetProperty("Presets", out _) || coordinates.ValueKind != JsonValueKind.Object ||
					!coordinates.TryGetProperty("PulsesPerMm", out var pulses) || pulses.ValueKind != JsonValueKind.Number || !pulses.TryGetDouble(out var value) || !double.IsFinite(value) || value <= 0 ||
					!coordinates.TryGetProperty("Reverse", out var reverse) || reverse.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
					throw new InvalidDataException(MechanicalZControlText.T("ProgramSettingsInvalid"));
			}
		}
		// After the shape check, deserialization builds the objects and Validate enforces the
		// value rules, including the duplicate check.
		var settings = JsonSerializer.Deserialize<MechanicalZProgramFile>(text) ?? throw new InvalidDataException(MechanicalZControlText.T("ProgramSettingsInvalid"));
		settings.Validate();
		return settings;
	}
	public void Save(MechanicalZProgramFile settings) {
		using var prepared = PrepareSave(settings);
		prepared.Commit();
	}

	/// <summary>
	/// The target file is not touched here; the full JSON goes to a temp file, and only Commit on
	/// the returned object replaces the target. If the write fails, the temp file is deleted and
	/// the error is rethrown.
	/// </summary>
	public IMechanicalZProgramSave PrepareSave(MechanicalZProgramFile settings) {
		settings.Validate();
		Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
		// The GUID keeps concurrent prepares from colliding, and using the same folder keeps the
		// later move a rename beside the target.
		var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try {
			File.WriteAllText(temp, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
			return new PreparedSave(temp, _path);
		}
		catch {
			if (File.Exists(temp)) File.Delete(temp);
			throw;
		}
	}

	/// <summary>
	/// Single use: once it has committed or been disposed, Commit throws. Disposing an uncommitted
	/// save deletes its temp file.
	/// </summary>
	private sealed class PreparedSave : IMechanicalZProgramSave {
		private readonly string _pending;
		private readonly string _path;
		private bool _finished;
		internal PreparedSave(string pending, string path) {
			_pending = pending;
			_path = path;
		}
		public void Commit() {
			if (_finished) throw new InvalidOperationException("The prepared program save is no longer available.");
			// The flag is set only after the move succeeds, so a failed move still lets Dispose
			// remove the temp file.
			File.Move(_pending, _path, true);
			_finished = true;
		}
		public void Dispose() {
			if (_finished) return;
			_finished = true;
			if (File.Exists(_pending)) File.Delete(_pending);
		}
	}
}

internal sealed class MechanicalZProgramSession {
	private readonly IMechanicalZProgramStore? _store;
	private readonly Dictionary<string, MechanicalZProgramEditDraft> _drafts = new();
	private MechanicalZProgramFile? _settings;
	internal MechanicalZCoordinateReference? LastReference { get; private set; }
	internal MechanicalZProgramSession(IMechanicalZProgramStore? store = null) => _store = store;
	/// <summary>
	/// The cache is filled only after Validate passes, so a failed load leaves it empty and the
	/// next call tries again.
	/// </summary>
	private void Load() {
		if (_settings is not null) return;
		var settings = _store?.Load() ?? new MechanicalZProgramFile();
		settings.Validate();
		_settings = settings;
	}
	/// <summary>
	/// Returns a clone so callers can edit freely. An unknown reference yields a new profile with
	/// origin 0 and no presets, which is not stored until saved.
	/// </summary>
	internal MechanicalZProgramProfile Select(MechanicalZCoordinateReference reference) {
		ArgumentNullException.ThrowIfNull(reference);
		Load();
		LastReference = reference;
		var existing = _settings!.Profiles.Find(p => p.Matches(reference));
		existing ??= new MechanicalZProgramProfile { BoardKey = reference.BoardKey, Coordinates = reference.Coordinates };
		return existing.Clone();
	}
	/// <summary>
	/// The store is written before the cache is replaced, so a failed save leaves the session's
	/// view unchanged.
	/// </summary>
	internal void Save(MechanicalZProgramProfile profile) {
		Load();
		profile.Validate();
		var next = _settings!.Clone();
		next.Profiles.RemoveAll(p => p.BoardKey == profile.BoardKey && p.Coordinates == profile.Coordinates);
		next.Profiles.Add(profile.Clone());
		next.Validate();
		_store?.Save(next);
		_settings = next;
	}
	/// <summary>
	/// The sample's mechanical position becomes the new program origin. The file is written in
	/// advance, and commit.Commit receives a callback that moves it into place, swaps the cache and
	/// updates the draft's origin text.
	/// </summary>
	internal void CommitZero(MechanicalZProgramCommit commit) {
		ArgumentNullException.ThrowIfNull(commit);
		var sample = commit.Sample;
		if (!double.IsFinite(sample.MechanicalMm))
			throw new InvalidOperationException(MechanicalZControlText.T("ReferenceChanged"));
		var profile = Select(sample.Reference);
		profile.ProgramOriginMm = sample.MechanicalMm;
		profile.Validate();
		var next = _settings!.Clone();
		next.Profiles.RemoveAll(p => p.BoardKey == profile.BoardKey && p.Coordinates == profile.Coordinates);
		next.Profiles.Add(profile.Clone());
		next.Validate();
		// Updating the shared draft makes a dialog opened later show the new origin instead of
		// stale typed text.
		var draft = Draft(Select(sample.Reference));
		// G17 keeps enough digits to round-trip the double, and the current culture is one of the
		// two the draft parser accepts.
		var origin = sample.MechanicalMm.ToString("G17", CultureInfo.CurrentCulture);
		// The prepared save is disposed when this method returns, after which its Commit throws,
		// so the callback has to run before commit.Commit returns. If it never runs, disposal
		// deletes the temp file. With no store, the callback only updates memory.
		using var prepared = _store?.PrepareSave(next);
		commit.Commit(() => {
			prepared?.Commit();
			_settings = next;
			draft.Origin = origin;
		});
	}
	/// <summary>
	/// Creates one draft per board and coordinates pair on first request and reuses it afterwards,
	/// so unsaved text survives closing and reopening the dialog.
	/// </summary>
	internal MechanicalZProgramEditDraft Draft(MechanicalZProgramProfile profile) {
		var key = Key(profile);
		if (!_drafts.TryGetValue(key, out var draft)) _drafts[key] = draft = new(profile);
		return draft;
	}
	/// <summary>
	/// Serialized coordinates are part of the key, so the same board with different coordinates
	/// gets a separate draft.
	/// </summary>
	private static string Key(MechanicalZProgramProfile p) => p.BoardKey + "|" + JsonSerializer.Serialize(p.Coordinates);
}
