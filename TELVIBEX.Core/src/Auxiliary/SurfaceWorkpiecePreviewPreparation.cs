using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;
using System;
using System.Threading;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>
/// Parses and tessellates a transient workpiece preview.  The result is handed
/// to the solid only while its data and revision are still the ones captured
/// when the preparation was created.
/// </summary>
internal sealed class SurfaceWorkpiecePreviewPreparation : IDisposable
{
    private readonly Solid _solid;
    private readonly byte[] _data;
    private readonly long _revision;
    private TopoDS_Shape? _geometry;

    internal SurfaceWorkpiecePreviewPreparation(Solid solid)
    {
        _solid = solid;
        // Captured at construction. Publish compares the array by reference, so even an equal
        // replacement of Data drops the preview.
        _data = solid.Data;
        _revision = solid.DisplaySignature;
    }

    internal void Build(CancellationToken cancellation, IProgress<string>? progress)
    {
        SurfaceMemoryTrace.Step("preview.checkpoint");
        cancellation.ThrowIfCancellationRequested();
        progress?.Report("正在准备三维模型…");
        // Requires 4 MiB (4194304 bytes) of headroom before decoding.
        SurfaceMeshMemoryBudget.EnsureMappingHeadroom(4194304L);
        SurfaceMemoryTrace.Step("preview.decode.begin", $"bytes={_data.Length}");
        _geometry = BRepExchange.ReadBinary(_data);
        SurfaceMemoryTrace.Step("preview.mesh.begin");
        StepReader.PrepareDisplayMesh(_geometry, 0.003, 0.05, false);
        SurfaceMemoryTrace.Step("preview.checkpoint");
        cancellation.ThrowIfCancellationRequested();
        // A partial mesh is not eligible for publication.
        if (!StepReader.HasCompleteDisplayMesh(_geometry))
        {
            SurfaceMemoryTrace.Step("preview.mesh.incomplete");
            _geometry.Dispose();
            _geometry = null;
        }
    }

    internal void Publish()
    {
        // Publishes only a complete mesh, and only while the solid still holds the captured array
        // and revision.
        if (_geometry != null && _solid.Data == _data && _solid.DisplaySignature == _revision)
            _solid.ApplyPreparedProjectionPreview(ref _geometry);
    }

    public void Dispose() { _geometry?.Dispose(); _geometry = null; }
}
