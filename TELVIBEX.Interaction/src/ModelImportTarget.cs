/*
 * Pins the document and workspace that an import should land in, so a read that finishes later is
 * committed only if that pair is still consistent and open. Body defaults are captured from the
 * document at construction, and Validate runs there as well. TryCommit validates again before and
 * after preparing the selection snapshot. It then hands the result to ModelImportCommitService,
 * with the visual manager and selection of the current workspace controller when that controller
 * belongs to the pinned workspace.
 */
using System;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction;

/// <summary>在设计师 App 内捕获导入 Document + Workspace 的一致身份。</summary>
public sealed class ModelImportTarget
{
    /// <summary>
    /// Optional check that the document is still among the open models. Without it, only workspace
    /// ownership is checked.
    /// </summary>
    private readonly Func<bool>? _IsOpen;

    public Model Document { get; }
    public Workspace Workspace { get; }
    public ModelImportBodyDefaults BodyDefaults { get; }

    public ModelImportTarget(Model document, Workspace workspace, Func<bool>? isOpen = null)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _IsOpen = isOpen;
        BodyDefaults = ModelImportBodyDefaults.Capture(document);
        Validate();
    }

    /// <summary>返回当前活动的用户 Document/Workspace。不会自动创建 scratch 状态，
    /// 以避免后台读取完成后创建错误的隐藏上下文。</summary>
    public static ModelImportTarget? Capture()
    {
        InteractiveContext? interactive = InteractiveContext.Current;
        Model? document = interactive?.Document;
        Workspace? workspace = interactive?.Workspace;
        if (document is null || workspace is null)
        {
            return null;
        }
        Func<System.Collections.Generic.IEnumerable<Model>>? openModels =
            interactive!.DocumentController?.OpenModelsProvider;
        // The open check compares by reference against the models that are open when Validate is
        // called, not when Capture ran.
        return new ModelImportTarget(document, workspace,
            openModels is null ? null : () => openModels().Any(model => ReferenceEquals(model, document)));
    }

    public void Validate()
    {
        // Fails if the workspace now belongs to another model, was removed from the document, or
        // the document is no longer open.
        if (!ReferenceEquals(Workspace.Model, Document)
            || !Document.Workspaces.Contains(Workspace)
            || _IsOpen is not null && !_IsOpen())
        {
            throw new InvalidOperationException("The original import document was closed.");
        }
    }

    public bool TryCommit(ModelImportResult result, out Exception? error,
        bool selectImported = true)
    {
        error = null;
        try
        {
            Validate();
            // Lets the result's body defaults check themselves against this document. Any throw
            // counts as failure.
            result?.BodyDefaults?.ValidateOwner(Document);
        }
        catch (Exception ex)
        {
            error = ex;
            return false;
        }
        if (result?.Success != true)
        {
            error = new InvalidOperationException("No successfully read import result was supplied.");
            return false;
        }
        InteractiveContext? context = InteractiveContext.Current;
        // Visuals and selection are used only if the active workspace is this target's. Otherwise
        // the commit changes data only, with no automatic selection.
        WorkspaceController? controller = ReferenceEquals(context?.Workspace, Workspace)
            ? context!.WorkspaceController : null;
        SelectionManager.ImportSelectionHistory? selection = null;
        try
        {
            if (selectImported && controller is not null)
                selection = controller.Selection.PrepareImportSelection(Document, result.Bodies);
            // Checked again after the selection is prepared, immediately before the commit.
            Validate();
        }
        catch (Exception ex) { error = ex; return false; }
        return ModelImportCommitService.TryCommit(
            Document, Workspace, controller?.VisualObjects, selection, result, out error);
    }
}
