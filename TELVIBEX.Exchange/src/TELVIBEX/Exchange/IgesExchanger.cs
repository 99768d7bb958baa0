/*
 * Imports an IGES file as a single B-rep body: after the base-class request check, an IgesReader
 * loads the file, its root shape becomes a Solid, and that solid is wrapped in one Body named
 * after the file. Reader failures, empty geometry and unexpected exceptions become coded failure
 * results, while cancellation is rethrown.
 */
using System;
using System.IO;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Exchange;

/// <summary>
/// IGES 导入交换器实现。
/// </summary>
public sealed class IgesExchanger : ModelImporterBase
{
    /// <inheritdoc />
    public override string[] Extensions { get; } = { "iges", "igs" };
    public override string Description => Tr.T("Exchange_IgesDescription");
    /// <summary>
    /// IGES 导入能力。
    /// </summary>
    public override ModelImportCapabilities Capabilities { get; } = new ModelImportCapabilities
    {
        Kind = ModelImportKind.Brep,
        SupportsUnits = true
    };

    /// <summary>
    /// 自动注册到全局交换格式表。
    /// </summary>
    [AutoRegister]
    internal static void Register()
    {
        ExchangeRegistry.Register(new IgesExchanger());
    }

    /// <inheritdoc />
    public override ModelImportResult Import(ModelImportRequest request)
    {
        if (!TryValidateRequest(request, out var source, out var failure))
        {
            return failure!;
        }

        try
        {
            // The token is not passed to the reader, so cancellation is only observed at this
            // checkpoint and the one after the read.
            request.CancellationToken.ThrowIfCancellationRequested();
            using var reader = new IgesReader();
            if (!reader.ReadFromFile(source.FullName))
            {
                return ModelImportResult.Failure(
                    "IGES_READ_FAILED",
                    Tr.T("Exchange_IgesReadFailed"));
            }

            request.CancellationToken.ThrowIfCancellationRequested();
            var shape = reader.GetRootShape();
            // A successful read can still yield no shape; a null reference and a null shape both
            // count as empty.
            if (shape is null || shape.IsNull())
            {
                return ModelImportResult.Failure("IGES_EMPTY", Tr.T("Exchange_BrepNoGeometry"));
            }

            // The body is named after the file without its extension, e.g. part.igs becomes part.
            var body = Body.CreateForImport(
                Solid.Create(shape),
                Path.GetFileNameWithoutExtension(source.Name));
            return new ModelImportResult(
                new[] { body },
                statistics: new ModelImportStatistics { BodyCount = 1 });
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation reaches the caller instead of being reported as an
            // IGES_EXCEPTION failure by the general catch below.
            throw;
        }
        catch (Exception ex)
        {
            return ModelImportResult.Failure("IGES_EXCEPTION", ex.Message);
        }
    }
}
