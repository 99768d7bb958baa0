/*
 * Hides every shape visual in the current workspace while a rotary preview is open, then restores
 * them when disposed. Begin captures the current context and workspace, stops the editor, records
 * each shape's prior hidden flag and hides the shape, then subscribes to change events. The
 * handlers call the supplied close callback if the context switches to another workspace or a tool
 * becomes active. Dispose unsubscribes, restores the recorded flags, resets its state and can run
 * more than once.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

internal sealed class RotaryWorkspacePreviewScope : IDisposable
{
    private readonly Action _requestClose;
    /// <summary>
    /// Keeps each shape's own hidden flag from before Begin, so Dispose restores the prior
    /// visibility instead of showing every shape.
    /// </summary>
    private readonly List<(VisualShape Shape, bool Hidden)> _sourceVisuals = new();
    private InteractiveContext _context;

    public WorkspaceController Workspace { get; private set; }
    public bool IsActive => Workspace != null && !Workspace.IsDisposed;

    public RotaryWorkspacePreviewScope(Action requestClose) { _requestClose = requestClose; }

    public void Begin(bool spatial)
    {
        // A repeat Begin for the same live, current workspace does nothing; otherwise any earlier
        // session is torn down first.
        if (IsActive && ReferenceEquals(Workspace, InteractiveContext.Current?.WorkspaceController)) return;
        Dispose();

        var context = InteractiveContext.Current;
        var workspace = context?.WorkspaceController;
        var viewport = workspace?.ActiveViewControlller;
        if (workspace == null || workspace.IsDisposed || viewport?.V3dView == null || !viewport.V3dView.IfWindow())
            throw new InvalidOperationException(AxisSettingsText.T("RotaryWorkspacePreviewUnavailable"));
        if (workspace.CurrentTool != null)
            throw new InvalidOperationException(AxisSettingsText.T("RotaryWorkspaceFinishDrawing"));

        Workspace = workspace;
        _context = context;
        // If any step fails, Dispose restores the shapes hidden so far and detaches handlers
        // before the exception is rethrown.
        try
        {
            workspace.StopEditor();
            workspace.VisualObjects.UpdateInvalidatedEntities();
            foreach (var visual in workspace.VisualObjects.GetAll().OfType<VisualShape>().ToArray())
            {
                _sourceVisuals.Add((visual, visual.IsHidden));
                visual.IsHidden = true;
            }
            context.PropertyChanged += ContextChanged;
            workspace.PropertyChanged += WorkspaceChanged;
        }
        catch { Dispose(); throw; }
    }

    private void ContextChanged(object sender, PropertyChangedEventArgs e)
    { if (!ReferenceEquals(_context?.WorkspaceController, Workspace)) _requestClose(); }

    private void WorkspaceChanged(object sender, PropertyChangedEventArgs e)
    { if (e.PropertyName == nameof(WorkspaceController.CurrentTool) && Workspace?.CurrentTool != null) _requestClose(); }

    public void Dispose()
    {
        var workspace = Workspace;
        if (_context is not null) _context.PropertyChanged -= ContextChanged;
        if (workspace is not null) workspace.PropertyChanged -= WorkspaceChanged;
        try
        {
            if (workspace is not null && !workspace.IsDisposed)
            {
                foreach (var (shape, hidden) in _sourceVisuals)
                    if (ReferenceEquals(workspace.VisualObjects.Get(shape.Entity, false), shape)) shape.IsHidden = hidden;
                // The editor restarts only if this workspace is still current and no tool is
                // running.
                if (ReferenceEquals(InteractiveContext.Current?.WorkspaceController, workspace) && workspace.CurrentTool == null) workspace.UpdateEditor();
                workspace.Invalidate(false, false);
            }
        }
        finally { _sourceVisuals.Clear(); Workspace = null; _context = null; }
    }
}
