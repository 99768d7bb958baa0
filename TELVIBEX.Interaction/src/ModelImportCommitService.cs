/*
 * Commits bodies read by an importer into a Model as one transaction, and coordinates display and
 * selection updates around it. The public legacy TryCommit wraps the bodies in a ModelImportResult
 * and forwards them through the internal TryCommit and TryChange to TryApply. TryChangeGeometry
 * reaches TryApply directly, with empty metadata and no body defaults. TryApply uses
 * ModelImportTransaction.Append when nothing is removed and Change otherwise, and hands either one
 * the ImportViewPublication.Publish callback. Publish treats the BeforeNotifications phase as the
 * start of a bulk visual update, and any other phase as its end followed by selection publication.
 */
using System;
using System.Collections.Generic;

using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;

namespace TELVIBEX.Interaction;

/// <summary>
/// 导入提交服务。
/// 将由 IBodyImporter 返回的 Body 合并到活动 Document，并通过 Interaction
/// 的 VisualObjectManager 把可见对象发布到用户拥有的绘图画布。
/// </summary>
public static class ModelImportCommitService
{
    /// <summary>将已读取的 Body 提交到 document 与 visualObjects。
    ///
    /// 该接口保留给旧调用方。它会捕获调用瞬间最合适的工作空间，
    /// 并将导入当作不可逆的追加事件处理。</summary>
    public static bool TryCommit(Model document, VisualObjectManager? visualObjects,
        IReadOnlyList<Body>? importedBodies, out Exception? exception)
    {
        // Any exception thrown while building the result or committing is returned through the out
        // parameter instead of escaping.
        try
        {
            // Passes no workspace and no selection history. A null body list becomes a null
            // result, which TryChange rejects as unsuccessful.
            return TryCommit(document, null, visualObjects,
                null, importedBodies is null ? null : new ModelImportResult(importedBodies),
                out exception);
        }
        catch (Exception ex)
        {
            exception = ex;
            return false;
        }
    }

    /// <summary>作为一个复合事务提交成功读取的导入结果。</summary>
    internal static bool TryCommit(Model document, Workspace? workspace,
        VisualObjectManager? visualObjects, SelectionManager.ImportSelectionHistory? selection,
        ModelImportResult result, out Exception? exception)
        => TryChange(document, workspace, visualObjects, selection, result,
            null, null, out exception);

    /// <summary>
    /// A null result, or one whose Success is false, produces an ArgumentException and false, and
    /// the document is not changed. A non-null removed list turns the append into a change.
    /// </summary>
    internal static bool TryChange(Model document, Workspace? workspace,
        VisualObjectManager? visualObjects, SelectionManager.ImportSelectionHistory? selection,
        ModelImportResult result, IReadOnlyList<Body>? removed,
        IReadOnlyList<InteractiveEntity>? finalOrder, out Exception? exception)
    {
        if (result?.Success != true)
        {
            exception = new ArgumentException("No successfully read import result was supplied.");
            return false;
        }
        return TryApply(document, workspace, visualObjects, selection,
            result.Bodies, removed, finalOrder, result.Metadata, result.BodyDefaults, out exception);
    }

    /// <summary>
    /// Geometry-only edits take the same transaction path but carry ModelImportMetadata.Empty and
    /// no body defaults.
    /// </summary>
    internal static bool TryChangeGeometry(Model document, Workspace? workspace,
        VisualObjectManager? visualObjects, SelectionManager.ImportSelectionHistory? selection,
        IReadOnlyList<Body>? added, IReadOnlyList<Body>? removed,
        IReadOnlyList<InteractiveEntity>? finalOrder, out Exception? exception)
        => TryApply(document, workspace, visualObjects, selection,
            added, removed, finalOrder, ModelImportMetadata.Empty, null, out exception);

