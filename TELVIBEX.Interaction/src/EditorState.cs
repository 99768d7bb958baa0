using TELVIBEX.Common;

namespace TELVIBEX.Interaction;

/// <summary>
/// What the editing surface shows as switched on: the running tool (by class name, so that the
/// toolbar can check the button of the tool) and the snapping choices the snap handlers read.
/// </summary>
public sealed class EditorState : BaseObject
{
    private string? _ActiveTool;
    private bool _SnappingEnabled = true;
    private bool _SnapToGridSelected = true;
    private bool _SnapToVertexSelected = true;
    private bool _SnapToEdgeSelected = true;
    private bool _SnapToMidpointSelected = true;
    private bool _SnapToCenterSelected = true;

    /// <summary>
    /// The class name of the current tool of the workspace controller, or null.
    /// </summary>
    public string? ActiveTool
    {
        get => _ActiveTool;
        private set => _Set(ref _ActiveTool, value);
    }

    public bool SnappingEnabled
    {
        get => _SnappingEnabled;
        set => _Set(ref _SnappingEnabled, value);
    }

    public bool SnapToGridSelected
    {
        get => _SnapToGridSelected;
        set => _Set(ref _SnapToGridSelected, value);
    }

    public bool SnapToVertexSelected
    {
        get => _SnapToVertexSelected;
        set => _Set(ref _SnapToVertexSelected, value);
    }

    public bool SnapToEdgeSelected
    {
        get => _SnapToEdgeSelected;
        set => _Set(ref _SnapToEdgeSelected, value);
    }

    public bool SnapToMidpointSelected
    {
        get => _SnapToMidpointSelected;
        set => _Set(ref _SnapToMidpointSelected, value);
    }

    public bool SnapToCenterSelected
    {
        get => _SnapToCenterSelected;
        set => _Set(ref _SnapToCenterSelected, value);
    }

    internal void Update(WorkspaceController? workspaceController)
    {
        ActiveTool = workspaceController?.CurrentTool?.GetType().Name;
    }

    private void _Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        RaisePropertyChanged(propertyName);
    }
}
