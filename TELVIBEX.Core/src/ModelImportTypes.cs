/*
 * Defines the data passed into and out of a model import, and the helpers that name new bodies and
 * write pen and guide settings into a document. A request holds the file name, size and count
 * limits, cancellation, progress and a ModelImportBodyDefaults, which is captured from the current
 * document when none is given. CreateBody and AssignName hand out provisional "_n" names from a
 * snapshot of the document's suffix counters and record each body. ApplySuccessfulNames later
 * takes the final names from the owner and marks the defaults as committed, so ValidateOwner
 * refuses a second commit or a different document. ModelImportMetadata.ApplyTo writes imported
 * pens into the pen table and merges guides into a workspace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core;

public sealed class ModelImportCapabilities
{
    public ModelImportKind Kind { get; init; }
    public bool SupportsHierarchy { get; init; }
    public bool SupportsMaterials { get; init; }
    public bool SupportsUnits { get; init; }
    public bool SupportsBackgroundRead { get; init; }
}

public sealed class ModelImportLimits
{
    /// <summary>
    /// 256 MiB, that is 268,435,456 bytes.
    /// </summary>
    public const long DefaultMaximumSourceBytes = 256L * 1024 * 1024;
    /// <summary>
    /// A quarter of the source default: 268,435,456 / 4 = 67,108,864 bytes (64 MiB).
    /// </summary>
    public const long DefaultMaximumMetadataBytes = DefaultMaximumSourceBytes / 4;
    public const int DefaultMaximumVertexCount = 3_000_000;
    public const int DefaultMaximumTriangleCount = 2_000_000;
    public const int DefaultMaximumPartCount = 10_000;

    public long MaximumSourceBytes { get; init; } = DefaultMaximumSourceBytes;
    public long MaximumMetadataBytes { get; init; } = DefaultMaximumMetadataBytes;
    public int MaximumVertexCount { get; init; } = DefaultMaximumVertexCount;
    public int MaximumTriangleCount { get; init; } = DefaultMaximumTriangleCount;
    public int MaximumPartCount { get; init; } = DefaultMaximumPartCount;

    /// <summary>
    /// Shared instance with every limit at its default; init-only properties keep it fixed once
    /// built.
    /// </summary>
    public static ModelImportLimits Default { get; } = new();
}

public sealed class ModelImportRequest
{
    public ModelImportRequest(string fileName,
        ModelImportLimits limits = null,
        CancellationToken cancellationToken = default,
        ModelImportBodyDefaults bodyDefaults = null,
        IProgress<string> progress = null)
    {
        FileName = fileName;
        Limits = limits ?? ModelImportLimits.Default;
        CancellationToken = cancellationToken;
        // With no defaults passed, they are captured when the request is built. If there is no
        // current context, Capture gets null and falls back to no layer, pen 0, opaque black and
        // empty name counters.
        BodyDefaults = bodyDefaults ?? ModelImportBodyDefaults.Capture(CoreContext.Current?.Document);
        Progress = progress;
    }

    public string FileName { get; }
    public ModelImportLimits Limits { get; }
    public CancellationToken CancellationToken { get; }
    public ModelImportBodyDefaults BodyDefaults { get; }
    public IProgress<string> Progress { get; }
}

public sealed class ModelImportDiagnostic
{
    public ModelImportDiagnostic(ModelImportDiagnosticSeverity severity, string code, string message,
        string sourceObject = null)
    {
        Severity = severity;
        // Null code and message become empty strings, while SourceObject may stay null.
        Code = code ?? string.Empty;
        Message = message ?? string.Empty;
        SourceObject = sourceObject;
    }

    public ModelImportDiagnosticSeverity Severity { get; }
    public string Code { get; }
    public string Message { get; }
    public string SourceObject { get; }
}

public sealed class ModelImportStatistics
{
    public int BodyCount { get; init; }
    public int VertexCount { get; init; }
    public int TriangleCount { get; init; }
}

public sealed class ModelImportResult
{
    private readonly IReadOnlyList<Body> _Bodies;
    private readonly IReadOnlyList<ModelImportDiagnostic> _Diagnostics;

    public bool Cancelled { get; private init; }

    /// <summary>
    /// No bodies and no diagnostics, so Success is false and Cancelled tells this case apart from a
    /// failure.
    /// </summary>
    public static ModelImportResult Cancellation() => new(Array.Empty<Body>()) { Cancelled = true };

    public ModelImportResult(IEnumerable<Body> bodies,
        IEnumerable<ModelImportDiagnostic> diagnostics = null,
        ModelImportStatistics statistics = null,
        ModelImportMetadata metadata = null,
        ModelImportBodyDefaults bodyDefaults = null)
    {
        // The input is copied into a new list, so later changes to the caller's sequence are not
        // seen; null becomes an empty list.
        _Bodies = bodies == null ? Array.Empty<Body>() : new List<Body>(bodies);
        _Diagnostics = diagnostics == null ? Array.Empty<ModelImportDiagnostic>() : new List<ModelImportDiagnostic>(diagnostics);
        // The fallback statistics fill only BodyCount, so vertex and triangle counts stay 0.
        Statistics = statistics ?? new ModelImportStatistics { BodyCount = _Bodies.Count };
        Metadata = metadata ?? ModelImportMetadata.Empty;
        BodyDefaults = bodyDefaults;
    }

    public IReadOnlyList<Body> Bodies => _Bodies;
    public IReadOnlyList<ModelImportDiagnostic> Diagnostics => _Diagnostics;
    public ModelImportStatistics Statistics { get; }
    public ModelImportMetadata Metadata { get; }

    public ModelImportBodyDefaults BodyDefaults { get; }

    /// <summary>
    /// Needs at least one body and no Error diagnostic; warnings do not fail. For example, three
    /// bodies plus one warning gives true, while zero bodies with no diagnostics gives false.
    /// </summary>
    public bool Success
    {
        get
        {
            if (_Bodies.Count == 0)
                return false;
            foreach (var diagnostic in _Diagnostics)
            {
                if (diagnostic.Severity == ModelImportDiagnosticSeverity.Error)
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A failure has no bodies and exactly one Error diagnostic built from the code and message.
    /// </summary>
    public static ModelImportResult Failure(string code, string message) =>
        new(Array.Empty<Body>(), new[] { new ModelImportDiagnostic(ModelImportDiagnosticSeverity.Error, code,
            message) });
}

/// <summary>
/// Import-local body defaults captured from the owning document.
/// </summary>
public sealed class ModelImportBodyDefaults
{
    private readonly TELVIBEX.Core.Topology.Model _Owner;
    private readonly TELVIBEX.Core.Topology.Layer _Layer;
    private readonly int _PenNumber;
    private readonly uint _Color;
    /// <summary>
    /// Per-base-name counters seeded from the owner's existing suffixes; CreateBody and AssignName
    /// share them.
    /// </summary>
    private readonly Dictionary<string, int> _Names;
    private bool _NamesApplied;
    /// <summary>
    /// Each named body, its base name and its NameAssignmentVersion at the moment it was named, in
    /// naming order.
    /// </summary>
    private readonly List<(Body Body, string BaseName, int Version)> _Created = new();

    private ModelImportBodyDefaults(TELVIBEX.Core.Topology.Model owner)
    {
        _Owner = owner;
        _Layer = owner?.Layers?.ActiveLayer;
        // The pen is looked up at the current pen index. If the owner or its pen table is null,
        // the defaults are pen 0 and 0xFF000000.
        var pen = owner?.Pens?.GetPen(owner.Pens.CurrentIndex);
        _PenNumber = pen?.Index ?? 0;
        _Color = pen?.ColorArgb ?? 0xFF000000u;
        _Names = owner?.CaptureImportNameSuffices() ?? new Dictionary<string, int>();
    }

    public static ModelImportBodyDefaults Capture(TELVIBEX.Core.Topology.Model owner) => new(owner);

    public Body CreateBody(TELVIBEX.Core.Shapes.Shape shape)
    {
        var baseName = Body.GetChineseDisplayName(shape.Name);
        // The counter gives the next suffix. If "Box" was captured at 2, the body becomes "Box_3"
        // and the counter is stored as 3; an unseen base name starts at "_1".
        int next = _Names.TryGetValue(baseName, out var current) ? current + 1 : 1;
        _Names[baseName] = next;
        string bodyName = $"{baseName}_{next}";

        var topology = Body.CreateForImport(shape, bodyName);
        topology.SetTopologyLayer(_Layer, _Owner);
        topology.PenNumber = _PenNumber;
        if (shape is TELVIBEX.Core.Shapes.IEngravable engravable && engravable.Engraving != null)
        {
            // Unpacks the ARGB value and drops alpha. For 0xFF336699, red 0x33 = 51 gives 0.2,
            // green 102 gives 0.4 and blue 153 gives 0.6.
            var red = (_Color >> 16) & 255u;
            var green = (_Color >> 8) & 255u;
            var blue = _Color & 255u;
            engravable.Engraving.OutlineColor = new TELVIBEX.Common.Color(
                red / 255f, green / 255f, blue / 255f);
        }
        // The version is read after the name is set, so ApplySuccessfulNames can tell whether the
        // name changed afterwards.
        _Created.Add((topology, baseName, topology.NameAssignmentVersion));
        return topology;
    }

    /// <summary>
    /// Defaults captured with no owner accept any document. After a successful commit every call
    /// throws, which blocks a second commit.
    /// </summary>
    public void ValidateOwner(TELVIBEX.Core.Topology.Model owner)
    {
        if (_Owner != null && _Owner != owner)
            throw new InvalidOperationException("Import creation defaults belong to another document.");
        if (_NamesApplied)
            throw new InvalidOperationException("This import result was already committed.");
    }

    /// <summary>
    /// Uses the same counter scheme as CreateBody, for bodies that were not built through
    /// CreateBody.
    /// </summary>
    public void AssignName(Body body, string baseName)
    {
        int next = _Names.TryGetValue(baseName, out var current) ? current + 1 : 1;
        _Names[baseName] = next;
        string bodyName = $"{baseName}_{next}";
        body.Name = bodyName;
        _Created.Add((body, baseName, body.NameAssignmentVersion));
    }

    internal IReadOnlyList<(Body Body, string BaseName, int Version)> PreparedNames => _Created;

    internal bool PreparedNamesApplied
    {
        get => _NamesApplied;
        set => _NamesApplied = value;
    }

    /// <summary>
    /// Each recorded body, in order, takes a suffix from owner.AddNextNameSuffix. The document's
    /// counter moves on even when the body's name is kept. The name is replaced only if the body's
    /// version still matches the one recorded, so a name changed since then survives.
    /// </summary>
    public void ApplySuccessfulNames(TELVIBEX.Core.Topology.Model owner)
    {
        ValidateOwner(owner);
        foreach (var (body, baseName, version) in _Created)
        {
            var display = owner.AddNextNameSuffix(baseName);
            if (body.NameAssignmentVersion == version)
                body.Name = display;
        }
        // Set last, so if an earlier step throws the defaults stay uncommitted.
        _NamesApplied = true;
    }
}

public sealed class ModelImportPenSettings
{
    internal bool HasPreparedName { get; init; }
    public int Index { get; init; }
    public string Name { get; init; }
    public uint? ColorArgb { get; init; }
    public bool? IsEnabled { get; init; }
    public bool? UseDefault { get; init; }
    public int? Passes { get; init; }
    public double? Speed { get; init; }
    public double? Power { get; init; }
    public double? Frequency { get; init; }
    public int? PulseWidth { get; init; }
    public double? StartDelay { get; init; }
    public double? EndDelay { get; init; }
    public double? HatchDelay { get; init; }
    public double? PolyDelay { get; init; }
    public double? JumpSpeed { get; init; }
    public double? JumpDelay { get; init; }
    public double? JumpDistanceDelay { get; init; }

    /// <summary>
    /// Only the settings that are present overwrite the pen, so a null field keeps the pen's
    /// current value. Name also needs non-whitespace text.
    /// </summary>
    internal void Apply(PenConfig pen)
    {
        if (!string.IsNullOrWhiteSpace(Name))
            pen.Name = Name;
        if (ColorArgb.HasValue)
            pen.ColorArgb = ColorArgb.Value;
        if (IsEnabled.HasValue)
            pen.IsEnabled = IsEnabled.Value;
        if (UseDefault.HasValue)
            pen.UseDefault = UseDefault.Value;
        if (Passes.HasValue)
            pen.Passes = Passes.Value;
        if (Speed.HasValue)
            pen.Speed = Speed.Value;
        if (Power.HasValue)
            pen.Power = Power.Value;
        if (Frequency.HasValue)
            pen.Frequency = Frequency.Value;
        if (PulseWidth.HasValue)
            pen.PulseWidth = PulseWidth.Value;
        if (StartDelay.HasValue)
            pen.StartDelay = StartDelay.Value;
        if (EndDelay.HasValue)
            pen.EndDelay = EndDelay.Value;
        if (HatchDelay.HasValue)
            pen.HatchDelay = HatchDelay.Value;
        if (PolyDelay.HasValue)
            pen.PolyDelay = PolyDelay.Value;
        if (JumpSpeed.HasValue)
            pen.JumpSpeed = JumpSpeed.Value;
        if (JumpDelay.HasValue)
            pen.JumpDelay = JumpDelay.Value;
        if (JumpDistanceDelay.HasValue)
            pen.JumpDistanceDelay = JumpDistanceDelay.Value;
    }
}

public sealed class ModelImportMetadata
{
    public ModelImportMetadata(
        IEnumerable<ModelImportPenSettings> pens = null,
        int? currentPen = null,
        IEnumerable<double> horizontalGuides = null,
        IEnumerable<double> verticalGuides = null)
    {
        var penArray = (pens ?? Enumerable.Empty<ModelImportPenSettings>()).ToArray();
        // Every pen must be non-null with an index from 0 to 255, else the constructor throws; a
        // null currentPen means no change.
        if (penArray.Any(p => p == null || p.Index < 0 || p.Index >= 256))
            throw new ArgumentException("Imported pen index is outside the document pen table.");
        if (currentPen is < 0 or >= 256)
            throw new ArgumentOutOfRangeException(nameof(currentPen));
        Pens = Array.AsReadOnly(penArray);
        CurrentPen = currentPen;
        // NaN and infinite coordinates are dropped from both guide lists.
        HorizontalGuides = Array.AsReadOnly((horizontalGuides ?? Enumerable.Empty<double>())
            .Where(double.IsFinite).ToArray());
        VerticalGuides = Array.AsReadOnly((verticalGuides ?? Enumerable.Empty<double>())
            .Where(double.IsFinite).ToArray());
    }

    /// <summary>
    /// No pens, no current pen and no guides, so ApplyTo changes no pen and passes null for both
    /// guide lists.
    /// </summary>
    public static ModelImportMetadata Empty { get; } = new();
    public IReadOnlyList<ModelImportPenSettings> Pens { get; }
    public int? CurrentPen { get; }
    public IReadOnlyList<double> HorizontalGuides { get; }
    public IReadOnlyList<double> VerticalGuides { get; }

    public void ApplyTo(TELVIBEX.Core.Topology.Model owner, Workspace workspace)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // The workspace is optional, but when given it must wrap this same model.
        if (workspace is not null && !ReferenceEquals(workspace.Model, owner))
            throw new InvalidOperationException("Import metadata belongs to another workspace.");

        // The pen table is touched, and the document marked unsaved, only when there is pen data.
        if (Pens.Count > 0 || CurrentPen.HasValue)
        {
            // The table and each pen are bound to the owner before any setting is applied.
            owner.Pens.Document = owner;
            foreach (var settings in Pens)
            {
                var pen = owner.Pens.GetPen(settings.Index);
                pen.Document = owner;
                settings.Apply(pen);
            }
            if (CurrentPen.HasValue)
                owner.Pens.CurrentIndex = CurrentPen.Value;
            owner.MarkAsUnsaved();
        }

        // An axis with no incoming guides is passed as null.
        workspace?.ApplyImportedGuides(
            HorizontalGuides.Count > 0 ? MergeGuides(workspace.HorizontalGuides, HorizontalGuides) : null,
            VerticalGuides.Count > 0 ? MergeGuides(workspace.VerticalGuides, VerticalGuides) : null);
    }

    /// <summary>
    /// Keeps the existing finite values in order and appends each incoming value that is not within
    /// 1e-9 of a value already in the list. Existing [10, 20] with incoming [20.0000000001, 30]
    /// gives [10, 20, 30]. Because the list grows as it goes, incoming [5, 5] adds 5 once.
    /// </summary>
    internal static double[] MergeGuides(IEnumerable<double> existing, IEnumerable<double> incoming)
    {
        var values = existing.Where(double.IsFinite).ToList();
        foreach (var coordinate in incoming)
        {
            if (!values.Any(value => Math.Abs(value - coordinate) <= 1e-9))
                values.Add(coordinate);
        }
        return values.ToArray();
    }
}

public sealed class ModelImportTransactionReceipt
{
    /// <summary>
    /// Always true; holding a receipt means the import was committed.
    /// </summary>
    public bool Committed => true;
    public IReadOnlyList<Exception> PublicationErrors { get; }
    public Exception UnrecordedPublicationError { get; internal set; }

    internal ModelImportTransactionReceipt(List<Exception> errors)
    {
        // AsReadOnly wraps the given list rather than copying it, so errors added to that list
        // later still show here.
        PublicationErrors = errors.AsReadOnly();
    }
}
