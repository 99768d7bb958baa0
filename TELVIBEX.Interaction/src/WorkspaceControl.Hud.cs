using System.Windows.Input;

namespace TELVIBEX.Interaction;

/// <summary>
/// The pointer shape, the hint line and the context-menu entries a tool, editor or action shows while it runs, through the
/// HUD of the workspace controller; both are taken back when it stops.
/// </summary>
public abstract partial class WorkspaceControl : IContextMenuItemProvider
{
    private bool _HasHudState;

    /// <summary>
    /// Shows the pointer shape while this control runs; null gives the default back.
    /// </summary>
    public void SetCursor(Cursor? cursor)
    {
        _HasHudState = true;
        WorkspaceController?.HudManager?.SetCursor(this, cursor!);
    }

    /// <summary>
    /// Shows the hint line of this control.
    /// </summary>
    public void SetHintMessage(string? message)
    {
        _HasHudState = true;
        WorkspaceController?.HudManager?.SetHintMessage(this, message!);
    }

    public void RemoveHintMessage()
    {
        WorkspaceController?.HudManager?.SetHintMessage(this, null!);
    }

    /// <summary>
    /// Adds the control's commands to the viewport's context menu; the actions add theirs first.
    /// </summary>
    public virtual void EnrichContextMenu(ContextMenuItems itemList)
    {
        foreach (var child in GetChildren().ToArray())
        {
            if (child.IsActive)
                child.EnrichContextMenu(itemList);
        }
    }

    partial void CleanupHud()
    {
        if (!_HasHudState)
            return;
        _HasHudState = false;
        var hudManager = WorkspaceController?.HudManager;
        hudManager?.SetHintMessage(this, null!);
        hudManager?.SetCursor(this, null!);
    }
}
