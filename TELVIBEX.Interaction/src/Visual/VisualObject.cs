using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Visual;

/// <summary>
/// Something drawn in the workspace's viewer: the presentation of an entity (VisualShape) or a
/// guide of a tool (hints, markers). It owns one interactive object in the workspace's context.
/// </summary>
public abstract partial class VisualObject
{
    /// <summary>
    /// Raised when a visual replaced its interactive object, so that whoever colours or filters
    /// by object can follow.
    /// </summary>
    public static event Action<VisualObject> AisObjectChanged;

    bool _IsSelectable = true;

    protected VisualObject(WorkspaceController workspaceController, InteractiveEntity entity)
    {
        WorkspaceController = workspaceController;
        Entity = entity;
    }

    public WorkspaceController WorkspaceController { get; }

    /// <summary>
    /// The entity this visual presents, or null for a guide.
    /// </summary>
    public InteractiveEntity Entity { get; }

    public abstract AIS_InteractiveObject AisObject { get; }

    /// <summary>
    /// Whether the pointer may pick the visual. Changing it (de)activates the object's selection.
    /// </summary>
    public virtual bool IsSelectable
    {
        get => _IsSelectable;
        set
        {
            if (_IsSelectable == value)
                return;
            _IsSelectable = value;
            UpdateSelectability();
        }
    }

    /// <summary>
    /// Builds or refreshes the interactive object and shows it.
    /// </summary>
    public abstract void Update();

    /// <summary>
    /// Takes the interactive object out of the viewer.
    /// </summary>
    public virtual void Remove()
    {
        var context = WorkspaceController?.AisContext;
        var obj = AisObject;
        if (context == null || obj == null)
            return;
        context.Remove(obj, false);
    }

    /// <summary>
    /// Moves the presentation by a transformation on top of its geometry (a preview of a move or
    /// rotation); null takes it back.
    /// </summary>
    public virtual void SetLocalTransformation(Trsf? transformation)
    {
        var obj = AisObject;
        if (obj == null)
            return;
        if (transformation.HasValue)
            obj.SetLocalTransformation(transformation.Value);
        else
            obj.ResetTransformation();
        Display(obj);
    }

    /// <summary>
    /// Activates (or deactivates) picking of the given subshape kinds; the whole object when none.
    /// </summary>
    public virtual void SetSelectionModes(bool activate, SubshapeTypes subshapeTypes)
    {
        var context = WorkspaceController?.AisContext;
        var obj = AisObject;
        if (context == null || obj == null)
            return;
        if (!activate)
        {
            context.Deactivate(obj);
            if (IsSelectable)
                context.Activate(obj, 0, false);
            return;
        }
        foreach (var mode in SelectionModesOf(subshapeTypes))
            context.Activate(obj, mode, false);
    }

    /// <summary>
    /// The selection modes of a shape presentation for the subshape kinds (0 is the whole object).
    /// </summary>
    protected static IEnumerable<int> SelectionModesOf(SubshapeTypes subshapeTypes)
    {
        if (subshapeTypes == SubshapeTypes.None)
        {
            yield return 0;
            yield break;
        }
        if (subshapeTypes.HasFlag(SubshapeTypes.Vertex)) yield return AIS_Shape.SelectionMode(TopAbs_ShapeEnum.TopAbs_VERTEX);
        if (subshapeTypes.HasFlag(SubshapeTypes.Edge)) yield return AIS_Shape.SelectionMode(TopAbs_ShapeEnum.TopAbs_EDGE);
        if (subshapeTypes.HasFlag(SubshapeTypes.Wire)) yield return AIS_Shape.SelectionMode(TopAbs_ShapeEnum.TopAbs_WIRE);
        if (subshapeTypes.HasFlag(SubshapeTypes.Face)) yield return AIS_Shape.SelectionMode(TopAbs_ShapeEnum.TopAbs_FACE);
    }

    /// <summary>
    /// Shows the interactive object, or redisplays it when it is already shown; an unselectable
    /// object is deactivated so the pointer passes through it.
    /// </summary>
    protected void Display(AIS_InteractiveObject obj)
    {
        var context = WorkspaceController?.AisContext;
        if (context == null || obj == null)
            return;
        if (context.IsDisplayed(obj))
            context.Redisplay(obj, false);
        else
            context.Display(obj, false);
        if (!IsSelectable)
            context.Deactivate(obj);
    }

    void UpdateSelectability()
    {
        var context = WorkspaceController?.AisContext;
        var obj = AisObject;
        if (context == null || obj == null || !context.IsDisplayed(obj))
            return;
        if (IsSelectable)
            context.Activate(obj, 0, false);
        else
            context.Deactivate(obj);
    }

    protected static void RaiseAisObjectChanged(VisualObject visualObject)
    {
        AisObjectChanged?.Invoke(visualObject);
    }
}
