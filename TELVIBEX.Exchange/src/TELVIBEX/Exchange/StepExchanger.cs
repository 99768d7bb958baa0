/*
 * Imports a STEP file as a single B-rep body, either by handing the whole request to
 * StepImportProcess when it reports an executable path, or in-process through StepReader. The
 * in-process path loads the file, takes the root shape, and CreateResult turns it into one Body
 * named after the file. Read failures, empty shapes and unexpected exceptions become coded failure
 * results, while cancellation is rethrown to the caller.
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
/// STEP 导入交换器实现。
/// <para>
/// 本类属于 <c>TELVIBEX.Exchange</c> 层，通过 <see cref="StepReader"/> 加载 STEP 文件
/// 并导出为统一 <see cref="TELVIBEX.Core.Topology.Body"/>。业务代码无需直接依赖 OCCT Handle/Reference。
/// </para>
/// </summary>
public sealed class StepExchanger : ModelImporterBase
{
    /// <inheritdoc />
    public override string[] Extensions { get; } = { "step", "stp" };
    public override string Description => Tr.T("Exchange_StepDescription");
    /// <summary>
    /// STEP 导入能力。
    /// </summary>
    public override ModelImportCapabilities Capabilities { get; } = new ModelImportCapabilities
    {
        Kind = ModelImportKind.Brep,
        SupportsUnits = true,
        SupportsBackgroundRead = true
    };

    /// <summary>
    /// 自动注册到全局交换格式表。
    /// </summary>
    [AutoRegister]
    internal static void Register()
    {
        ExchangeRegistry.Register(new StepExchanger());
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
            request.CancellationToken.ThrowIfCancellationRequested();
            TopoDS_Shape shape;
            // When set, the external process handles the import and its result is returned as is;
            // the shape local is used only by the in-process path below.
            if (StepImportProcess.ExecutablePath is not null)
            {
                return StepImportProcess.Import(request);
            }

            // The reader is disposed as soon as the root shape has been taken, before the body is
            // built.
            using (var reader = new StepReader())
            {
                if (!reader.ReadFromFile(source.FullName))
                {
                    return ModelImportResult.Failure(
                        "STEP_READ_FAILED",
                        Tr.T("Exchange_StepReadFailed"));
                }

                request.CancellationToken.ThrowIfCancellationRequested();
                shape = reader.GetRootShape();
            }

            // The token is not passed to the reader, so cancellation is only observed at these
            // checkpoints between steps.
            request.CancellationToken.ThrowIfCancellationRequested();
            return CreateResult(shape, source, "STEP_EMPTY");
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation is not turned into a STEP_EXCEPTION failure by the catch
            // below.
            throw;
        }
        catch (Exception ex)
        {
            return ModelImportResult.Failure("STEP_EXCEPTION", ex.Message);
        }
    }

    private static ModelImportResult CreateResult(
        TopoDS_Shape shape,
        FileInfo source,
        string emptyCode)
    {
        // A null reference and a null shape both count as empty; the caller supplies the failure
        // code, here STEP_EMPTY.
        if (shape is null || shape.IsNull())
        {
            return ModelImportResult.Failure(emptyCode, Tr.T("Exchange_BrepNoGeometry"));
        }

        // The body is named after the file without its extension, e.g. bracket.stp becomes
        // bracket.
        var body = Body.CreateForImport(
            Solid.Create(shape),
            Path.GetFileNameWithoutExtension(source.Name));
        return new ModelImportResult(
            new[] { body },
            statistics: new ModelImportStatistics { BodyCount = 1 });
    }
}
