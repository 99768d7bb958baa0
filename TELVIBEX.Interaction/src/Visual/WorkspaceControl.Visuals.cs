using TELVIBEX.Interaction.Visual;

namespace TELVIBEX.Interaction;

/// <summary>
/// The visuals and HUD elements a tool, editor or action shows while it runs. They are taken
/// out when it stops.
/// </summary>
public abstract partial class WorkspaceControl
{
    private readonly List<VisualObject> _Visuals = new();
    // Held as objects, so that a control whose cleanup finds no HUD element never loads the WPF
    // element types (tests run where WPF does not).
    private readonly List<object> _HudElements = new();

    /// <summary>
    /// Shows a visual for as long as the control runs.
    /// </summary>
    public void Add(VisualObject visual)
    {
        if (visual == null || _Visuals.Contains(visual))
            return;
        _Visuals.Add(visual);
        visual.Update();
    }

    /// <summary>
    /// Takes a visual out before the control stops.
    /// </summary>
    public void Remove(VisualObject visual)
    {
        if (visual == null)
            return;
        _Visuals.Remove(visual);
        visual.Remove();
    }

    /// <summary>
    /// Shows a HUD element in the workspace's overlay for as long as the control runs.
    /// </summary>
    public void Add(HudElement hudElement)
    {
        if (hudElement == null || _HudElements.Contains(hudElement))
            return;
        _HudElements.Add(hudElement);
        WorkspaceController?.HudManager?.AddElement(hudElement);
    }

    public void Remove(HudElement hudElement)
    {
        if (hudElement == null)
            return;
        _HudElements.Remove(hudElement);
        WorkspaceController?.HudManager?.RemoveElement(hudElement);
    }

    partial void CleanupVisuals()
    {
        foreach (var visual in _Visuals.ToArray())
            visual.Remove();
        _Visuals.Clear();
        if (_HudElements.Count > 0)
            RemoveHudElements();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected void RemoveHudElements()
    {
        var hudManager = WorkspaceController?.HudManager;
        foreach (HudElement hudElement in _HudElements.ToArray())
            hudManager?.RemoveElement(hudElement);
        _HudElements.Clear();
    }
}
