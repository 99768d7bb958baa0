using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;

namespace TELVIBEX.Interaction;

/// <summary>
/// What the workspace shows of the 3D models and of the normal 3D marking range.
/// </summary>
public partial class WorkspaceController
{
    ModelDisplayMode _ModelDisplay;
    MarkingRangeVisual _MarkingRangeVisual;

    /// <summary>
    /// Which 3D models are shown (by layer, none, all, or only deep-engraving sources).
    /// </summary>
    public ModelDisplayMode ModelDisplay => _ModelDisplay;

    public void SetModelDisplay(ModelDisplayMode mode)
    {
        if (_ModelDisplay == mode)
            return;
        _ModelDisplay = mode;
        _Raise(nameof(ModelDisplay));
        // Only the visuals of 3D models follow the mode; 2D drawings keep their state.
        foreach (var body in Workspace?.Model?.OfType<Body>() ?? [])
        {
            if (VisualShape.Is3DModelShape(body.Shape) && VisualObjects.Get(body, false) is VisualShape visual)
                visual.RefreshDisplayState();
        }
        Invalidate();
    }

    /// <summary>
    /// Shows the field and calibrated height range of normal 3D marking around the origin; no
    /// field size takes the range away.
    /// </summary>
    public void SetNormalThreeDMarkingRange(double? fieldMm, double? minimumZ, double? maximumZ,
        NormalThreeDMarkingRangeStatus status, bool showForRelief)
    {
        if (IsDisposed)
            return;
        _MarkingRangeVisual ??= new MarkingRangeVisual(this);
        if (fieldMm is not { } field)
            _MarkingRangeVisual.Remove();
        else
            _MarkingRangeVisual.SetRange(new NormalThreeDMarkingRange(field, minimumZ, maximumZ, status, showForRelief));
        Invalidate();
    }
}