    /// <summary>
    /// The return value reports whether the transaction committed, not whether everything
    /// succeeded. True can come back with a non-null exception that describes display publication
    /// errors.
    /// </summary>
    private static bool TryApply(Model document, Workspace? workspace,
        VisualObjectManager? visualObjects, SelectionManager.ImportSelectionHistory? selection,
        IReadOnlyList<Body>? added, IReadOnlyList<Body>? removed,
        IReadOnlyList<InteractiveEntity>? finalOrder,
        ModelImportMetadata metadata,
        ModelImportBodyDefaults? defaults,
        out Exception? exception)
    {
        exception = null;
        // Set once the transaction returns, so an exception raised after that point still reports
        // the data as committed.
        bool applied = false;
        try
        {
            // 必须满足三件事：
            // 1. 导入可被一个 Undo 命令逆转
            // 2. 提交后选择任务出现在后续撤销 slot 上
            // 3. 在导入完成后自动选择新 Body
            //
            // ImportViewPublication 只在目标文档既拥有导入选择快照又是画布
            // 当前可见文档时，才延迟可见对象发布到数据变化之后。内部种子
            // 命令和不可见组合实例会保留纯数据变化。
            if (visualObjects is not null && !visualObjects.OwnsImportDocument(document))
            {
                // A visual manager tied to another document would publish onto the wrong canvas,
                // so the commit is refused before any data changes.
                throw new InvalidOperationException("The import display belongs to a different document.");
            }
            ImportViewPublication viewPublication = new(document, visualObjects, selection);
            // A null removed list selects the append path, which ignores finalOrder. Any non-null
            // list, even an empty one, goes through Change.
            ModelImportTransactionReceipt receipt = removed is null
                ? ModelImportTransaction.Append(document, workspace, added, metadata, defaults,
                    viewPublication.Publish)
                : ModelImportTransaction.Change(document, workspace, added, removed,
                    finalOrder, metadata, defaults, viewPublication.Publish);
            applied = true;
            // Publication errors recorded in the receipt are wrapped into one AggregateException.
            // Otherwise the receipt's unrecorded error, which may be null, is passed on.
            if (receipt.PublicationErrors.Count > 0)
            {
                exception = new AggregateException(
                    "Import data and Undo history were committed, but display publication failed.",
                    receipt.PublicationErrors);
            }
            else exception = receipt.UnrecordedPublicationError;
            return true;
        }
        catch (Exception ex)
        {
            exception = ex;
            return applied;
        }
    }

    /// <summary>调用方的几何正在执行；只在全部数据提交后发布可见变化。</summary>
    private sealed class ImportViewPublication
    {
        private readonly Model _Owner;
        /// <summary>
        /// Held weakly so this callback does not keep the visual manager alive. If the manager has
        /// been collected, no visuals are published.
        /// </summary>
        private readonly System.WeakReference<VisualObjectManager>? _Visuals;
        private readonly SelectionManager.ImportSelectionHistory? _Selection;
        /// <summary>
        /// Records whether this instance called BeginBulkImport, so EndBulkImport is only called to
        /// close a bulk import it opened.
        /// </summary>
        private bool _Started;

        internal ImportViewPublication(Model owner, VisualObjectManager? visuals,
            SelectionManager.ImportSelectionHistory? selection)
        {
            _Owner = owner;
            _Visuals = visuals is null ? null : new System.WeakReference<VisualObjectManager>(visuals);
            _Selection = selection;
        }

        /// <summary>
        /// In the BeforeNotifications phase, the selection snapshot is installed and a bulk import
        /// starts only if the canvas still shows this document. Any other phase ends that bulk
        /// import and then publishes the selection.
        /// </summary>
        internal void Publish(ModelImportPublicationPhase phase, bool applied)
        {
            VisualObjectManager? visuals = null;
            // Rechecked on every call, because the manager may have been collected or the canvas
            // may have switched documents since construction.
            bool publish = _Visuals?.TryGetTarget(out visuals) == true && visuals!.IsActiveImportDocument(_Owner);
            if (phase == ModelImportPublicationPhase.BeforeNotifications)
            {
                _Selection?.Install(applied);
                _Started = publish;
                if (publish) visuals!.BeginBulkImport();
                return;
            }
            try
            {
                // The target is fetched again because it may have been collected between the two
                // phases.
                if (_Started && _Visuals?.TryGetTarget(out visuals) == true) visuals!.EndBulkImport();
            }
            finally
            {
                // Runs in finally, so the flag is reset and the selection is published even when
                // EndBulkImport throws.
                _Started = false;
                _Selection?.Publish();
            }
        }
    }
}
