/*
 * Prepares display previews for ordinary solids one body at a time and publishes each only if that
 * body is still unchanged. The preparation snapshots each eligible body's solid, data array,
 * display signature and SHA-256 hash. It then alternates Build, which runs the supplied prepare
 * delegate on the data, with Apply, which rechecks the snapshot and either hands the result to the
 * solid or falls back to a boundary display. PreparedOrdinarySolidPreview holds one prepared
 * result and checks the data hash again before applying its mesh or carrier.
 */
using TELVIBEX.Occt;
using Helper = TELVIBEX.Occt.Helper;
using Shapes = TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>
/// 串行后台准备普通三维体显示预览；逐体绑定原始数据并在发布前验证。
/// </summary>
public sealed class OrdinarySolidPreviewPreparation : IDisposable
{
    private readonly Topology.Model? _owner;
    private readonly List<Entry> _entries = [];
    private readonly Func<byte[], CancellationToken, IProgress<string>?,
        PreparedOrdinarySolidPreview?> _prepare;
    private PreparedOrdinarySolidPreview? _prepared;
    private int _next;
    private bool _attempted;
    private bool _disposed;

    public int Count => _entries.Count;
    /// <summary>
    /// Build and Apply must alternate: Build requires _attempted to be false and sets it, while
    /// Apply requires it to be true, clears it and advances _next.
    /// </summary>
    public bool HasPending => !_disposed && _next < _entries.Count;

    public OrdinarySolidPreviewPreparation(Topology.Model model,
        Func<byte[], CancellationToken, IProgress<string>?, PreparedOrdinarySolidPreview?> prepare)
        : this(model, (model ?? throw new ArgumentNullException(nameof(model))).OfType<Topology.Body>(), prepare)
    {
    }

    private OrdinarySolidPreviewPreparation(Topology.Model? owner,
        IEnumerable<Topology.Body> bodies,
        Func<byte[], CancellationToken, IProgress<string>?, PreparedOrdinarySolidPreview?> prepare)
    {
        _owner = owner;
        _prepare = prepare ?? throw new ArgumentNullException(nameof(prepare));
        // A body is skipped unless it belongs to the given owner, holds a solid with non-empty
        // data and has no prepared preview yet; with a null owner, only bodies without an owner
        // document qualify.
        foreach (var body in bodies)
        {
            if (!ReferenceEquals(body.OwnerDocument, owner) ||
                body.Shape is not Shapes.Solid solid ||
                solid.Data is not { Length: > 0 } || solid.HasPreparedDisplayPreview)
                continue;
            _entries.Add(new Entry
            {
                Body = body,
                Solid = solid,
                Data = solid.Data,
                Revision = solid.DisplaySignature,
                Source = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(solid.Data))
            });
        }
    }

    /// <summary>为解析阶段已构造的模型体缓存显示预览；模型不需要文档所有者。</summary>
    public static void PrepareImportedBodies(IEnumerable<Topology.Body> bodies,
        Func<byte[], CancellationToken, IProgress<string>?, PreparedOrdinarySolidPreview?> prepare,
        CancellationToken cancellation, IProgress<string>? progress = null)
    {
        // Runs the Build/Apply loop synchronously. Cancellation is rethrown before the pending
        // result is applied, and disposal releases any result left unapplied.
        using var preparation = new OrdinarySolidPreviewPreparation(null, bodies, prepare);
        while (preparation.HasPending)
        {
            preparation.Build(cancellation, progress);
            cancellation.ThrowIfCancellationRequested();
            preparation.Apply();
        }
    }

    public void Build(CancellationToken cancellation = default, IProgress<string>? progress = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!HasPending || _attempted)
            throw new InvalidOperationException("No pending preview build.");
        cancellation.ThrowIfCancellationRequested();
        progress?.Report($"正在准备三维显示 {_next + 1} / {_entries.Count}…");
        _attempted = true;
        // Any failure other than cancellation is logged and leaves _prepared null, so Apply
        // publishes the boundary fallback for this body.
        try
        {
            _prepared = _prepare(_entries[_next].Data, cancellation, progress);
            cancellation.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Diagnostics.HardwareRuntimeLog.Write(
                "Document.DisplayPreviewPreparationSkipped", ex.ToString());
        }
    }

    public void Apply()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!HasPending || !_attempted)
            throw new InvalidOperationException("Preview build has not completed.");
        var entry = _entries[_next];
        try
        {
            // Returning here still runs the finally block. A body that changed, moved to another
            // owner or is no longer found under its Guid is skipped without fallback, and
            // preparation moves on.
            if (!ReferenceEquals(entry.Body.OwnerDocument, _owner) ||
                (_owner is not null && !ReferenceEquals(_owner.FindInstance(entry.Body.Guid), entry.Body)) ||
                !ReferenceEquals(entry.Body.Shape, entry.Solid) ||
                !ReferenceEquals(entry.Solid.Data, entry.Data) ||
                entry.Solid.DisplaySignature != entry.Revision ||
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(entry.Solid.Data)) !=
                    entry.Source)
                return;
            if (_prepared is not null)
                _prepared.ApplyTo(entry.Solid);
            else
                entry.Solid.UseOrdinaryBoundaryFallback();
        }
        catch (Exception ex)
        {
            Diagnostics.HardwareRuntimeLog.Write(
                "Document.DisplayPreviewPublishSkipped", ex.ToString());
            // Falls back only while the solid still holds the same data array that was prepared.
            if (ReferenceEquals(entry.Solid.Data, entry.Data))
                entry.Solid.UseOrdinaryBoundaryFallback();
        }
        finally
        {
            // Each entry's result is released and the cursor advanced whatever the outcome, so one
            // failing body never stalls the rest.
            _prepared?.Dispose();
            _prepared = null;
            _next++;
            _attempted = false;
        }
    }

    /// <summary>
    /// After disposal, later Build or Apply calls throw ObjectDisposedException and HasPending
    /// reports false.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _prepared?.Dispose();
        _prepared = null;
        _entries.Clear();
    }

    private sealed class Entry
    {
        public Topology.Body Body = null!;
        public Shapes.Solid Solid = null!;
        public byte[] Data = null!;
        public string Source = null!;
        public long Revision;
    }
}

