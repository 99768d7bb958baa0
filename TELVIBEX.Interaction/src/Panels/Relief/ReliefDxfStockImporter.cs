/*
 * Turns a DXF or SVG file into a stock outline. The importer is chosen from the file extension,
 * and the file is imported inside a detached geometry-preview scope. The imported bodies are then
 * reduced to exterior rings, and the coordinates of those rings are returned together with the
 * full path. Each failure is logged and then raised as an InvalidDataException, and cancellation
 * is checked before the import, after it and after the capture.
 */
using System.IO;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Exchange;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// Imports one composite DXF or SVG region and reduces the enclosed material to
/// managed exterior rings. Any backend failure or fail-fast topology refusal
/// leaves the current Relief parameters unchanged.
/// </summary>
internal static class ReliefDxfStockImporter
{
    internal static ReliefStockOutline Read(string path,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // The full path is stored in the returned outline.
        path = System.IO.Path.GetFullPath(path);
        // Lowercasing lets ".DXF" and ".Svg" match the cases below.
        var format = System.IO.Path.GetExtension(path).ToLowerInvariant();
        // DXF is read as one body without point merging. Any other extension throws before an
        // importer is created.
        IModelImporter importer = format switch
        {
            ".dxf" => new DxfExchanger
            {
                Settings =
                {
                    ImportAsSingleBody = true,
                    ImportMergePoints = false,
                },
            },
            ".svg" => new SvgExchanger(),
            _ => throw new InvalidDataException(
                "The stock outline file must be DXF or SVG."),
        };
        ModelImportRequest request;
        ModelImportResult result;
        List<CompactPolylinePath> rings;
        ManagedVectorUnionTool.Failure failure;

        // When no core context or message handler exists, the using statement receives null and
        // nothing is disposed.
        using (CoreContext.Current?.MessageHandler?
            .BeginDetachedGeometryPreview())
        {
            request = new ModelImportRequest(
                path,
                limits: null,
                ct,
                ModelImportBodyDefaults.Capture(owner: null));
            result = importer.Import(request);

            ct.ThrowIfCancellationRequested();
            if (!result.Success)
            {
                // Only the first diagnostic is reported, with a fixed message when there are none.
                var first = result.Diagnostics.FirstOrDefault();
                var message = first?.Message ?? "No vector geometry was imported.";
                WriteResult(format, "ImportFailed", first?.Code, message);
                throw new InvalidDataException(message);
            }
            // A refusal puts its code at the start of the exception message so the caller can tell
            // the reasons apart.
            if (!ManagedVectorUnionTool.TryCaptureStockArea(
                result.Bodies, out rings, out failure, ct))
            {
                WriteResult(format, "CaptureFailed", failure.Code, failure.Message);
                throw new InvalidDataException(
                    $"{failure.Code}: {failure.Message}");
            }
            ct.ThrowIfCancellationRequested();
            WriteResult(format, "Ready", count: rings.Count);
            return new ReliefStockOutline(
                path,
                rings.Select(ring => ring.Coordinates).ToArray());
        }
    }

    private static void WriteResult(string format, string result,
        string? code = null, string? reason = null, int count = 0)
    {
        // Each outcome is logged as Relief.StockFile.<result>. The ring count is 0 for failures.
        HardwareRuntimeLog.Write($"Relief.StockFile.{result}", reason,
            new Dictionary<string, object?>
            {
                ["format"] = format,
                ["code"] = code,
                ["rings"] = count,
            });
    }
}
