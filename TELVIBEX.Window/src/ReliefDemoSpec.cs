/*
 * Reads and checks the relief demo's JSON specification and turns it into a validated
 * ReliefDemoSpec. TryLoad deserialises a private document type, resolves and checks the STL path,
 * normalises the word-valued settings against fixed lists and rejects bad numbers. A returned spec
 * therefore holds only accepted values, and every expected failure comes back as a message instead
 * of an exception.
 */
using System.IO;
using System.Text.Json;
using TELVIBEX.Interaction.Panels.Relief;

namespace TELVIBEX.Window;

/// <summary>
/// The one-click relief demo's specification file (-reliefdemo &lt;file&gt;): a JSON object
/// naming the STL model (relative paths resolve against the file's folder), what to do with it
/// (load, preview or mark), the target size and the dimension it applies to, the deep-engraving
/// scan mode and quality preset, and optional overrides of the preset's values. Marking must be
/// authorised in the file itself (laserOutputEnabled).
/// </summary>
internal sealed class ReliefDemoSpec
{
    /// <summary>
    /// The file's raw shape, read with case-insensitive names. A key left out keeps the initialiser
    /// value here, so centring and the machining panel default to on and the two waits to 30 and 5
    /// seconds.
    /// </summary>
    private sealed class Document
    {
        public string? Stl { get; set; }
        public string? Action { get; set; }
        public double TargetSizeMm { get; set; }
        public string? ScaleBy { get; set; }
        public string? DeepExecutionMode { get; set; }
        public string? QualityPreset { get; set; }
        public bool CenterOnField { get; set; } = true;
        public bool LaserOutputEnabled { get; set; }
        public bool CreateNewDocument { get; set; }
        public bool ShowMachiningPanel { get; set; } = true;
        public bool DeleteSpecAfterLoad { get; set; }
        public double? DotPitchMm { get; set; }
        public double? DotDurationMs { get; set; }
        public double? LayerHeightMm { get; set; }
        public double? RefractionIndex { get; set; }
        /// <summary>
        /// Negative values here and in StartDelaySeconds are clamped to zero when the spec is
        /// built.
        /// </summary>
        public int BoardReadyTimeoutSeconds { get; set; } = 30;
        public int StartDelaySeconds { get; set; } = 5;
    }

    /// <summary>
    /// Set only by TryLoad; SourcePath and ResolvedStlPath hold absolute paths.
    /// </summary>
    internal string SourcePath { get; private init; } = string.Empty;
    internal string ResolvedStlPath { get; private init; } = string.Empty;
    /// <summary>"load", "preview" or "mark".</summary>
    internal string NormalizedAction { get; private init; } = "load";
    internal double TargetSizeMm { get; private init; }
    internal ReliefModelScaleReference ScaleReference { get; private init; }
    /// <summary>"continuous" (scanned lines) or "point" (dot by dot).</summary>
    internal string NormalizedDeepExecutionMode { get; private init; } = "continuous";
    /// <summary>"fast", "balanced" or "fine".</summary>
    internal string NormalizedQualityPreset { get; private init; } = "balanced";
    internal bool CenterOnField { get; private init; }
    internal bool LaserOutputEnabled { get; private init; }
    internal bool CreateNewDocument { get; private init; }
    internal bool ShowMachiningPanel { get; private init; }
    internal bool DeleteSpecAfterLoad { get; private init; }
    internal double? DotPitchMm { get; private init; }
    internal double? DotDurationMs { get; private init; }
    internal double? LayerHeightMm { get; private init; }
    internal double? RefractionIndex { get; private init; }
    internal int BoardReadyTimeoutSeconds { get; private init; }
    internal int StartDelaySeconds { get; private init; }

    /// <summary>
    /// Any other value is "point", since Normalize accepts only these two words for the scan mode.
    /// </summary>
    internal bool UsesContinuousScan => NormalizedDeepExecutionMode == "continuous";

    /// <summary>The relief panel's preset key for the scan mode and quality, e.g. "scanfine" or "dotfast".</summary>
    internal string PresetCommandParameter => (UsesContinuousScan ? "scan" : "dot") + NormalizedQualityPreset;