/// <summary>一次确切源数据显示预览构建。</summary>
public sealed class PreparedOrdinarySolidPreview : IDisposable
{
    private readonly string _source;
    private readonly int _budget;
    private readonly int _missingFaces;
    private TopoDS_Shape? _display;
    private TopoDS_Shape? _carrier;
    private byte[]? _directMesh;

    public PreparedOrdinarySolidPreview(string source, int budget, int missingFaces,
        TopoDS_Shape display, TopoDS_Shape? carrier, byte[]? directMesh)
    {
        _source = source;
        _budget = budget;
        _missingFaces = missingFaces;
        _display = display;
        _carrier = carrier;
        _directMesh = directMesh;
    }

    /// <summary>
    /// The hash check throws if the data was replaced since preparation. A direct mesh is used only
    /// when no faces are missing; otherwise a carrier is required and receives the missing-face
    /// count. Either failure throws, which Apply turns into the boundary fallback when the data is
    /// unchanged.
    /// </summary>
    internal void ApplyTo(Shapes.Solid solid)
    {
        if (_display is null || solid.Data is not { Length: > 0 } ||
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(solid.Data)) != _source)
            throw new InvalidOperationException("三维模型已改变，预览未应用。");
        var target = solid.GetBRep();
        if (!(_directMesh is not null
            ? _missingFaces == 0 && Helper.StepReader.ApplyDisplayData(target, _directMesh)
            : _carrier is not null &&
                Helper.StepReader.ApplyDisplayCarrier(target, _carrier, _missingFaces)))
            throw new InvalidOperationException("三维显示缓存与原模型不一致。");
        // The display shape is passed by reference, so the solid can take it over; Dispose later
        // releases whatever remains in _display.
        solid.ApplyPreparedOrdinaryPreview(ref _display, _budget);
        Diagnostics.HardwareRuntimeLog.Write(
            "Document.DisplayPreviewApplied",
            $"shape={solid.Guid}; budget={_budget}; boundaryOnlyFaces={_missingFaces}");
    }

    public void Dispose()
    {
        _display?.Dispose();
        _display = null;
        _carrier?.Dispose();
        _carrier = null;
        _directMesh = null;
    }
}
