using System.Windows;
using System.Windows.Input;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// One pointer event as the workspace controls see it: the viewport and screen point, the point
/// on the working plane, the modifier keys and clicks, and what the pointer detects under it.
/// Return carries the handler's requests back to the workspace controller.
/// </summary>
public sealed class MouseEventData
{
    /// <summary>
    /// An object found under the pointer: its interactive object, its entity and the picked shape.
    /// </summary>
    public sealed class Element
    {
        public Element(AIS_InteractiveObject? aisObject, InteractiveEntity? entity, TopoDS_Shape? brepShape)
        {
            AisObject = aisObject;
            Entity = entity;
            BrepShape = brepShape;
        }

        public AIS_InteractiveObject? AisObject { get; }
        public InteractiveEntity? Entity { get; }
        public TopoDS_Shape? BrepShape { get; }
    }

    /// <summary>
    /// What the handler asks the workspace controller to do after the event.
    /// </summary>
    public sealed class ReturnOptions
    {
        /// <summary>
        /// Detect again under the pointer, because the handler changed what is displayed.
        /// </summary>
        public bool ForceReDetection { get; set; }

        /// <summary>
        /// Take the hover highlight off.
        /// </summary>
        public bool RemoveHighlighting { get; set; }

        internal void Clear()
        {
            ForceReDetection = false;
            RemoveHighlighting = false;
        }
    }

    public ViewportController? ViewportController { get; private set; }

    public Point ScreenPoint { get; private set; }

    public Pnt PointOnPlane { get; private set; }

    public ModifierKeys ModifierKeys { get; private set; }

    /// <summary>
    /// The click count of a button event (2 for a double click).
    /// </summary>
    public int Clicks { get; internal set; }

    public List<Element> DetectedElements { get; } = new();

    public AIS_InteractiveObject? DetectedAisObject => DetectedElements.Count > 0 ? DetectedElements[0].AisObject : null;

    public InteractiveEntity? DetectedEntity => DetectedElements.Count > 0 ? DetectedElements[0].Entity : null;

    public TopoDS_Shape? DetectedBrepShape => DetectedElements.Count > 0 ? DetectedElements[0].BrepShape : null;

    public ReturnOptions Return { get; } = new();

    /// <summary>
    /// The memo of pointer-to-plane conversions of this event, or null.
    /// </summary>
    internal PointerPlaneProjection? PlaneProjection { get; private set; }

    /// <summary>
    /// Starts a new event: the detected elements, the plane memo and the return requests are
    /// cleared.
    /// </summary>
    public void Set(in ViewportController viewportController, in Point screenPoint, in Pnt pointOnPlane, in ModifierKeys modifierKeys)
    {
        ViewportController = viewportController;
        ScreenPoint = screenPoint;
        PointOnPlane = pointOnPlane;
        ModifierKeys = modifierKeys;
        Clicks = 0;
        DetectedElements.Clear();
        PlaneProjection = null;
        Return.Clear();
    }

    /// <summary>
    /// Keeps pointer-to-plane conversions for this event, taking over the memo given when it is
    /// for the same view and screen point.
    /// </summary>
    internal void BeginPlaneProjection(PointerPlaneProjection? projection)
    {
        PlaneProjection = ViewportController == null
            ? projection
            : PointerPlaneProjection.For(ViewportController, ScreenPoint, projection);
    }

    /// <summary>
    /// Makes the object the only detected element.
    /// </summary>
    public void SetDetectedElement(AIS_InteractiveObject? aisObject, InteractiveEntity? entity, TopoDS_Shape? brepShape)
    {
        DetectedElements.Clear();
        if (aisObject != null || entity != null || brepShape != null)
            DetectedElements.Add(new Element(aisObject, entity, brepShape));
    }
}