    /// <summary>
    /// Returns true with a complete spec and a null error, or false with the failure's message.
    /// </summary>
    internal static bool TryLoad(string? path, out ReliefDemoSpec spec, out string? error)
    {
        // Assigned so the out parameters are set on every path; on failure spec stays null, and
        // only the return value tells the caller.
        spec = null!;
        error = null;
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new InvalidDataException("The demo specification file does not exist.");
            // A relative spec path resolves against the current directory, while the STL path
            // below resolves against the spec's own folder; an absolute STL path is used as it
            // stands.
            string fullPath = Path.GetFullPath(path);
            var document = JsonSerializer.Deserialize<Document>(File.ReadAllText(fullPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                ?? throw new InvalidDataException("The demo specification is empty.");
            if (string.IsNullOrWhiteSpace(document.Stl))
                throw new InvalidDataException("The demo specification names no STL model.");
            string stl = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fullPath)!, document.Stl.Trim()));
            if (!File.Exists(stl))
                throw new InvalidDataException("The STL model does not exist: " + stl);
            // A blank action means load, and the mark action is accepted only when the file itself
            // sets laserOutputEnabled.
            string action = Normalize(document.Action, "load", "load", "preview", "mark");
            if (action == "mark" && !document.LaserOutputEnabled)
                throw new InvalidDataException("Marking needs laserOutputEnabled in the demo specification.");
            // Zero keeps the model's size; NaN, infinities and negative values are refused.
            if (!double.IsFinite(document.TargetSizeMm) || document.TargetSizeMm < 0)
                throw new InvalidDataException("The target size must be zero (keep) or a positive size in mm.");
            // Each override may be absent, in which case null keeps the preset's value, but when
            // present it must be finite and above zero; for example, dotPitchMm 0 fails.
            foreach (double? value in new[] { document.DotPitchMm, document.DotDurationMs, document.LayerHeightMm, document.RefractionIndex })
                if (value is { } v && (!double.IsFinite(v) || v <= 0))
                    throw new InvalidDataException("Overrides of the preset must be positive.");
            // spec is assigned only once the whole initialiser succeeds, so a throw from the scale
            // reference leaves it null. Enum.TryParse also accepts numbers, so IsDefined rejects a
            // number outside the enum; a blank scaleBy means Width, and any other word throws.
            spec = new ReliefDemoSpec
            {
                SourcePath = fullPath,
                ResolvedStlPath = stl,
                NormalizedAction = action,
                TargetSizeMm = document.TargetSizeMm,
                ScaleReference = Enum.TryParse(document.ScaleBy?.Trim(), true, out ReliefModelScaleReference reference)
                    && Enum.IsDefined(reference) ? reference
                    : string.IsNullOrWhiteSpace(document.ScaleBy) ? ReliefModelScaleReference.Width
                    : throw new InvalidDataException("Unknown scale reference: " + document.ScaleBy),
                NormalizedDeepExecutionMode = Normalize(document.DeepExecutionMode, "continuous", "continuous", "point"),
                NormalizedQualityPreset = Normalize(document.QualityPreset, "balanced", "fast", "balanced", "fine"),
                CenterOnField = document.CenterOnField,
                LaserOutputEnabled = document.LaserOutputEnabled,
                CreateNewDocument = document.CreateNewDocument,
                ShowMachiningPanel = document.ShowMachiningPanel,
                DeleteSpecAfterLoad = document.DeleteSpecAfterLoad,
                DotPitchMm = document.DotPitchMm,
                DotDurationMs = document.DotDurationMs,
                LayerHeightMm = document.LayerHeightMm,
                RefractionIndex = document.RefractionIndex,
                BoardReadyTimeoutSeconds = Math.Max(0, document.BoardReadyTimeoutSeconds),
                StartDelaySeconds = Math.Max(0, document.StartDelaySeconds),
            };
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only the listed exception kinds become messages; any other exception still reaches
            // the caller.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Blank gives the default; any other value must be one of the allowed words.</summary>
    private static string Normalize(string? value, string fallback, params string[] allowed)
    {
        // Matching ignores case and surrounding spaces, so " Preview " becomes "preview"; the
        // error message quotes the value as written.
        string normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalized.Length == 0) return fallback;
        return Array.IndexOf(allowed, normalized) >= 0 ? normalized
            : throw new InvalidDataException("Unknown value '" + value + "'; expected " + string.Join(", ", allowed) + ".");
    }
}
