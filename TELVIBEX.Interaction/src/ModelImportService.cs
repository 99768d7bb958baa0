/*
 * Reads a file into a ModelImportResult through an IBodyImporter, and turns every failure except
 * cancellation into a failure result. An IModelImporter receives a ModelImportRequest with body
 * defaults. When it supports background reads and a BackgroundReader is installed, it runs through
 * that reader inside a detached geometry preview. Plain importers go through DoImport. Each
 * successful result then has replacement references captured for its unowned group bodies.
 * PublishDiagnostics is a separate step that routes a result's warnings and errors to the message
 * system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction;

/// <summary>Interaction 层的导入读取服务。</summary>
public static class ModelImportService
{
    /// <summary>由设计师 App 提供的严格非 UI 读取队列。</summary>
    public static Func<string, Func<CancellationToken, IProgress<string>?, ModelImportResult>,
        CancellationToken, ModelImportResult>? BackgroundReader { get; set; }

    /// <summary>
    /// Cancellation is checked before and after each importer call and propagates as
    /// OperationCanceledException. Other exceptions become an IMPORT_EXCEPTION failure carrying the
    /// exception message. A null importer returns IMPORTER_MISSING before the token is checked.
    /// </summary>
    public static ModelImportResult Read(IBodyImporter? importer, string? fileName,
        CancellationToken cancellationToken = default,
        ModelImportBodyDefaults? bodyDefaults = null)
    {
        if (importer is null)
        {
            return ModelImportResult.Failure("IMPORTER_MISSING", Tr.T("Exchange_ImporterMissing"));
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (importer is IModelImporter modelImporter)
            {
                // Defaults passed in by the caller win. Otherwise they are captured from the
                // current core document.
                ModelImportBodyDefaults defaults = bodyDefaults
                    ?? ModelImportBodyDefaults.Capture(CoreContext.Current?.Document);
                // Background reading needs both the importer capability and an installed reader.
                // The reader receives the file name and a callback that builds the request from
                // the token and progress it supplies.
                ModelImportResult modelResult = modelImporter.Capabilities.SupportsBackgroundRead
                    && BackgroundReader is not null
                    ? BackgroundReader(fileName!, (token, progress) =>
                        ReadDetached(modelImporter,
                            new ModelImportRequest(fileName!, null, token, defaults, progress)),
                        cancellationToken)
                    : modelImporter.Import(
                        new ModelImportRequest(fileName!, null, cancellationToken, defaults));
                // Checked again because a read that ignores the token can still finish after
                // cancellation was requested.
                cancellationToken.ThrowIfCancellationRequested();
                CaptureReplacementReferences(modelResult);
                return modelResult;
            }

            bool success = importer.DoImport(fileName!, out IEnumerable<Body>? bodies);
            cancellationToken.ThrowIfCancellationRequested();
            if (!success)
            {
                return ModelImportResult.Failure(
                    "IMPORT_FAILED", Tr.T("Exchange_ImportRejected"));
            }

            // A null enumerable is treated as empty, and an empty list becomes an IMPORT_EMPTY
            // failure rather than a successful empty import.
            List<Body> importedBodies = bodies?.ToList() ?? [];
            cancellationToken.ThrowIfCancellationRequested();
            ModelImportResult result = importedBodies.Count == 0
                ? ModelImportResult.Failure(
                    "IMPORT_EMPTY", Tr.T("Exchange_ImportReturnedEmpty"))
                : new ModelImportResult(importedBodies);
            CaptureReplacementReferences(result);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that callers can tell cancellation apart from a failed read.
            throw;
        }
        catch (Exception ex)
        {
            return ModelImportResult.Failure("IMPORT_EXCEPTION", ex.Message);
        }
    }


    /// <summary>全局几何预览原本会记录后台文件读取产生的状态。
    /// 这些消息没有所有者，而且会在没有匹配的结束操作的情况下
    /// 永久冻结后续消息。挂起返回 token，以精确化解该范围。</summary>
    private static ModelImportResult ReadDetached(IModelImporter importer, ModelImportRequest request)
    {
        using IDisposable preview = CoreContext.Current.MessageHandler
            .BeginDetachedGeometryPreview();
        // The preview scope opened above covers both the import and the surface preparation. It is
        // disposed when the method returns, even on an exception.
        ModelImportResult result = importer.Import(request);
        // Surface scene preparation runs only for successful results from importers whose kind is
        // Model.
        if (result?.Success == true && importer.Capabilities.Kind == ModelImportKind.Model)
        {
            SurfaceSceneImportPreparation.Prepare(result.Bodies, request.CancellationToken, request.Progress);
        }
        request.CancellationToken.ThrowIfCancellationRequested();
        CaptureReplacementReferences(result);
        return result;
    }

    private static void CaptureReplacementReferences(ModelImportResult? result)
    {
        if (result?.Success != true)
        {
            return;
        }
        foreach (Body body in result.Bodies)
        {
            // Only bodies not yet attached to a document whose shape is a Group2D get a reference
            // captured. Null bodies fall through the null-conditional checks.
            if (body?.OwnerDocument is null && body?.Shape is Group2D group)
            {
                ModelReplacementGeometry.CaptureReference(group);
            }
        }
    }

    public static void PublishDiagnostics(ModelImportResult? result)
    {
        if (result?.Diagnostics is null)
        {
            return;
        }

        foreach (ModelImportDiagnostic diagnostic in result.Diagnostics)
        {
            // Blank messages are dropped. Severities other than Warning and Error are not shown.
            if (string.IsNullOrWhiteSpace(diagnostic.Message))
            {
                continue;
            }

            switch (diagnostic.Severity)
            {
                case ModelImportDiagnosticSeverity.Warning:
                    Messages.Warning(diagnostic.Message);
                    break;
                case ModelImportDiagnosticSeverity.Error:
                    Messages.Error(diagnostic.Message);
                    break;
            }
        }
    }
}
