/*
 * Imports LightBurn project files and Ruida .rd files as bodies. Import checks the file, picks a
 * reader by extension under a size cap, then turns the reader's warnings into capped diagnostics
 * and its pen table into metadata. CreateMetadata also walks each body's shape tree and writes the
 * matching pen's settings into engravable shapes, so the returned bodies are changed in place
 * before the result is built. DoImport is a thin wrapper over Import that keeps only the bodies
 * and the success flag.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Exchange.LightBurn;

/// <summary>
/// Imports LightBurn projects and Ruida .rd files into Body models.
/// </summary>
public sealed class LightBurnExchanger : IModelImporter, IBodyImporter, IExchanger
{
    /// <summary>
    /// Byte limits checked before any reading: 256 MiB for project files and 512 MiB for .rd files,
    /// and zero-length files are rejected under either limit.
    /// </summary>
    private const long MaxProjectBytes = 256L * 1024 * 1024;
    private const long MaxRuidaBytes = 512L * 1024 * 1024;

    /// <inheritdoc />
    public string Description { get; } = "LightBurn / Ruida";

    /// <inheritdoc />
    public string[] Extensions { get; } = ["lbrn", "lbrn2", "lbt", "rd"];

    /// <summary>
    /// No settings are exposed through the interface, and any value assigned is discarded.
    /// </summary>
    IExchangerSettings? IExchanger.Settings
    {
        get => null;
        set { }
    }

    /// <inheritdoc />
    public ModelImportCapabilities Capabilities { get; } = new()
    {
        Kind = ModelImportKind.Vector,
        SupportsHierarchy = true,
    };

    /// <inheritdoc />
    public bool CanExportToClipboard() => false;

    /// <inheritdoc />
    public bool CanImportFromClipboard(Clipboard clipboard) => false;

    [AutoRegister]
    internal static void Register()
    {
        ExchangeRegistry.Register(new LightBurnExchanger());
    }

    /// <inheritdoc />
    public bool DoImport(string fileName, out IEnumerable<Body> bodies)
    {
        // The request carries only the file name, so its cancellation token and any other options
        // keep their defaults.
        var result = Import(new ModelImportRequest(fileName));
        bodies = result.Bodies;
        return result.Success;
    }

    /// <inheritdoc />
    public ModelImportResult Import(ModelImportRequest request)
    {
        // Every exception except cancellation becomes a failure result carrying its message, so
        // missing files and oversized or malformed data never escape to the caller.
        try
        {
            ArgumentNullException.ThrowIfNull(request);
            request.CancellationToken.ThrowIfCancellationRequested();
            var fileName = request.FileName;
            if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName))
                throw new FileNotFoundException("LightBurn file was not found.", fileName);

            // Extension is compared without its dot and case-insensitively, e.g. "Job.RD" becomes
            // "rd"; every other extension, not only the four listed, goes to the project reader.
            var extension = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
            var info = new FileInfo(fileName);
            LightBurnImportResult result;
            if (extension == "rd")
            {
                if (info.Length <= 0 || info.Length > MaxRuidaBytes)
                    throw new InvalidDataException("The Ruida file is empty or exceeds the 512 MB safety limit.");
                // Ruida data is loaded whole into memory, while projects below are parsed from a
                // read-only stream that still lets other readers open the file.
                result = RuidaRdReader.Read(File.ReadAllBytes(fileName));
            }
            else
            {
                if (info.Length <= 0 || info.Length > MaxProjectBytes)
                    throw new InvalidDataException("The LightBurn project is empty or exceeds the 256 MB safety limit.");
                using var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                result = LightBurnProjectReader.Read(stream);
            }

            // Checked again after parsing because neither reader is given the token.
            request.CancellationToken.ThrowIfCancellationRequested();
            // A file with no bodies fails even when it produced warnings, and those warnings are
            // not reported.
            if (result.Bodies.Count == 0)
                return ModelImportResult.Failure("LIGHTBURN_EMPTY", "No supported LightBurn geometry was found in the file.");

            // At most 20 warnings become diagnostics; e.g. 27 warnings give 20 diagnostics plus
            // one summary saying 7 were suppressed.
            var diagnostics = result.Warnings
                .Take(20)
                .Select(warning => new ModelImportDiagnostic(
                    ModelImportDiagnosticSeverity.Warning,
                    "LIGHTBURN_COMPATIBILITY",
                    "LightBurn import: " + warning))
                .ToList();
            if (result.Warnings.Count > 20)
                diagnostics.Add(new ModelImportDiagnostic(
                    ModelImportDiagnosticSeverity.Warning,
                    "LIGHTBURN_COMPATIBILITY_COUNT",
                    $"LightBurn import: {result.Warnings.Count - 20} additional compatibility warnings were suppressed."));
            // CreateMetadata also writes pen settings into the shapes of these same bodies.
            return new ModelImportResult(result.Bodies, diagnostics, metadata: CreateMetadata(result));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it as cancellation rather than as a failure
            // result.
            throw;
        }
        catch (Exception exception)
        {
            return ModelImportResult.Failure("LIGHTBURN_IMPORT_FAILED", exception.Message);
        }
    }

    /// <summary>
    /// Converts LightBurn's cut-index recipe into TELVIBEX's independent engraving
    /// parameters without changing LightBurn-specific data shapes.
    /// </summary>
    internal static ModelImportMetadata CreateMetadata(LightBurnImportResult result)
    {
        // Each body's shape tree receives its pen's settings before the pen table is copied out.
        foreach (var body in result.Bodies)
            ApplySettingsToShape(body.Shape, body.PenNumber, result);

        // Values are normalised the same way as in ApplySettingsToShape: passes 0 become 1, power
        // 120 becomes 100, a frequency of 0 becomes null; speed, name and colour pass through
        // unchanged.
        var pens = result.Pens.Select(pair => new ModelImportPenSettings
        {
            Index = pair.Key,
            UseDefault = false,
            Name = pair.Value.Name,
            IsEnabled = pair.Value.Enabled,
            Passes = pair.Value.Passes is { } passes ? Math.Max(1, passes) : null,
            Speed = pair.Value.SpeedMmPerSecond,
            Power = pair.Value.MaxPowerPercent is { } power ? Math.Clamp(power, 0d, 100d) : null,
            Frequency = pair.Value.FrequencyKhz is > 0 ? pair.Value.FrequencyKhz : null,
            ColorArgb = pair.Value.ColorArgb,
        }).ToArray();
        // The default pen is the lowest pen index present, or null when the file defined no pens.
        return new ModelImportMetadata(
            pens,
            result.Pens.Count > 0 ? result.Pens.Keys.Min() : null);
    }

    /// <summary>
    /// Recurses into groups first, giving each child its own pen number, then applies settings to
    /// the shape itself if it is engravable, so a group can be updated as well as its children.
    /// </summary>
    private static void ApplySettingsToShape(Shape? shape, int fallbackPen, LightBurnImportResult result)
    {
        if (shape == null)
            return;
        if (shape is Group2D group)
        {
            foreach (var child in group.Children)
            {
                // Null children and children without a shape are skipped.
                if (child?.Shape != null)
                    ApplySettingsToShape(child.Shape, child.PenNumber, result);
            }
        }
        if (shape is not IEngravable engravable || engravable.Engraving == null)
            return;
        // The pen number is clamped like the keys made by GetOrCreatePen, e.g. 300 looks up pen
        // 255; with no matching pen the engraving is left as it is.
        if (!result.Pens.TryGetValue(Math.Clamp(fallbackPen, 0, 255), out var pen))
            return;
        var engraving = engravable.Engraving;
        // Only values the file supplied override the engraving; absent values keep the shape's
        // existing settings.
        if (pen.Passes.HasValue)
            engraving.Passes = Math.Max(1, pen.Passes.Value);
        if (pen.SpeedMmPerSecond.HasValue)
            engraving.Speed = pen.SpeedMmPerSecond.Value;
        if (pen.MaxPowerPercent.HasValue)
            engraving.Power = Math.Clamp(pen.MaxPowerPercent.Value, 0d, 100d);
        if (pen.FrequencyKhz.HasValue && pen.FrequencyKhz.Value > 0)
            engraving.Frequency = pen.FrequencyKhz.Value;
        if (pen.FillEnabled.HasValue)
            engraving.IsFillEnabled = pen.FillEnabled.Value;
        if (pen.OutlineEnabled.HasValue)
            engraving.IsOutlineEnabled = pen.OutlineEnabled.Value;
        // Zero or negative hatch spacing is ignored rather than applied.
        if (pen.HatchSpacingMm.HasValue && pen.HatchSpacingMm.Value > 0)
            engraving.HatchSpacing = pen.HatchSpacingMm.Value;
        if (pen.HatchAngleDegrees.HasValue)
            engraving.StartAngle = pen.HatchAngleDegrees.Value;
        if (pen.CrossHatch.HasValue)
            engraving.CrossFill = pen.CrossHatch.Value;
        // The style changes only when fill is explicitly on: cross hatch when CrossHatch is true,
        // otherwise parallel lines.
        if (pen.FillEnabled == true)
            engraving.Style = pen.CrossHatch == true ? HatchStyle.CrossHatch : HatchStyle.ParallelNoConnect;
    }
}
