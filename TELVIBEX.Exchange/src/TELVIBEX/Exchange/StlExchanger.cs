/*
 * Imports an STL file as a single mesh body: StlReader's triangle list becomes a MeshShape, its
 * indexed mesh is checked against the import limits, and the result carries the body with vertex
 * and triangle counts. When the caller passes the shared default limits they are swapped for
 * unlimited ones, and that swap also selects which StlReader entry point runs. Failures come back
 * as ModelImportResult codes, except cancellation, which propagates.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Exchange;

/// <summary>Imports STL triangle meshes as mesh bodies.</summary>
public sealed class StlExchanger : ModelImporterBase
{
    /// <summary>
    /// Unlimited limits that replace ModelImportLimits.Default; Import recognises them by
    /// reference, not by value.
    /// </summary>
    private static readonly ModelImportLimits StlDefaultLimits = new()
    {
        MaximumSourceBytes = long.MaxValue,
        MaximumVertexCount = int.MaxValue,
        MaximumTriangleCount = int.MaxValue,
    };

    public override string Description => "STL";

    [AutoRegister]
    internal static void Register()
    {
        ExchangeRegistry.Register(new StlExchanger());
    }

    public override ModelImportResult Import(ModelImportRequest request)
    {
        // Only the shared Default instance is swapped, so caller-built limits with equal values
        // are kept; every other request field is copied unchanged.
        if (ReferenceEquals(request?.Limits, ModelImportLimits.Default))
        {
            request = new ModelImportRequest(
                request.FileName,
                StlDefaultLimits,
                request.CancellationToken,
                request.BodyDefaults,
                request.Progress);
        }

        if (!TryValidateRequest(request!, out var file, out var failure))
            return failure!;

        try
        {
            CancellationToken cancellation = request.CancellationToken;
            // Progress values are ignored; the callback only gives the reader a point at which to
            // observe cancellation.
            Action<long, long> progress = (_, _) => cancellation.ThrowIfCancellationRequested();
            // The plain reader runs only with the substituted unlimited limits; any other limits
            // go through ReadForModelImport with their triangle cap.
            List<(Pnt A, Pnt B, Pnt C)> triangles = ReferenceEquals(request.Limits, StlDefaultLimits)
                ? StlReader.Read(file!.FullName, progress,
                    request.Limits.MaximumTriangleCount)
                : StlReader.ReadForModelImport(file!.FullName, progress,
                    request.Limits.MaximumTriangleCount);
            if (triangles.Count == 0)
            {
                return ModelImportResult.Failure(
                    "MESH_EMPTY", Tr.T("Exchange_MeshNoGeometry"));
            }

            cancellation.ThrowIfCancellationRequested();
            var shape = MeshShape.Create(triangles, file!.FullName);
            // A shape built from triangles can still yield no indexed mesh, which is reported as
            // empty as well.
            if (!shape.TryGetIndexedMesh(out IndexedMesh? mesh))
            {
                return ModelImportResult.Failure(
                    "MESH_EMPTY", Tr.T("Exchange_MeshNoGeometry"));
            }
            // Applies the vertex limit, which the reader never received, alongside the triangle
            // limit.
            mesh!.Validate(request.Limits.MaximumVertexCount,
                request.Limits.MaximumTriangleCount);
            cancellation.ThrowIfCancellationRequested();

            var body = Body.CreateForImport(shape, Path.GetFileNameWithoutExtension(file!.Name));
            return new ModelImportResult([body],
                statistics: new ModelImportStatistics
                {
                    BodyCount = 1,
                    VertexCount = mesh.Vertices.Length,
                    TriangleCount = mesh.TriangleCount,
                });
        }
        catch (OperationCanceledException)
        {
            // Caught ahead of the general handler so cancellation propagates instead of becoming a
            // MESH_EXCEPTION result.
            throw;
        }
        catch (OutOfMemoryException)
        {
            return ModelImportResult.Failure(
                "MESH_OUT_OF_MEMORY", Tr.T("ReliefImport_Error_InsufficientMemory"));
        }
        catch (Exception e)
        {
            // Any other exception becomes a failure carrying its own message.
            return ModelImportResult.Failure("MESH_EXCEPTION", e.Message);
        }
    }

    public override string[] Extensions { get; } = ["stl"];

    public override ModelImportCapabilities Capabilities { get; } = new()
    {
        Kind = ModelImportKind.Mesh,
        SupportsUnits = true,
        SupportsBackgroundRead = true,
    };
}
