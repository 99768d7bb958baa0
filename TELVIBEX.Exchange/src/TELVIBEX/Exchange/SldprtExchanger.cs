/*
 * Imports a part file by reading only its display-mesh triangles, never its solid geometry, and
 * returns one body. Import validates the request and reads triangles under the request's limits
 * and cancellation token. It then builds a MeshShape, checks its indexed form against the same
 * limits, and wraps it in a Body named after the file. Read, data and access errors become coded
 * failure results instead of exceptions.
 */
using System;
using System.IO;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Exchange
{
    public sealed class SldprtExchanger : ModelImporterBase
    {
        public override string Description => "SOLIDWORKS Part";

        /// <summary>
        /// Adds one shared instance to ExchangeRegistry.
        /// </summary>
        [AutoRegister]
        internal static void Register()
        {
            ExchangeRegistry.Register(new SldprtExchanger());
        }

        public override ModelImportResult Import(ModelImportRequest request)
        {
            // An invalid request returns the failure produced by TryValidateRequest unchanged.
            if (!TryValidateRequest(request, out var fi, out var failure))
            {
                return failure!;
            }

            try
            {
                var triangles = SldprtDisplayMeshReader.Read(
                    fi!.FullName, request.Limits, request.CancellationToken);
                // An empty triangle list and a mesh with no indexed form both give the same
                // SLDPRT_NO_MESH failure.
                if (triangles.Count == 0)
                {
                    return ModelImportResult.Failure(
                        "SLDPRT_NO_MESH", Tr.T("Exchange_SldprtNoDisplayMesh"));
                }

                request.CancellationToken.ThrowIfCancellationRequested();
                var mesh = MeshShape.Create(
                    triangles, fi!.FullName);
                if (!mesh.TryGetIndexedMesh(out var indexed))
                {
                    return ModelImportResult.Failure(
                        "SLDPRT_NO_MESH", Tr.T("Exchange_SldprtNoDisplayMesh"));
                }
                // The indexed mesh is checked against the same vertex and triangle limits as the
                // read.
                indexed.Validate(request.Limits.MaximumVertexCount, request.Limits.MaximumTriangleCount);
                request.CancellationToken.ThrowIfCancellationRequested();
                // Named after the file without its extension, e.g. "bracket.sldprt" becomes
                // "bracket".
                var body = Body.CreateForImport(
                    mesh, Path.GetFileNameWithoutExtension(fi!.Name));
                return new ModelImportResult(
                    new[] { body },
                    null,
                    new ModelImportStatistics
                    {
                        BodyCount = 1,
                        VertexCount = indexed.Vertices.Length,
                        TriangleCount = indexed.TriangleCount,
                    },
                    null,
                    null);
            }
            catch (Exception ex) when (ex is IOException
                or InvalidDataException or UnauthorizedAccessException)
            {
                // Only IOException (which includes EndOfStreamException), InvalidDataException and
                // UnauthorizedAccessException are turned into results. Cancellation and every
                // other exception propagate to the caller.
                return ModelImportResult.Failure(
                    "SLDPRT_READ_FAILED",
                    string.Format(Tr.T("Exchange_SldprtReadFailed"), ex.Message));
            }
        }

        public override string[] Extensions { get; } = new[] { "sldprt" };

        public override ModelImportCapabilities Capabilities { get; } = new()
        {
            Kind = ModelImportKind.Mesh,
            SupportsUnits = true,
            SupportsBackgroundRead = true,
        };
    }
}
