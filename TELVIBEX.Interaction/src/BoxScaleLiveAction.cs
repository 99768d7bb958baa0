/*
 * Draws and drives an interactive transform frame around a target entity: outline lines and marker
 * handles are built from a local Bnd_Box, a shear pair (SkewX, SkewY) and a Trsf that places the
 * frame in the world. A mouse press picks one gesture: resize along a handle axis, translate from
 * inside the box, rotate by a corner grip, skew by a middle grip, or move the rotation center.
 * Mouse moves report running deltas through the preview events, and the release reports totals
 * through the matching finished events and rebuilds the frame. Clicking inside the box without
 * dragging steps the mode from OBB scale to AABB scale to rotate, and a press inside the box in
 * rotate mode returns to OBB scale. When a ProjectedTextSurface is active, handles and outline are
 * projected onto it and pointer input is unprojected from it, with a cache keyed on every frame
 * input. SetBoxState rebuilds everything, while the during-drag setters only re-apply the
 * transformation to the existing visuals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// Represents a live action that manages an axis-aligned bounding box with interactive handles and controls for
/// real-time transformation in a 2D or 3D view.
/// </summary>
/// <remarks>BoxScaleLiveAction supports interactive manipulation of a bounding box, including scaling, rotation,
/// skewing, and moving its rotation center. The associated box type, operation mode, and transformation can be
/// configured to suit different workflows. The action supports notification of preview and completion events for move,
/// rotate, and skew operations, enabling integration with custom user interfaces and workflows. This class must be
/// instantiated differently for 2D and 3D views, depending on the parameters applied. Handle interaction and bounding
/// box adjustment are performed using mouse input and are subject to user context, workspace configuration, and the
/// current transformation state.</remarks>
public sealed class BoxScaleLiveAction : LiveAction
{
    /// <summary>
    /// Within this class the box type only selects which of two colors the scale-mode frame uses
    /// and forms part of the surface frame cache key. The setter reports every change through
    /// BoxTypeChanged, and a click inside the box steps between the two values.
    /// </summary>
    public enum BoundingBoxType
    {
        OBB,
        AABB
    }
    /// <summary>
    /// Scale shows resize handles at corners, edge midpoints and, for 3D boxes, face centers.
    /// Rotate shows handles 0-3 as rotate grips, handles 4-7 as skew grips when SkewEnabled is
    /// true, and a draggable ball marker at RotationCenter.
    /// </summary>
    public enum OperationMode
    {
        Scale,
        Rotate
    }

    /// <summary>
    /// Payload of Preview and Finished for a resize drag. Direction is the unit vector in box-local
    /// coordinates from the box center toward the grabbed handle, DeltaSum is the distance moved
    /// along the world drag axis since the press, and Delta is the change since the previous event.
    /// </summary>
    public class EventArgs
    {
        public Dir Direction { get; init; }
        public double Delta { get; init; }
        public double DeltaSum { get; init; }
        public MouseEventData MouseEventData { get; init; }
    }

    /// <summary>
    /// Payload of MovePreview and MoveFinished. DeltaSum is the world offset from the press point
    /// and Delta the change since the previous move; for XY boxes the offset is flattened into the
    /// box plane, or for snapped points into the world XY plane.
    /// </summary>
    public class MoveEventArgs
    {
        public Vec Delta { get; init; }
        public Vec DeltaSum { get; init; }
        public MouseEventData MouseEventData { get; init; }
    }

    /// <summary>
    /// Payload of the rotate and skew events. For rotation Delta and DeltaSum are radians wrapped
    /// into -π..π relative to the press; for skew DeltaSum is the shear angle from atan2 of the
    /// axis offset over half the box size. HandleIndex is 0-3 for rotation and 4-7 for skew.
    /// </summary>
    public class RotateEventArgs
    {
        public double Delta { get; init; }
        public double DeltaSum { get; init; }
        public Pnt RotationCenter { get; init; }
        public MouseEventData MouseEventData { get; init; }
        public int HandleIndex { get; init; }
    }

    public delegate void EventHandler(BoxScaleLiveAction sender, EventArgs args);
    public delegate void MoveEventHandler(BoxScaleLiveAction sender, MoveEventArgs args);
    public delegate void RotateEventHandler(BoxScaleLiveAction sender, RotateEventArgs args);
    /// <summary>
    /// Maps a world point onto the preview surface; a false result means the point misses the
    /// surface, and callers then only track the miss.
    /// </summary>
    private delegate bool PreviewProject(Pnt source, out Pnt mapped);

    /// <summary>
    /// Screen-pixel margin by which the frame is drawn outside the box, converted to world units
    /// through the viewport PixelSize; the same margin widens the inside-box hit test and enlarges
    /// the snap acceptance radius.
    /// </summary>
    private const double BoxVisualExpandPixels = 7.0;

    /// <summary>
    /// View controller whose PixelSize changes are watched; kept so Cleanup can unsubscribe from
    /// the same instance.
    /// </summary>
    private ViewportController _ZoomViewCtrl;
    private BoxScaleLiveAction.OperationMode _CurrentMode = OperationMode.Scale;
    private BoxScaleLiveAction.BoundingBoxType _BoxType = BoundingBoxType.OBB;
    private Bnd_Box _Box;
    private double _SkewX;
    private double _SkewY;
    private bool _ForceKeepAspectRatio;
    /// <summary>
    /// Outline segments indexed like _LinePositions: four for XY boxes, twelve otherwise. A null
    /// slot means that line is not shown.
    /// </summary>
    private HintLine[] _Lines;

    /// <summary>
    /// Handle-set inputs last used to build the handles; when any differs from the current state,
    /// _Update removes every handle before rebuilding. The null initial values force a rebuild on
    /// the first update.
    /// </summary>
    private OperationMode? _RenderedHandleMode;
    private bool? _RenderedLockAspectRatio;
    private bool? _RenderedSkewEnabled;
    /// <summary>
    /// Set only inside _FinishGeometryChange while owners are notified; while true, _Update returns
    /// without doing anything.
    /// </summary>
    private bool _DeferFullUpdate;

    /// <summary>
    /// Handle markers indexed like _HandlePositions, eight for XY boxes and twenty-six otherwise;
    /// null entries are hidden, and during a handle drag every entry except the grabbed one is
    /// removed.
    /// </summary>
    private Marker[] _Handles;
    /// <summary>
    /// World-space drag line for resize and skew, set at the press; parameters measured on it drive
    /// Preview sums and skew angles.
    /// </summary>
    private Ax1 _Axis;
    private HintLine _AxisHintLine;
    /// <summary>
    /// Axis parameter of the pointer at the press; resize sums and skew offsets are the current
    /// parameter minus this value.
    /// </summary>
    private double _StartValue;
    private SelectionContext _SelectionContext;
    private Trsf _Transformation;
    private Snap3D _SnapHandler;
    private InteractiveEntity _TargetEntity;
    private readonly bool _IsXY;
    private bool _Is3DEntity;
    private double _LastDelta;
    private double _DeltaSum;
    private Dir _Direction;
    private bool _IsTranslating;
    private Pnt _TranslateStartPoint;
    private Vec _TranslateDeltaSum;
    private Vec _TranslateLastDelta;
    private HintLine _TranslateHintLine;
    /// <summary>
    /// Transformation at the start of the gesture; rotation angles are measured in its frame, and
    /// the self-drawn move and rotate previews are applied on top of it. _Update refreshes it only
    /// while no gesture runs.
    /// </summary>
    private Trsf _StartTransformation;
    private bool _IsRotating;
    private bool _IsSkewing;
    private bool _IsMovingRotationCenter;
    private Pnt _RotationCenter;
    private Marker _RotationCenterHandle;
    private double _RotationStartAngle;
    private double _RotationAngleSum;
    private double _RotationLastDelta;
    private Pnt _RotationCenterMoveStart;
    /// <summary>
    /// True from an Escape cancel until the next press or release; all mouse moves are swallowed
    /// meanwhile and the canceled gesture's selection context is still open.
    /// </summary>
    private bool _PreviewCancelAwaitRelease;
    /// <summary>
    /// World position of the rotation center captured at each press; an Escape cancel converts it
    /// back into box coordinates so a canceled center drag leaves the center where it started.
    /// </summary>
    private Pnt _GestureRotationCenterWorld;
    /// <summary>
    /// Budget of projection calls per artwork preview update; UpdateSurfaceArtworkPreview switches
    /// to frame-only output when it would be exceeded.
    /// </summary>
    private const int MaxArtworkPreviewProjections = 768;
    private SurfaceBoxOutline _SurfaceArtwork;
    private List<ArtworkPreviewSource> _SurfaceArtworkSource;
    private VisualShape _SurfaceArtworkOriginal;
    private bool _SurfaceArtworkWasHidden;
    /// <summary>
    /// Once set, UpdateSurfaceArtworkPreview returns immediately; only _ClearSurfaceArtworkPreview
    /// resets it.
    /// </summary>
    private bool _SurfaceArtworkFrameOnly;
    private Action _SurfaceArtworkCancel;
    /// <summary>
    /// Projection used for surface controls, whoever created it; _OwnedSurfaceProjection holds the
    /// same instance only when this class created it and is responsible for disposing it.
    /// </summary>
    private ProjectedTextSurface _SurfaceProjection;
    private ProjectedTextSurface _OwnedSurfaceProjection;
    private SurfaceBoxOutline _SurfaceOutline;
    private int _SurfaceSegmentCount;
    private double _LastSurfaceAngle;
    /// <summary>
    /// Last surface input point, passed to TryUnproject as a hint and preset from the handle
    /// sources when a handle is grabbed.
    /// </summary>
    private Pnt? _SurfaceInputAnchor;
    /// <summary>
    /// Unprojected world source of each projected handle, indexed like _Handles; null where the
    /// handle has no projection.
    /// </summary>
    private Pnt?[] _SurfaceHandleSources;
    private Pnt? _SurfaceRotationCenterSource;
    private bool _SurfaceMissingHandles;
    /// <summary>
    /// While set, surface input is read from this plane instead of unprojecting the pointer, so the
    /// offset is measured from the press point on one fixed plane.
    /// </summary>
    private Pln? _SurfaceDragPlane;
    private Pnt _SurfaceDragPointerStart;
    private Pnt _SurfaceDragSourceStart;
    private Trsf _SurfaceDragTransformation;
    /// <summary>
    /// -1 marks that no pixel size has been recorded yet.
    /// </summary>
    private double _LastPixelSize = -1.0;
    private bool _SkewEnabled = true;
    /// <summary>
    /// Starts at int.MinValue so it differs from every real value (-1 or a handle index) and the
    /// first _Update rebuilds the handles.
    /// </summary>
    private int _RenderedScaleMoveMode = int.MinValue;
    /// <summary>
    /// Handle grabbed for rotate or skew, -1 when none; _GetSkewedPoint also reads it to choose the
    /// edge-holding shear formula.
    /// </summary>
    private int _RotatingHandleIndex = -1;
    /// <summary>
    /// Projectors for child artwork, keyed by a clone of the model they were built from and
    /// disposed by _ReleaseSurfaceArtworkSources.
    /// </summary>
    private readonly List<(CustomBackingModel, SurfaceMappingProjector)> _SurfaceArtworkProjectors = new();

    /// <summary>
    /// Changing the type rebuilds the frame before BoxTypeChanged is raised; setting the same value
    /// does neither.
    /// </summary>
    public BoundingBoxType BoxType
    {
        get => _BoxType;
        set
        {
            if (_BoxType != value)
            {
                _BoxType = value;
                _Update();
                BoxTypeChanged?.Invoke(this, _BoxType);
            }
        }
    }

    /// <summary>
    /// Private setter; a change rebuilds the frame and raises ModeChanged through _OnModeChanged.
    /// </summary>
    public OperationMode CurrentMode
    {
        get => _CurrentMode;
        private set
        {
            if (_CurrentMode != value)
            {
                _CurrentMode = value;
                _OnModeChanged();
            }
        }
    }

    /// <summary>
    /// Assigning a box, even the same one, recenters RotationCenter on the box and rebuilds the
    /// frame.
    /// </summary>
    public Bnd_Box Box
    {
        get => _Box;
        set
        {
            _Box = value;
            _InitRotationCenter();
            _Update();
        }
    }

    /// <summary>
    /// Full rebuild on every assignment; SetTransformationDuringDrag is the lighter path that only
    /// re-applies the transformation.
    /// </summary>
    public Trsf Transformation
    {
        get => _Transformation;
        set
        {
            _Transformation = value;
            _Update();
        }
    }

    public double SkewX
    {
        get => _SkewX;
        set
        {
            if (_SkewX != value)
            {
                _SkewX = value;
                _Update();
            }
        }
    }

    public double SkewY
    {
        get => _SkewY;
        set
        {
            if (_SkewY != value)
            {
                _SkewY = value;
                _Update();
            }
        }
    }

    public event EventHandler Preview, Finished;
    public event MoveEventHandler MovePreview, MoveFinished;
    public event RotateEventHandler RotatePreview, RotateFinished;
    public event RotateEventHandler SkewPreview, SkewFinished;
    public event Action<BoxScaleLiveAction, OperationMode> ModeChanged;
    public event Action<BoxScaleLiveAction, BoundingBoxType> BoxTypeChanged;

    /// <summary>
    /// Center in box-local coordinates; it is shown and used after applying Transformation. Setting
    /// it only moves the center marker and leaves the rest of the frame as it is.
    /// </summary>
    public Pnt RotationCenter
    {
        get => _RotationCenter;
        set
        {
            _RotationCenter = value;
            _UpdateRotationCenterHandle();
        }
    }

    public bool SkewEnabled
    {
        get => _SkewEnabled;
        set
        {
            if (_SkewEnabled != value)
            {
                _SkewEnabled = value;
                _Update();
            }
        }
    }

    /// <summary>
    /// When true a press inside the box toggles between OBB and AABB instead of starting a
    /// translation, and hovering inside the box never shows the move cursor.
    /// </summary>
    public bool ScaleOnly { get; set; } = false;

    /// <summary>
    /// Locks the aspect ratio even when the target shape does not ask for it; _Update then keeps
    /// only corner handles.
    /// </summary>
    public bool ForceKeepAspectRatio
    {
        get => _ForceKeepAspectRatio;
        set
        {
            if (_ForceKeepAspectRatio != value)
            {
                _ForceKeepAspectRatio = value;
                _Update();
            }
        }
    }

    /// <summary>
    /// Applies all values without change checks and rebuilds once, so no property-setter side
    /// effects such as BoxTypeChanged fire. The rotation center is kept unless resetRotationCenter
    /// is true.
    /// </summary>
    public void SetBoxState(Bnd_Box box, Trsf transformation, double skewX, double skewY, bool resetRotationCenter = false)
    {
        _Box = box;
        _Transformation = transformation;
        _SkewX = skewX;
        _SkewY = skewY;
        if (resetRotationCenter) _InitRotationCenter();
        _Update();
    }

    /// <summary>
    /// Keeps the existing line and handle geometry and only re-applies the new transformation to
    /// it.
    /// </summary>
    public void SetTransformationDuringDrag(Trsf transformation)
    {
        _Transformation = transformation;
        _UpdateTransformOnly();
    }

    /// <summary>
    /// Stores the new box and skew but, like SetTransformationDuringDrag, only re-applies the
    /// transformation to the visuals; line and handle endpoints derived from the box and skew are
    /// recomputed at the next full _Update, while the surface frame is reprojected from the new box
    /// at once.
    /// </summary>
    public void SetBoxStateDuringDrag(Bnd_Box box, Trsf transformation, double skewX, double skewY)
    {
        _Box = box;
        _Transformation = transformation;
        _SkewX = skewX;
        _SkewY = skewY;
        _UpdateTransformOnly();
    }

    /// <summary>
    /// isXY selects the flat variant with four lines and eight handles. Bodies whose shape is not a
    /// Sketch count as 3D entities and are refused while the viewport is locked to a plane.
    /// </summary>
    public BoxScaleLiveAction(bool isXY, InteractiveEntity targetEntity = null)
    {
        _IsXY = isXY;
        _TargetEntity = targetEntity;

        if (_TargetEntity is Body body && body.Shape.ShapeType != ShapeType.Sketch)
        {
            _Is3DEntity = true;
        }
    }

    protected override bool ShouldCancelStart()
    {
        return InteractiveContext.Current.ViewportController.LockedToPlane && _Is3DEntity;
    }

    protected override void OnStart()
    {
        // The lock check is repeated with a null-tolerant access; the frame is built here only if
        // a box was assigned before starting, otherwise the Box setter builds it later.
        if (InteractiveContext.Current.ViewportController?.LockedToPlane == true && _Is3DEntity)
        {
            return;
        }

        base.OnStart();
        // XY boxes use only the first four lines and first eight handles, which all lie on the z =
        // 0 face.
        _Lines = new HintLine[_IsXY ? 4 : _LinePositions.Length];
        _Handles = new Marker[_IsXY ? 8 : _HandlePositions.Length];

        // Any RotationCenter set before starting is replaced by the box center here.
        _InitRotationCenter();

        var viewCtrl = WorkspaceController?.ActiveViewControlller;
        if (viewCtrl != null)
        {
            _ZoomViewCtrl = viewCtrl;
            _LastPixelSize = viewCtrl.PixelSize;
            // Zoom changes reposition the frame so its pixel-based margin is recomputed for the
            // new scale.
            viewCtrl.PropertyChanged += _OnViewportPropertyChanged;
        }

        if (_Box != null)
        {
            _Update();
        }
    }

    protected override void Cleanup()
    {
        // Restores the artwork's hidden state and clears the preview, finish and cancel events so
        // owners receive none of these calls after cleanup.
        _ClearSurfaceArtworkPreview();
        _PreviewCancelAwaitRelease = false;
        PreviewCanceled = null;
        Preview = null;
        Finished = null;
        MovePreview = null;
        MoveFinished = null;
        RotatePreview = null;
        RotateFinished = null;
        SkewPreview = null;
        SkewFinished = null;

        if (_ZoomViewCtrl != null)
        {
            _ZoomViewCtrl.PropertyChanged -= _OnViewportPropertyChanged;
            _ZoomViewCtrl = null;
        }

        _ClearSurfaceLines();
        // Only the owned projection is disposed; an externally supplied one is merely forgotten.
        _OwnedSurfaceProjection?.Dispose();
        _OwnedSurfaceProjection = null;
        _SurfaceProjection = null;
        _SurfaceDragPlane = null;

        _Lines = null;
        _Handles = null;
        _RotationCenterHandle = null;
        base.Cleanup();
        _SelectionContext = null;
    }

    /// <summary>
    /// Places the center at the box middle in X and Y; XY boxes use Z = 0 instead of the
    /// mid-height. For min (0,0,2) and max (10,4,6) this gives (5,2,0) for XY boxes and (5,2,4)
    /// otherwise. Without a box the center falls back to the origin.
    /// </summary>
    private void _InitRotationCenter()
    {
        if (_Box != null)
        {
            var min = _Box.CornerMin();
            var max = _Box.CornerMax();
            _RotationCenter = new Pnt((min.X + max.X) / 2.0, (min.Y + max.Y) / 2.0, _IsXY ? 0 : (min.Z + max.Z) / 2.0);
        }
        else
        {
            _RotationCenter = Pnt.Origin;
        }
    }

    /// <summary>
    /// Edges of the unit cube in normalized box coordinates, later scaled and sheared by
    /// _GetSkewedPoint. The first four form the z = 0 rectangle, the only ones XY boxes and the
    /// surface outline use.
    /// </summary>
    private readonly (XYZ, XYZ)[] _LinePositions = new[]
    {
        (new XYZ(0, 0, 0), new XYZ(1, 0, 0)), (new XYZ(1, 0, 0), new XYZ(1, 1, 0)), (new XYZ(0, 0, 0), new XYZ(0, 1, 0)), (new XYZ(0, 1, 0), new XYZ(1, 1, 0)),
        (new XYZ(0, 0, 0), new XYZ(0, 0, 1)), (new XYZ(1, 0, 0), new XYZ(1, 0, 1)), (new XYZ(0, 1, 0), new XYZ(0, 1, 1)), (new XYZ(0, 0, 1), new XYZ(1, 0, 1)),
        (new XYZ(0, 0, 1), new XYZ(0, 1, 1)), (new XYZ(1, 1, 0), new XYZ(1, 1, 1)), (new XYZ(0, 1, 1), new XYZ(1, 1, 1)), (new XYZ(1, 0, 1), new XYZ(1, 1, 1))
    };

    /// <summary>
    /// Normalized handle positions: 0-3 are z = 0 corners, 4-7 z = 0 edge midpoints in the order
    /// bottom, left, top, right, 8-11 top corners, 12-15 vertical edge midpoints, 16-19 top edge
    /// midpoints and 20-25 face centers. Rotate mode reuses 0-3 as rotate grips and 4-7 as skew
    /// grips.
    /// </summary>
    private readonly XYZ[] _HandlePositions = new[]
    {
        new XYZ(0, 0, 0), new XYZ(1, 0, 0), new XYZ(1, 1, 0), new XYZ(0, 1, 0),
        new XYZ(0.5, 0, 0), new XYZ(0, 0.5, 0), new XYZ(0.5, 1, 0), new XYZ(1, 0.5, 0),
        new XYZ(0, 0, 1), new XYZ(1, 0, 1), new XYZ(0, 1, 1), new XYZ(1, 1, 1),
        new XYZ(0, 0, 0.5), new XYZ(1, 0, 0.5), new XYZ(0, 1, 0.5), new XYZ(1, 1, 0.5),
        new XYZ(0.5, 0, 1), new XYZ(0, 0.5, 1), new XYZ(0.5, 1, 1), new XYZ(1, 0.5, 1),
        new XYZ(0.5, 0.5, 0), new XYZ(0, 0.5, 0.5), new XYZ(0.5, 0, 0.5), new XYZ(0.5, 0.5, 1),
        new XYZ(1.0, 0.5, 0.5), new XYZ(0.5, 1.0, 0.5)
    };

    /// <summary>
    /// Index of the handle grabbed for a resize, -1 when no resize runs.
    /// </summary>
    private int _MoveMode = -1;
    private static readonly Color _ObbColor = new(1.0f, 0.231f, 0.188f);
    private static readonly Color _AabbColor = new(0.204f, 0.780f, 0.349f);
    private static readonly Color _RotateColor = new(0.400f, 0.443f, 0.502f);
    
    /// <summary>
    /// Decides whether a press or hover on another, unselected entity belongs to the base class as
    /// a selection. Nothing detected, no selection or an already selected hit keeps the event here.
    /// The one exception is an XY Shape2D target with a PathCurve or Group2D under the pointer in
    /// normal 3D mode with an unlocked viewport, which defers only when a modifier key is held; a
    /// locked or unknown lock state always defers.
    /// </summary>
    private bool _ShouldDeferToSelection(MouseEventData data)
    {
        var detectedEntity = data.DetectedEntity;

        if (detectedEntity == null ||
            WorkspaceController?.Selection == null ||
            WorkspaceController.Selection.SelectedEntities.Contains(detectedEntity))
        {
            return false;
        }
        
        bool isSelectable = _IsXY && _TargetEntity is Body { Shape: Shape2D } &&
            detectedEntity is Body { Shape: PathCurve or Group2D };
        
        if (isSelectable && WorkspaceController.IsNormalThreeDModeActive)
        {
            if (data.ViewportController?.LockedToPlane == false)
            {
                return (data.ModifierKeys != ModifierKeys.None);
            }
        }

        return true;
    }

    /// <summary>
    /// True while any gesture owns the pointer; a canceled gesture awaiting release no longer
    /// counts.
    /// </summary>
    internal override bool HasActivePointerDrag => IsActive && !CleanedUp &&
        !_PreviewCancelAwaitRelease && (_MoveMode >= 0 || _IsTranslating ||
            _IsRotating || _IsSkewing || _IsMovingRotationCenter);

    /// <summary>
    /// A planar translation needs an XY box without surface controls, in a viewport locked to a
    /// plane and outside normal 3D mode.
    /// </summary>
    internal override bool HasPlanarTranslationGesture =>
        HasActivePointerDrag && _IsTranslating && _IsXY && !_UseSurfaceControls &&
        (WorkspaceController?.ActiveViewControlller?.LockedToPlane ?? false) &&
        !WorkspaceController.IsNormalThreeDModeActive;

    /// <summary>
    /// Starts at most one gesture per press, checking in order: the rotation center marker and the
    /// rotate and skew grips in rotate mode, resize handles in scale mode, then the box interior
    /// for translation or mode toggling. Presses not claimed go to the base class.
    /// </summary>
    public override bool OnMouseDown(MouseEventData data)
    {
        // A press ends an Escape cancellation: continue below only for a
        // new gesture started after that release.
        if (_PreviewCancelAwaitRelease)
        {
            _CloseCanceledPointerContext();
            if (!IsActive || CleanedUp) return true;
        }

        // Captured before anything can change the transformation, so Escape can restore the center
        // to its press-time position.
        if (_Box != null)
        {
            _GestureRotationCenterWorld =
                _RotationCenter.Transformed(_Transformation);
        }

        // Anchor and drag plane from the previous gesture are dropped; _DetectHandle and
        // _BeginSurfaceDrag set fresh ones.
        _SurfaceInputAnchor = null;
        _SurfaceDragPlane = null;
        if (_CurrentMode == OperationMode.Rotate)
        {
            // The center marker is checked before the other handles. Its unprojected source
            // becomes the anchor, so the surface drag starts from the center rather than from the
            // raw pointer.
            if (_RotationCenterHandle != null && Equals(data.DetectedAisObject, _RotationCenterHandle.AisObject))
            {
                _SurfaceInputAnchor = _SurfaceRotationCenterSource;
                // When surface controls are active and the drag cannot begin, the press is
                // consumed and no gesture starts; the same rule applies to the grabs below.
                if (!_BeginSurfaceDrag(data))
                {
                    return true;
                }
                _SelectionContext = OpenSelectionContext();
                _IsMovingRotationCenter = true;
                // Center drags work in world space; OnMouseMove converts each new position back
                // into box coordinates.
                _RotationCenterMoveStart = _RotationCenter.Transformed(_Transformation);
                _TranslateDeltaSum = TELVIBEX.Occt.Vec.Zero;

                _SetInteractionCursor(Cursors.Move);

                WorkspaceController.Invalidate();
                return true;
            }

            // _DetectHandle also sets _Axis, _Direction and the surface anchor as side effects,
            // which the skew branch then partly overrides.
            int rotateHandleIndex = _DetectHandle(data);
            if (rotateHandleIndex >= 0 && !_BeginSurfaceDrag(data)) return true;
            if (rotateHandleIndex >= 0)
            {
                if (rotateHandleIndex < 4)
                {
                    _SelectionContext = OpenSelectionContext();
                    _IsRotating = true;
                    _RotatingHandleIndex = rotateHandleIndex;
                    _RotationAngleSum = 0;
                    _RotationLastDelta = 0;
                    // Start angle of the pointer around the center; OnMouseMove reports angles
                    // relative to it.
                    _RotationStartAngle = _CalculateAngle(data);

                    // The grabbed handle stays visible but not pickable, and every other handle is
                    // removed until _Update recreates them after the release.
                    _Handles[rotateHandleIndex].IsSelectable = false;
                    _Handles[rotateHandleIndex].IsSelected = true;
                    for (int i = 0; i < _Handles.Length; i++)
                    {
                        if (i != rotateHandleIndex && _Handles[i] != null)
                        {
                            Remove(_Handles[i]);
                            _Handles[i] = null;
                        }
                    }

                    _SetInteractionCursor(Cursors.Rotate);

                    WorkspaceController.Invalidate();
                    return true;
                }
                else if (rotateHandleIndex >= 4 && rotateHandleIndex < 8)
                {
                    _SelectionContext = OpenSelectionContext();
                    _IsSkewing = true;
                    _RotatingHandleIndex = rotateHandleIndex;
                    _RotationAngleSum = 0;
                    _RotationLastDelta = 0;

                    var min = _Box.CornerMin();
                    var max = _Box.CornerMax();
                    var vec = new Vec(min, max);
                    var extent = (vec).ToXYZ();
                    // _IsSkewing and _RotatingHandleIndex are already set, so _GetSkewedPoint uses
                    // its single-edge formula for this handle.
                    var pos = _GetSkewedPoint(_HandlePositions[rotateHandleIndex], min, extent);
                    var worldPos = pos.Transformed(_Transformation);

                    if (rotateHandleIndex == 4 || rotateHandleIndex == 6)
                        _Direction = new Dir(1.0, 0.0, 0.0);
                    
                    else _Direction = new Dir(0.0, 1.0, 0.0);
                    
                    _Direction = _Direction.Transformed(_Transformation);
                    _Axis = new Ax1(worldPos, _Direction);
                    _BeginSurfaceDrag(data, true);
                    // If the pointer cannot be mapped onto the axis the start value falls back to
                    // 0.
                    _StartValue = _ProcessMouseInput(data) ?? 0;
                    _DeltaSum = 0.0;
                    _Handles[rotateHandleIndex].IsSelectable = false;
                    _Handles[rotateHandleIndex].IsSelected = true;
                    for (int i = 0; i < _Handles.Length; i++)
                    {
                        if (i != rotateHandleIndex && _Handles[i] != null)
                        {
                            Remove(_Handles[i]);
                            _Handles[i] = null;
                        }
                    }
                    _SetInteractionCursor(Cursors.Move);

                    WorkspaceController.Invalidate();
                    return true;
                }
            }
            // Ctrl-clicks and presses meant for selecting another entity go to the base class.
            if ((data.ModifierKeys & ModifierKeys.Control) != 0)
                return base.OnMouseDown(data);

            if (_ShouldDeferToSelection(data))
                return base.OnMouseDown(data);

            // In rotate mode a press inside the box switches straight back to OBB scale mode; no
            // surface drag or translation is started.
            if (_DetectInsideBox(data, out _))
            {
                CurrentMode = OperationMode.Scale;
                BoxType = BoundingBoxType.OBB;
                return true;
            }

            return base.OnMouseDown(data);
        }

        // Scale mode: a handle hit starts a resize along that handle's axis.
        _MoveMode = _DetectHandle(data);
        // alongAxis makes the surface drag plane contain the resize axis while facing the camera;
        // if the drag cannot begin the grab is dropped.
        if (_MoveMode >= 0 && !_BeginSurfaceDrag(data, true)) { _MoveMode = -1; return true; }
        
        if (_MoveMode >= 0)
        {
            _SelectionContext = OpenSelectionContext();
            var viewContext = InteractiveContext.Current;
            // A plane-locked viewport is deactivated and refreshed before the resize begins.
            if (viewContext.ViewportController.LockedToPlane)
            {
                ViewportCommands.ForceDeactivateAndRefresh(viewContext);
            }
            _Handles[_MoveMode].IsSelectable = false;
            _Handles[_MoveMode].IsSelected = true;
            for (int i = 0; i < _Handles.Length; i++)
            {
                if (i != _MoveMode)
                {
                    Remove(_Handles[i]);
                    _Handles[i] = null;
                }
            }

            // _StartValue is the axis parameter at the press, so the first Preview reports a sum
            // near 0.
            _StartValue = _ProcessMouseInput(data) ?? 0;
            _DeltaSum = 0.0;

            // Dashed guide along the resize axis, removed on release or Escape.
            _AxisHintLine = new HintLine(WorkspaceController, HintStyle.ThinDashed);
            _AxisHintLine.Set(_Axis);
            Add(_AxisHintLine);

            // Snapping to vertices, edges and faces applies only when a target entity is set.
            if (_TargetEntity != null)
            {
                _SnapHandler = SetSnapHandler(new Snap3D());
                _SnapHandler.SupportedModes = SnapModes.Vertex | SnapModes.Edge | SnapModes.Face;
            }

            _SetInteractionCursor(_GetStretchCursor(_MoveMode));

            WorkspaceController.Invalidate();
            return true;
        }

        if ((data.ModifierKeys & ModifierKeys.Control) != 0)
            return base.OnMouseDown(data);

        if (_ShouldDeferToSelection(data))
            return base.OnMouseDown(data);

        // With ScaleOnly a click inside the box toggles OBB and AABB immediately; ForceReDetection
        // makes the viewport pick up the rebuilt handles.
        if (ScaleOnly)
        {
            if (_DetectInsideBox(data, out _))
            {
                BoxType = BoxType == BoundingBoxType.AABB ? BoundingBoxType.OBB : BoundingBoxType.AABB;
                data.Return.ForceReDetection = true;
                return true;
            }
            return base.OnMouseDown(data);
        }

        // Translation start: clickPoint is the world point under the pointer on the box plane, or
        // the surface input point with surface controls.
        if (_DetectInsideBox(data, out Pnt clickPoint))
        {
            if (!_BeginSurfaceDrag(data)) return true;
            _SelectionContext = OpenSelectionContext();
            _IsTranslating = true;
            _TranslateStartPoint = clickPoint;
            _TranslateDeltaSum = TELVIBEX.Occt.Vec.Zero;
            _TranslateLastDelta = TELVIBEX.Occt.Vec.Zero;
            // _UpdateLinesPosition applies the move on top of this snapshot.
            _StartTransformation = _Transformation;

            _TranslateHintLine = new HintLine(WorkspaceController, HintStyle.ThinDashed);
            Pnt dragSurfacePoint;
            // With surface controls the hint line starts at the projected point on the surface; if
            // projection fails it starts at the source point.
            if (_UseSurfaceControls && _SurfaceProjection.TryProject(
                    _TranslateStartPoint, out dragSurfacePoint))
            {
                _TranslateHintLine.Set(dragSurfacePoint, dragSurfacePoint);
            }
            else
            {
                _TranslateHintLine.Set(_TranslateStartPoint, _TranslateStartPoint);
            }
            Add(_TranslateHintLine);

            if (_TargetEntity != null)
            {
                _SnapHandler = SetSnapHandler(new Snap3D());
                _SnapHandler.SupportedModes = SnapModes.Vertex | SnapModes.Edge | SnapModes.Face;
            }

            _SetInteractionCursor(Cursors.Move);

            WorkspaceController.Invalidate();
            return true;
        }

        return base.OnMouseDown(data);
    }

    /// <summary>
    /// Closes the selection context of a gesture that was canceled while the
    /// pointer button was still down.
    /// </summary>
    private void _CloseCanceledPointerContext()
    {
        _PreviewCancelAwaitRelease = false;
        // The field is cleared before closing, so a later press or release finds no open context.
        var context = _SelectionContext;
        _SelectionContext = null;
        if (context != null) CloseSelectionContext(context);
    }

    /// <summary>
    /// Routes the move to whichever gesture is running, in a fixed priority order; every gesture
    /// branch consumes the move except a resize whose pointer cannot be mapped.
    /// </summary>
    public override bool OnMouseMove(MouseEventData data)
    {
        // After an Escape cancel every move is swallowed until the button is released.
        if (_PreviewCancelAwaitRelease) return true;

        if (_IsMovingRotationCenter)
        {
            // The offset is measured in world space from the center's position at the press and
            // then mapped back into box coordinates through the current transformation.
            var vec = _ProcessMoveInput(data, _RotationCenterMoveStart);
            if (vec.HasValue)
            {
                _TranslateDeltaSum = vec.Value;

                var newPosWorld = _RotationCenterMoveStart.Translated(_TranslateDeltaSum);

                _RotationCenter = newPosWorld.Transformed(_Transformation.Inverted());
                _UpdateRotationCenterHandle();
            }
            return true;
        }

        // Rotation: the raw angle difference is wrapped into -π..π. For a start angle of 2.967 rad
        // and a current angle of -2.967 rad the raw delta -5.934 becomes 0.349 rad, so crossing
        // the ±π seam does not flip the rotation.
        if (_IsRotating)
        {
            var currentAngle = _CalculateAngle(data);
            var delta = currentAngle - _RotationStartAngle;

            while (delta > Math.PI) delta -= 2 * Math.PI;
            while (delta < -Math.PI) delta += 2 * Math.PI;

            // Delta is the change since the previous event, DeltaSum the total since the press.
            _RotationLastDelta = delta - _RotationAngleSum;
            _RotationAngleSum = delta;

            // The frame rotates itself only when no RotatePreview handler is attached.
            if (RotatePreview == null)
            {
                _UpdateLinesRotation(_RotationAngleSum);
            }
            var eventArgs = new RotateEventArgs() { Delta = _RotationLastDelta, DeltaSum = _RotationAngleSum, RotationCenter = _RotationCenter, MouseEventData = data, HandleIndex = _RotatingHandleIndex };
            RotatePreview?.Invoke(this, eventArgs);

            return true;
        }

        // Skew: the pointer's offset along the axis becomes an angle through atan2 over half the
        // box size across the dragged edge. For a box 10 high and an offset of 5 on the bottom
        // handle, atan2(5, 5) gives π/4; the top handle gives -π/4 because moving the opposite
        // edge shears the other way.
        if (_IsSkewing)
        {
            var point = _ProcessMouseInput(data);
            if (point != null)
            {
                var delta = point.Value - _StartValue;
                double angle = 0.0;

                var min = _Box.CornerMin();
                var max = _Box.CornerMax();
                double distance = 0;
                double sign = 1.0;

                if (_RotatingHandleIndex == 4) // Bottom-middle (Shear X)
                {
                    distance = (max.Y - min.Y) * 0.5;
                    sign = 1.0;
                }
                else if (_RotatingHandleIndex == 6) // Top-middle (Shear X)
                {
                    distance = (max.Y - min.Y) * 0.5;
                    sign = -1.0;
                }
                else if (_RotatingHandleIndex == 5) // Left-middle (Shear Y)
                {
                    distance = (max.X - min.X) * 0.5;
                    sign = -1.0;
                }
                else if (_RotatingHandleIndex == 7) // Right-middle (Shear Y)
                {
                    distance = (max.X - min.X) * 0.5;
                    sign = 1.0;
                }

                // A box with no extent across the dragged edge produces no skew event.
                if (distance > 1e-6)
                {
                    var currentAngle = Math.Atan2(delta, distance) * sign;
                    _RotationLastDelta = currentAngle - _RotationAngleSum;
                    _RotationAngleSum = currentAngle;

                    var eventArgs = new RotateEventArgs() { Delta = _RotationLastDelta, DeltaSum = _RotationAngleSum, RotationCenter = _RotationCenter, MouseEventData = data, HandleIndex = _RotatingHandleIndex };
                    SkewPreview?.Invoke(this, eventArgs);
                }
            }
            return true;
        }

        // Translation: DeltaSum is the offset from the press point and Delta the change since the
        // last event; a previous sum of (2,0,0) and a new offset of (5,1,0) give Delta (3,1,0).
        // While the sum is still zero the whole offset counts as Delta.
        if (_IsTranslating)
        {
            var vec = _ProcessMoveInput(data, _TranslateStartPoint);
            if (vec.HasValue)
            {
                _TranslateLastDelta = !_TranslateDeltaSum.IsEqual(TELVIBEX.Occt.Vec.Zero, 1e-10, 1e-10) ? new TELVIBEX.Occt.Vec(vec.Value.X - _TranslateDeltaSum.X, vec.Value.Y - _TranslateDeltaSum.Y, vec.Value.Z - _TranslateDeltaSum.Z) : vec.Value;
                _TranslateDeltaSum = vec.Value;

                Pnt previewStart, previewEnd;
                // With surface controls the hint line is updated only when both ends project onto
                // the surface; otherwise it keeps its last position.
                if (_UseSurfaceControls &&
                    _SurfaceProjection.TryProject(
                        _TranslateStartPoint, out previewStart) &&
                    _SurfaceProjection.TryProject(
                        _TranslateStartPoint.Translated(_TranslateDeltaSum),
                        out previewEnd))
                {
                    _TranslateHintLine?.Set(previewStart, previewEnd);
                }
                else if (!_UseSurfaceControls)
                {
                    _TranslateHintLine?.Set(_TranslateStartPoint,
                        _TranslateStartPoint.Translated(_TranslateDeltaSum));
                }

                // The frame moves itself only when no MovePreview handler is attached.
                if (MovePreview == null)
                {
                    _UpdateLinesPosition(_TranslateDeltaSum);
                }
                var eventArgs = new MoveEventArgs() { Delta = _TranslateLastDelta, DeltaSum = _TranslateDeltaSum, MouseEventData = data };
                MovePreview?.Invoke(this, eventArgs);
            }
            return true;
        }

        // Resize: returns false without an event when the pointer cannot be mapped onto the axis.
        // With a start value of 12, a current parameter of 15 and a previous sum of 2, the sum
        // becomes 3 and Delta 1.
        if (_MoveMode >= 0)
        {
            var point = _ProcessMouseInput(data);
            if (!point.HasValue)
            {
                return false;
            }
            var sum = point.Value - _StartValue;
            _LastDelta = sum - _DeltaSum;
            _DeltaSum = sum;
            var eventArgs = new EventArgs() { Direction = _Direction, Delta = _LastDelta, DeltaSum = _DeltaSum, MouseEventData = data };
            Preview?.Invoke(this, eventArgs);
            return true;
        }
        // No gesture is running, so only the hover cursor is updated.
        _UpdateHoverCursor(data);
        return base.OnMouseMove(data);
    }

    /// <summary>
    /// Ends the running gesture, makes its handle pickable again and reports the totals through the
    /// matching finished event via _FinishGeometryChange.
    /// </summary>
    public override bool OnMouseUp(MouseEventData data)
    {
        // Any artwork preview ends with the release, whatever gesture was running.
        _ClearSurfaceArtworkPreview();
        // The release that follows an Escape closes the canceled gesture's selection context and
        // ends the cancel state.
        if (_PreviewCancelAwaitRelease)
        {
            _CloseCanceledPointerContext();
            data.Return.ForceReDetection = true;
            return true;
        }

        _SurfaceDragPlane = null;
        // Releasing the rotation center rebuilds the frame and invalidates camera picking; no
        // event is raised for the new center, which is available through RotationCenter.
        if (_IsMovingRotationCenter)
        {
            _IsMovingRotationCenter = false;
            CloseSelectionContext(_SelectionContext);

            _SetInteractionCursor(null);

            _Update();
            WorkspaceController.InvalidateCameraPicking();
            data.Return.ForceReDetection = true;
            return true;
        }

        if (_IsRotating || _IsSkewing)
        {
            // Captured before the flags and index are reset because the finish event needs them.
            bool wasSkewing = _IsSkewing;
            int rotatingHandle = _RotatingHandleIndex;
            _IsRotating = false;
            _IsSkewing = false;
            CloseSelectionContext(_SelectionContext);
            
            // The handle slot may already be null, so both bounds and null are checked.
            if (_RotatingHandleIndex >= 0 && _RotatingHandleIndex < _Handles.Length && _Handles[_RotatingHandleIndex] != null)
            {
                _Handles[_RotatingHandleIndex].IsSelected = false;
                _Handles[_RotatingHandleIndex].IsSelectable = true;
            }
            _RotatingHandleIndex = -1;
            _SetInteractionCursor(null);
            RotateEventArgs eventArgs = new() { Delta = _RotationLastDelta, DeltaSum = _RotationAngleSum, RotationCenter = _RotationCenter, MouseEventData = data, HandleIndex = rotatingHandle };
            _FinishGeometryChange(() =>
            {
                if (wasSkewing) SkewFinished?.Invoke(this, eventArgs);
                else RotateFinished?.Invoke(this, eventArgs);
            });
            data.Return.ForceReDetection = true;
            return true;
        }

        if (_IsTranslating)
        {
            _IsTranslating = false;
            CloseSelectionContext(_SelectionContext);
            RemoveSnapHandler();
            _SnapHandler = null;
            Remove(_TranslateHintLine);
            _TranslateHintLine = null;

            _SetInteractionCursor(null);

            // A release with no movement (under 1e-6) cycles the mode: OBB scale to AABB scale,
            // AABB scale to rotate, rotate back to OBB scale. No MoveFinished is raised in that
            // case.
            if (_TranslateDeltaSum.IsEqual(TELVIBEX.Occt.Vec.Zero, 1e-6, 1e-6))
            {
                if (_CurrentMode == OperationMode.Scale)
                {
                    if (_BoxType == BoundingBoxType.OBB)
                        BoxType = BoundingBoxType.AABB;
                    else
                        CurrentMode = OperationMode.Rotate;
                }
                else
                {
                    CurrentMode = OperationMode.Scale;
                    BoxType = BoundingBoxType.OBB;
                }
                // _Lines is null before OnStart and after Cleanup, so the rebuild is skipped then.
                if (_Lines != null)
                {
                    _Update();
                }
                data.Return.ForceReDetection = true;
                return true;
            }
            MoveEventArgs eventArgs = new() { Delta = _TranslateLastDelta, DeltaSum = _TranslateDeltaSum, MouseEventData = data };
            _FinishGeometryChange(() => MoveFinished?.Invoke(this,eventArgs));
            data.Return.ForceReDetection = true;
            return true;
        }

        // Resize release: the grabbed handle becomes pickable again before the owner is told the
        // total distance.
        if (_MoveMode >= 0)
        {
            CloseSelectionContext(_SelectionContext);
            RemoveSnapHandler();
            _SnapHandler = null;

            if (_Handles[_MoveMode] != null)
            {
                _Handles[_MoveMode].IsSelected = false;
                _Handles[_MoveMode].IsSelectable = true;
            }
            _MoveMode = -1;

            _SetInteractionCursor(null);

            Remove(_AxisHintLine);

            EventArgs eventArgs = new() { Direction = _Direction, Delta = _LastDelta, DeltaSum = _DeltaSum, MouseEventData = data };
            _FinishGeometryChange(() => Finished?.Invoke(this, eventArgs));
            data.Return.ForceReDetection = true;
            return true;
        }

        return base.OnMouseUp(data);
    }

    /// <summary>
    /// Notifies the owner of a finished gesture, then rebuilds the frame once and refreshes the
    /// viewport. A nested call made while an outer call is deferring only notifies; the outer call
    /// restores the flag in its finally block and does the rebuild itself.
    /// </summary>
    private void _FinishGeometryChange(Action notifyOwner)
    {
        bool wasDeferring = _DeferFullUpdate;
        // On a plane-locked XY view without a surface projection the full
        // rebuild is skipped while the owner is notified.
        _DeferFullUpdate = _DeferFullUpdate ||
            (_IsXY && _SurfaceProjection == null &&
             WorkspaceController?.ActiveViewControlller?.LockedToPlane == true);
        try
        {
            notifyOwner();
        }
        finally
        {
            _DeferFullUpdate = wasDeferring;
        }
        if (wasDeferring) return;
        if (_Lines != null)
        {
            _Update();
        }
        _RefreshOwnerAfterFinish();
    }

    /// <summary>
    /// Refreshes only when the current interactive context belongs to this action's workspace;
    /// another workspace is left alone.
    /// </summary>
    private void _RefreshOwnerAfterFinish()
    {
        var context = InteractiveContext.Current;
        if (context?.WorkspaceController != WorkspaceController) return;
        ViewportCommands.ForceDeactivateAndRefresh(context);
    }

    /// <summary>
    /// Chooses the hover cursor using the same rules as OnMouseDown: the center marker and skew
    /// grips show Move, rotate grips show Rotate, resize handles show a stretch cursor matching
    /// their on-screen direction, and the box interior shows Move only where a press would start a
    /// translation. Anything else clears the cursor.
    /// </summary>
    private void _UpdateHoverCursor(MouseEventData data)
    {
        System.Windows.Input.Cursor cursor = null;
        if (_Box != null && IsActive)
        {
            if (_CurrentMode == OperationMode.Rotate &&
                _RotationCenterHandle != null &&
                Equals(data.DetectedAisObject, _RotationCenterHandle.AisObject))
            {
                cursor = Cursors.Move;
            }
            else
            {
                int detectedHandle = _GetDetectedHandleIndex(data);
                if (detectedHandle >= 0)
                {
                    cursor = _CurrentMode == OperationMode.Rotate
                        ? (detectedHandle < 4 ? Cursors.Rotate : Cursors.Move)
                        : _GetStretchCursor(detectedHandle);
                }
                else if (_CurrentMode == OperationMode.Scale &&
                    !ScaleOnly &&
                    (data.ModifierKeys & ModifierKeys.Control) == 0 &&
                    !_ShouldDeferToSelection(data) &&
                    _DetectInsideBox(data, out _))
                {
                    cursor = Cursors.Move;
                }
            }
        }
        _SetInteractionCursor(cursor);
    }

    private void _SetInteractionCursor(System.Windows.Input.Cursor cursor)
    {
        SetCursor(cursor);
    }

    /// <summary>
    /// Picks a stretch cursor from the on-screen vector between box center and handle. For corners
    /// the sign of dx·dy decides: (40, -30) gives -1200 and StretchNESW. For edge handles the
    /// larger component decides: (5, 40) gives StretchNS. The product is taken in long so it cannot
    /// overflow int. Without a usable screen vector a fixed table by index is used.
    /// </summary>
    private System.Windows.Input.Cursor _GetStretchCursor(int handleIndex)
    {
        if (handleIndex < 0 || handleIndex >= _HandlePositions.Length)
        {
            return Cursors.StretchNWSE;
        }

        if (_TryGetHandleScreenVector(handleIndex, out int dx, out int dy))
        {
            if (handleIndex < 4)
            {
                return (long)dx * dy < 0L ? Cursors.StretchNESW : Cursors.StretchNWSE;
            }

            return Math.Abs(dx) < Math.Abs(dy) ? Cursors.StretchNS : Cursors.StretchWE;
        }

        return handleIndex switch
        {
            0 or 2 => Cursors.StretchNESW,
            1 or 3 => Cursors.StretchNWSE,
            4 or 6 => Cursors.StretchNS,
            5 or 7 => Cursors.StretchWE,
            _ => Cursors.StretchNWSE
        };
    }

    /// <summary>
    /// Projects the sheared box center (0.5, 0.5, 0.5) and the handle into screen pixels through
    /// the current transformation. Fails without a box or view, when either point cannot be mapped
    /// to the screen, or when both land on the same pixel.
    /// </summary>
    private bool _TryGetHandleScreenVector(int handleIndex, out int dx, out int dy)
    {
        dx = 0;
        dy = 0;

        if (_Box == null || WorkspaceController?.ActiveViewControlller == null)
        {
            return false;
        }

        var min = _Box.CornerMin();
        var extent = new Vec(min, _Box.CornerMax()).ToXYZ();

        var centerPos = _GetSkewedPoint(new XYZ(0.5, 0.5, 0.5), min, extent);
        var handlePos = _GetSkewedPoint(_HandlePositions[handleIndex], min, extent);

        var centerWorld = centerPos.Transformed(_Transformation);
        var handleWorld = handlePos.Transformed(_Transformation);

        var viewCtrl = WorkspaceController.ActiveViewControlller;
        if (!viewCtrl.PointToScreen(centerWorld, out int cx, out int cy) ||
            !viewCtrl.PointToScreen(handleWorld, out int hx, out int hy))
        {
            return false;
        }

        dx = hx - cx;
        dy = hy - cy;
        return dx != 0 || dy != 0;
    }

    /// <summary>
    /// Matches the detected AIS object by identity against the live handles; null slots never
    /// match.
    /// </summary>
    private int _GetDetectedHandleIndex(MouseEventData data)
    {
        if (data.DetectedAisObject == null || _Handles == null)
        {
            return -1;
        }

        for (int i = 0; i < _Handles.Length; i++)
        {
            if (Equals(data.DetectedAisObject, _Handles[i]?.AisObject))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the grabbed handle index and, as side effects, sets the world drag axis, the local
    /// direction reported in EventArgs and, with surface controls, the input anchor. For min
    /// (0,0,0), max (10,4,0), no shear and handle 1: the handle sits at (10,0,0) and the center at
    /// (5,2,0), so the axis points along (5,-2,0) and _Direction is (0.928,-0.371,0).
    /// </summary>
    private int _DetectHandle(MouseEventData data)
    {
        int detectedHandle = _GetDetectedHandleIndex(data);
        if (detectedHandle < 0)
            return -1;
        if (_UseSurfaceControls && _SurfaceHandleSources != null)
            _SurfaceInputAnchor = _SurfaceHandleSources[detectedHandle];

        int i = detectedHandle;
        {
            var min = _Box.CornerMin();
            var vec = new Vec(min, _Box.CornerMax());
            var extent = vec.ToXYZ();
            var candidatePos = _HandlePositions[i];

            // Calculate skewed corners and their local U, V, P axes lengths:
            var O = _GetSkewedPoint(new XYZ(0, 0, 0), min, extent);
            var Ux = _GetSkewedPoint(new XYZ(1, 0, 0), min, extent);
            var Uy = _GetSkewedPoint(new XYZ(0, 1, 0), min, extent);
            var Up = _GetSkewedPoint(new XYZ(0, 0, 1), min, extent);

            // Edge lengths of the sheared box; they scale the local direction so it follows the
            // drawn box rather than the unit cube.
            double LenU = O.Distance(Ux);
            double LenV = O.Distance(Uy);
            double LenP = O.Distance(Up);

            // Local axis delta offsets
            var rotPos = _GetSkewedPoint(candidatePos, min, extent);
            // For XY boxes the center uses the handle's own Z so the axis stays in the handle's
            // plane.
            var center = _GetSkewedPoint(new XYZ(0.5, 0.5, _IsXY ? candidatePos.Z : 0.5), min, extent);
            var delta = new Vec(center, rotPos);

            // Surface controls work only in the box plane, so the axis loses its Z part and the Z
            // length is ignored.
            if (_UseSurfaceControls)
            {
                delta = new Vec(delta.X, delta.Y, 0);
                LenP = 0;
            }

            // A zero delta, as for a zero-size box, gives no direction; XY boxes fall back to the
            // normalized offset, others to local +Z.
            if (delta.Magnitude() < 1e-6)
            {
                delta = _IsXY ? new Vec(candidatePos.X - 0.5, candidatePos.Y - 0.5, 0.0) : new Vec(0.0, 0.0, 1.0);
            }

            _Axis = new Ax1(rotPos, delta.ToDir()).Transformed(_Transformation);

            // For a zero-size XY box the scaled offset vanishes and the normalized offset is used
            // instead; 3D boxes add the scaled Z offset.
            var localDelta = new Vec((candidatePos.X - 0.5) * LenU, (candidatePos.Y - 0.5) * LenV, 0.0);
            if (_IsXY)
            {
                if (localDelta.Magnitude() < 1e-12)
                {
                    localDelta = new Vec(candidatePos.X - 0.5, candidatePos.Y - 0.5, 0.0);
                }
            }
            else
            {
                localDelta = new Vec(localDelta.X, localDelta.Y, (candidatePos.Z - 0.5) * LenP);
            }
            _Direction = localDelta.ToDir();
            return i;
        }
    }

    /// <summary>
    /// Like _GetDetectedHandleIndex but limited to the four corner slots.
    /// </summary>
    private int _DetectCornerHandle(MouseEventData data)
    {
        if (data.DetectedAisObject == null) return -1;
        for (int i = 0; i < 4; i++)
        {
            if (Equals(data.DetectedAisObject, _Handles[i]?.AisObject))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Claims the AIS objects of live handles and of the rotation center marker; anything else is
    /// left to the base class.
    /// </summary>
    internal override bool OwnsHandleAis(AIS_InteractiveObject ais)
    {
        if (ais != null)
        {
            if (_Handles != null)
            {
                for (int i = 0; i < _Handles.Length; i++)
                {
                    if (_Handles[i] != null && Equals(ais, _Handles[i].AisObject))
                    {
                        return true;
                    }
                }
            }

            if (_RotationCenterHandle != null &&
                Equals(ais, _RotationCenterHandle.AisObject))
            {
                return true;
            }
        }

        return base.OwnsHandleAis(ais);
    }

    /// <summary>
    /// Tests whether the pointer lies inside the drawn box. The pointer is placed on the box plane
    /// (XY) or a view-facing plane through the box center (3D), taken back into box coordinates and
    /// unsheared. With SkewX 45° (a = 1), SkewY 0 and a point 7 right and 3 up from min, D = 1
    /// gives x = 7 - 3 = 4, the unsheared position. The bounds grow by the pixel margin and shrink
    /// by 1e-6; Z is checked only for 3D boxes.
    /// </summary>
    private bool _DetectInsideBox(MouseEventData data, out Pnt clickPoint)
    {
        clickPoint = Pnt.Origin;
        if (_Box == null || !IsActive)
            return false;

        Pln plane;
        if (_IsXY)
        {
            var ax3 = new Ax3(Pnt.Origin, Dir.DZ, Dir.DX).Transformed(_Transformation);
            plane = new Pln(ax3);
        }
        else
        {
            var dir = WorkspaceController.ActiveViewport.GetViewDirection();
            var boxMin = _Box.CornerMin();
            var boxMax = _Box.CornerMax();
            var center = new Pnt((boxMin.X + boxMax.X) / 2.0, (boxMin.Y + boxMax.Y) / 2.0, (boxMin.Z + boxMax.Z) / 2.0);
            plane = new Pln(center.Transformed(_Transformation), dir);
        }

        Pnt projected;
        if (_UseSurfaceControls)
        {
            if (!_TryGetSurfaceInput(data, out projected))
                return false;
        }
        else if (!WorkspaceController.ActiveViewControlller.ScreenToPoint(plane, (int)data.ScreenPoint.X, (int)data.ScreenPoint.Y, out projected))
        {
            return false;
        }
        // clickPoint is set once the pointer maps to a point, even if that point then lies
        // outside.
        clickPoint = projected;

        // Inverse transform the projected point back to local box space
        var localPoint = projected.Transformed(_Transformation.Inverted());

        var min = _Box.CornerMin();
        var max = _Box.CornerMax();

        // Calculate forward and inverse matrix values to convert from global/local space to sheared box space
        double a = Math.Tan(_SkewX);
        double e = Math.Tan(_SkewY);
        double D = (1.0 - a * e);
        
        double localX, localY;
        // When a·e is close to 1 the shear cannot be inverted and the sheared coordinates are
        // tested as they are.
        if (Math.Abs(D) > 1e-9)
        {
            double u_prime = localPoint.X - min.X;
            double v_prime = localPoint.Y - min.Y;
            localX = (u_prime - v_prime * a) / D + min.X;
            localY = (v_prime - u_prime * e) / D + min.Y;
        }
        else
        {
            localX = localPoint.X;
            localY = localPoint.Y;
        }

        double expandAmount = _GetBoxVisualExpandAmount();
        double minX = Math.Min(min.X, max.X) - expandAmount;
        double maxX = Math.Max(min.X, max.X) + expandAmount;
        double minY = Math.Min(min.Y, max.Y) - expandAmount;
        double maxY = Math.Max(min.Y, max.Y) + expandAmount;
        double minZ = Math.Min(min.Z, max.Z) - expandAmount;
        double maxZ = Math.Max(min.Z, max.Z) + expandAmount;

        bool inX = localX >= minX + 1e-6 && localX <= maxX - 1e-6;
        bool inY = localY >= minY + 1e-6 && localY <= maxY - 1e-6;
        bool inZ = _IsXY ||
            (localPoint.Z >= minZ + 1e-6 && localPoint.Z <= maxZ - 1e-6);

        return inX && inY && inZ;
    }

    /// <summary>
    /// Pixel margin in world units; a missing or non-positive pixel size is taken as 0.01, giving
    /// 0.07. A pixel size of 0.02 gives 0.14.
    /// </summary>
    private double _GetBoxVisualExpandAmount()
    {
        double pixelSize = WorkspaceController.ActiveViewControlller?.PixelSize ?? 0.01;
        if (pixelSize <= 0)
            pixelSize = 0.01;
        return pixelSize * BoxVisualExpandPixels;
    }

    /// <summary>
    /// Accepts a snapped resize only when the snapped point on the axis appears on screen near the
    /// pointer. The radius is (SelectionPixelTolerance × 1.5 + 7) × DpiScale pixels; a tolerance of
    /// 4 at DpiScale 1.5 gives 19.5 pixels. Non-finite parameters and a missing viewport reject the
    /// snap.
    /// </summary>
    private bool _ResizeSnapStaysNearPointer(MouseEventData data, double parameter)
    {
        if (!double.IsFinite(parameter) || data.ViewportController is null)
            return false;

        Pnt snappedResizePoint = _Axis.Location.Translated(
            _Axis.Direction.ToVec(parameter));
        if (!data.ViewportController.PointToScreen(
                snappedResizePoint, out int targetX, out int targetY))
        {
            return false;
        }

        double radius = (InteractiveContext.Current.Parameters
            .Get<ViewportParameterSet>().SelectionPixelTolerance * 1.5 +
            BoxVisualExpandPixels) * data.ViewportController.DpiScale;
        double deltaX = targetX - data.ScreenPoint.X;
        double deltaY = targetY - data.ScreenPoint.Y;
        return deltaX * deltaX + deltaY * deltaY <= radius * radius;
    }

    /// <summary>
    /// Returns the pointer's parameter along _Axis, or null when it cannot be mapped. Surface
    /// controls project the surface input point onto the axis direction. Otherwise the pointer is
    /// cast onto a plane that contains the axis and faces the camera, and the hit is projected onto
    /// the axis line; a view direction parallel to the axis gives no such plane.
    /// </summary>
    private double? _ProcessMouseInput(MouseEventData data)
    {
        if (_UseSurfaceControls)
        {
            if (!_TryGetSurfaceInput(data, out var projected))
                return null;
            var resize = new Vec(_Axis.Location, projected);
            return resize.Dot(_Axis.Direction.ToVec());
        }

        var camVec = WorkspaceController.ActiveViewport.GetViewDirection().ToVec();
        var axisVec = _Axis.Direction.ToVec();
        var orthogonalNormal = camVec.Subtracted(axisVec.Multiplied(camVec.Dot(axisVec)));
        if (orthogonalNormal.SquareMagnitude() < 1e-16)
            return null;

        var plane = new Pln(_Axis.Location, orthogonalNormal.ToDir());

        // A snap is tried first: the offset from the axis origin to the snapped point, in box
        // coordinates, is divided by each nonzero component of _Direction and the quotient with
        // the smallest magnitude wins. For direction (0.6,0.8,0) and offset (3,2,0), the quotients
        // 5 and 2.5 give 2.5. Adding _StartValue makes the reported sum equal that value.
        if (_SnapHandler != null)
        {
            // Hovering the target entity itself removes its highlight and skips snapping.
            if (data.DetectedEntity == _TargetEntity)
            {
                data.Return.RemoveHighlighting = true;
            }
            else
            {
                var info = _SnapHandler.Snap(data);
                if (info.Mode != SnapModes.None)
                {
                    double p = double.MaxValue;
                    var vec = new Vec(_Axis.Location, info.Point);
                    vec.Transform(_Transformation.Inverted());

                    if (_Direction.X != 0)
                    {
                        double px = vec.X / _Direction.X;
                        p = (px.Abs() < p.Abs() ? px : p);
                    }
                    if (_Direction.Y != 0)
                    {
                        double py = vec.Y / _Direction.Y;
                        p = (py.Abs() < p.Abs() ? py : p);
                    }
                    if (!_IsXY && _Direction.Z != 0)
                    {
                        double pz = vec.Z / _Direction.Z;
                        p = (pz.Abs() < p.Abs() ? pz : p);
                    }

                    if (p < double.MaxValue && _ResizeSnapStaysNearPointer(data, p))
                        return p + _StartValue;
                }
            }
        }

        // Extrema_ExtPC returns the closest point on the infinite axis line; its parameter is the
        // distance from the axis origin.
        if (WorkspaceController.ActiveViewControlller.ScreenToPoint(plane, (int)data.ScreenPoint.X, (int)data.ScreenPoint.Y, out var point))
        {
            var extrema = new Extrema_ExtPC(point, new GeomAdaptor_Curve(new Geom_Line(_Axis)), 1e-10);
            if (extrema.IsDone() && extrema.NbExt() >= 1)
            {
                return extrema.Point(1).Parameter();
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the world offset from startPoint to the pointer, or null. Surface controls measure
    /// from the drag-start source point when a drag plane exists and flatten the offset into the
    /// box plane. Otherwise the pointer is cast onto the box plane (XY) or a view-facing plane
    /// through startPoint; snapped points are used directly, with only the world Z part removed for
    /// XY boxes.
    /// </summary>
    private Vec? _ProcessMoveInput(MouseEventData data, Pnt startPoint)
    {
        if (_UseSurfaceControls)
        {
            if (!_TryGetSurfaceInput(data, out var projected))
                return null;
            var start = _SurfaceDragPlane.HasValue
                ? _SurfaceDragSourceStart
                : startPoint;
            var localVec = new Vec(start, projected).Transformed(
                _Transformation.Inverted());
            localVec = new Vec(localVec.X, localVec.Y, 0);
            return localVec.Transformed(_Transformation);
        }

        Pln plane;
        if (_IsXY)
        {
            var ax3 = new Ax3(Pnt.Origin, Dir.DZ, Dir.DX).Transformed(_Transformation);
            plane = new Pln(ax3);
        }
        else
        {
            var dir = WorkspaceController.ActiveViewport.GetViewDirection();
            plane = new Pln(startPoint, dir);
        }

        if (_SnapHandler != null)
        {
            if (data.DetectedEntity == _TargetEntity)
            {
                data.Return.RemoveHighlighting = true;
            }
            else
            {
                var info = _SnapHandler.Snap(data);
                if (info.Mode != SnapModes.None)
                {
                    var vec = new Vec(startPoint, info.Point);
                    if (_IsXY)
                    {
                        vec = vec.IsEqual(Vec.Zero, 1e-10, 1e-10) ? vec : new Vec(vec.X, vec.Y, 0);
                    }
                    return vec;
                }
            }
        }

        if (WorkspaceController.ActiveViewControlller.ScreenToPoint(plane, (int)data.ScreenPoint.X, (int)data.ScreenPoint.Y, out var point))
        {
            var localVec = new Vec(startPoint, point);
            if (_IsXY)
            {
                // The offset is flattened in box coordinates, so a tilted XY box moves only within
                // its own plane.
                localVec.Transform(_Transformation.Inverted());
                localVec = new Vec(localVec.X, localVec.Y, 0);
                localVec.Transform(_Transformation);
            }
            return localVec;
        }
        return null;
    }

    /// <summary>
    /// Angle of the pointer around the rotation center, measured in the box plane of the start
    /// transformation. A center at (5,2) and a pointer at local (5,7) give π/2. A surface miss
    /// repeats the last angle, a screen miss returns 0.
    /// </summary>
    private double _CalculateAngle(MouseEventData data)
    {
        if (_UseSurfaceControls)
        {
            if (!_TryGetSurfaceInput(data, out var projected))
                return _LastSurfaceAngle;
            var lp = projected.Transformed(_StartTransformation.Inverted());
            _LastSurfaceAngle = Math.Atan2(
                lp.Y - _RotationCenter.Y, lp.X - _RotationCenter.X);
            return _LastSurfaceAngle;
        }

        Pln plane;
        if (_IsXY)
        {
            var ax3 = new Ax3(Pnt.Origin, Dir.DZ, Dir.DX).Transformed(_StartTransformation);
            plane = new Pln(ax3);
        }
        else
        {
            var dir = WorkspaceController.ActiveViewport.GetViewDirection();
            plane = new Pln(_RotationCenter.Transformed(_StartTransformation), dir);
        }

        if (!WorkspaceController.ActiveViewControlller.ScreenToPoint(plane, (int)data.ScreenPoint.X, (int)data.ScreenPoint.Y, out var pos))
        {
            return 0;
        }

        var localPos = pos.Transformed(_StartTransformation.Inverted());
        var vec = new Vec(_RotationCenter, localPos);
        return Math.Atan2(vec.Y, vec.X);
    }

    private void _OnModeChanged()
    {
        _Update();
        ModeChanged?.Invoke(this, _CurrentMode);
    }

    /// <summary>
    /// Self-drawn move preview: the offset is applied as a world translation after the start
    /// transformation, to lines and handles; the rotation center marker is not moved.
    /// </summary>
    private void _UpdateLinesPosition(Vec offset)
    {
        if (_Lines == null) return;
        var transformation = new Trsf();
        transformation.SetTranslation(offset);
        var newTransform = transformation.Multiplied(_StartTransformation);
        for (int i = 0; i < _Lines.Length; i++)
        {
            if (_Lines[i] != null)
            {
                _Lines[i].SetLocalTransformation(newTransform);
            }
        }
        if (_Handles != null)
        {
            for (int i = 0; i < _Handles.Length; i++)
            {
                if (_Handles[i] != null)
                {
                    _Handles[i].SetLocalTransformation(newTransform);
                }
            }
        }

        _UpdateSurfaceVisuals(newTransform);
        WorkspaceController.Invalidate();
    }

    /// <summary>
    /// Self-drawn rotate preview around the center: XY boxes turn about their own normal, 3D boxes
    /// about the reversed view direction. The grabbed grip is placed on a box grown by 5% of its
    /// extent on each side instead of the pixel margin; an extent of (10,4) grows by (0.5,0.2).
    /// </summary>
    private void _UpdateLinesRotation(double angle)
    {
        if (_Lines == null) return;
        var rotationCenterWorld = _RotationCenter.Transformed(_StartTransformation);
        var axis = new Ax1(rotationCenterWorld, _IsXY ? Dir.DZ.Transformed(_StartTransformation) : WorkspaceController.ActiveViewport.GetViewDirection().Reversed());
        var transformation = new Trsf();
        transformation.SetRotation(axis, angle);
        var newTransform = transformation.Multiplied(_StartTransformation);

        for (int i = 0; i < _Lines.Length; i++)
        {
            if (_Lines[i] != null)
            {
                _Lines[i].SetLocalTransformation(newTransform);
            }
        }

        if (_RotatingHandleIndex >= 0 && _Handles[_RotatingHandleIndex] != null)
        {
            var min = _Box.CornerMin();
            var max = _Box.CornerMax();
            var extent = new Vec(min, max).ToXYZ();

            double expandRatio = 0.05;
            var expandVec = new Vec(extent.X * expandRatio, extent.Y * expandRatio, _IsXY ? 0.0 : extent.Z * expandRatio);
            var expandedMin = min.Translated(expandVec.Reversed());
            var expandedMax = max.Translated(expandVec);
            var expandedExtent = new Vec(expandedMin, expandedMax).ToXYZ();

            var pos = _GetSkewedPoint(_HandlePositions[_RotatingHandleIndex], expandedMin, expandedExtent);
            _Handles[_RotatingHandleIndex].Set(pos);
            _Handles[_RotatingHandleIndex].SetLocalTransformation(newTransform);
        }

        if (_RotationCenterHandle != null)
        {
            _RotationCenterHandle.Set(_RotationCenter);
            _RotationCenterHandle.SetLocalTransformation(newTransform);
        }

        _UpdateSurfaceVisuals(newTransform);
        WorkspaceController.Invalidate();
    }

    /// <summary>
    /// Moves the center marker only; does nothing before the marker exists.
    /// </summary>
    private void _UpdateRotationCenterHandle()
    {
        if (_RotationCenterHandle == null) return;
        _RotationCenterHandle.Set(_RotationCenter);
        _RotationCenterHandle.SetLocalTransformation(_Transformation);
        _UpdateSurfaceVisuals(_Transformation);
        WorkspaceController.Invalidate();
    }

    /// <summary>
    /// Light refresh used during drags: existing visuals get the new transformation without being
    /// rebuilt.
    /// </summary>
    private void _UpdateTransformOnly()
    {
        if (!IsActive) return;

        // Surface handles that could not be projected need a full refresh.
        if (_UseSurfaceControls && _SurfaceMissingHandles)
        {
            _Update();
            return;
        }

        if (_Lines != null)
        {
            for (int i = 0; i < _Lines.Length; i++)
            {
                if (_Lines[i] != null)
                {
                    _Lines[i].SetLocalTransformation(_Transformation);
                }
            }
        }
        if (_Handles != null)
        {
            for (int i = 0; i < _Handles.Length; i++)
            {
                if (_Handles[i] != null)
                {
                    _Handles[i].SetLocalTransformation(_Transformation);
                }
            }
        }
        if (_RotationCenterHandle != null)
        {
            _RotationCenterHandle.SetLocalTransformation(_Transformation);
        }
        _UpdateSurfaceVisuals(_Transformation);
        WorkspaceController.Invalidate();
    }

    /// <summary>
    /// Full rebuild of lines, handles and the center marker from the box, shear, mode and
    /// transformation; skipped while inactive, deferred or without a box. It first refreshes an
    /// owned surface projection so the surface branches below see the current one.
    /// </summary>
    private void _Update()
    {
        if (!IsActive || _DeferFullUpdate) return;
        if (_Box == null) return;
        _RefreshOwnedSurfaceProjection();

        var min = _Box.CornerMin();
        var max = _Box.CornerMax();
        var vec = new Vec(min, max);
        var extent = (vec).ToXYZ();

        // The aspect ratio is locked either by ForceKeepAspectRatio or by a resizable target shape
        // that keeps its ratio.
        bool lockAr = _ForceKeepAspectRatio;
        if (!lockAr && _TargetEntity is Body b && b.Shape is IResizableShape resizable)
        {
            lockAr = resizable.KeepAspectRatio;
        }

        // Only tear down and rebuild the handles when the inputs that actually
        // change the handle set or their colors differ from what is already
        // rendered.
        if (_RenderedHandleMode != _CurrentMode ||
            _RenderedScaleMoveMode != (_CurrentMode == OperationMode.Scale ? _MoveMode : -1) ||
            _RenderedLockAspectRatio != lockAr ||
            _RenderedSkewEnabled != _SkewEnabled)
        {
            _RemoveAllHandles();

            _RenderedHandleMode = _CurrentMode;
            _RenderedScaleMoveMode = _CurrentMode == OperationMode.Scale ? _MoveMode : -1;
            _RenderedLockAspectRatio = lockAr;
            _RenderedSkewEnabled = _SkewEnabled;
        }

        // Pixel margin in world units: a pixel size of 0.05 places lines and handles 0.35 outside
        // the box. The size is recorded so later zoom notifications can detect a real change.
        double pixelSize = WorkspaceController.ActiveViewControlller?.PixelSize ?? 0.01;
        double expandAmount = pixelSize * BoxVisualExpandPixels;
        _LastPixelSize = pixelSize;

        XYZ lineExtent = extent;

        // Update lines
        Color lineColor;
        if (_CurrentMode == OperationMode.Rotate)
        {
            lineColor = _RotateColor;
        }
        else
        {
            lineColor = _BoxType == BoundingBoxType.AABB ? _AabbColor : _ObbColor;
        }

        var _handleColor = lineColor;
        // Box lines appear only in scale mode without surface controls; in rotate mode or with the
        // surface outline they are removed.
        if (_CurrentMode != OperationMode.Rotate && !_UseSurfaceControls)
        {
            for (int i = 0; i < _Lines.Length; i++)
            {
                if (_Lines[i] == null)
                {
                    _Lines[i] = new HintLine(WorkspaceController, HintStyle.WorkingAxis | HintStyle.Solid | HintStyle.Topmost)
                    {
                        Color = lineColor,
                    };
                    Add(_Lines[i]);
                }
                else
                {
                    _Lines[i].Color = lineColor;
                }
                var start = _GetSkewedPointWithExpand(_LinePositions[i].Item1, min, lineExtent, expandAmount);
                var end = _GetSkewedPointWithExpand(_LinePositions[i].Item2, min, lineExtent, expandAmount);
                _Lines[i].Set(start, end);
                _Lines[i].SetLocalTransformation(_Transformation);
            }
        }
        else
        {
            for (int i = 0; i < _Lines.Length; i++)
            {
                if (_Lines[i] != null)
                {
                    Remove(_Lines[i]);
                    _Lines[i] = null;
                }
            }
        }

        // While no gesture runs the start snapshot follows the current transformation.
        if (!_IsRotating && !_IsTranslating && _MoveMode < 0 && !_IsMovingRotationCenter)
        {
            _StartTransformation = _Transformation;
        }

        if (_CurrentMode == OperationMode.Scale)
        {
            // Keep only the corner handles (0-3, 8-11) when the aspect ratio is locked.
            for (int i = (_MoveMode < 0 ? 0 : _MoveMode); i < _Handles.Length; i++)
            {
                // The loop starts at the grabbed index during a resize and breaks after one pass,
                // so only that handle is refreshed. With the ratio locked only corners survive,
                // which for an XY box means handles 0-3.
                if (lockAr && !(i >= 0 && i <= 3 || i >= 8 && i <= 11))
                {
                    if (_Handles[i] != null)
                    {
                        Remove(_Handles[i]);
                        _Handles[i] = null;
                    }
                    continue;
                }

                if (_Handles[i] == null)
                {
                    _Handles[i] = new Marker(WorkspaceController, Marker.Styles.Bitmap | Marker.Styles.Topmost, Marker.RectImage)
                    {
                        IsSelectable = true,
                        Color = _handleColor
                    };
                    Add(_Handles[i]);
                }
                else
                {
                    _Handles[i].Color = _handleColor;
                }
                var pos = _GetSkewedPointWithExpand(_HandlePositions[i], min, extent, expandAmount);
                _Handles[i].Set(pos);
                _Handles[i].SetLocalTransformation(_Transformation);
                if (_MoveMode >= 0) break;
            }
            // Scale mode has no center marker.
            if (_RotationCenterHandle != null)
            {
                Remove(_RotationCenterHandle);
                _RotationCenterHandle = null;
            }
        }
        else
        {
            for (int i = 0; i < _Handles.Length; i++)
            {
                // During a surface rotate or skew only the grabbed grip is refreshed; other slots
                // stay as they are.
                if (_UseSurfaceControls &&
                    (_IsRotating || _IsSkewing) &&
                    _RotatingHandleIndex >= 0 && i != _RotatingHandleIndex)
                {
                    continue;
                }
                bool isRotateCorner = (i < 4);
                bool isRotateMid = (i >= 4 && i < 8);

                if (isRotateMid && !_SkewEnabled)
                {
                    if (_Handles[i] != null)
                    {
                        Remove(_Handles[i]);
                        _Handles[i] = null;
                    }
                }
                else if (isRotateCorner || isRotateMid) // Only create corner and valid middle handles for Rotate mode
                {
                    if (_Handles[i] == null)
                    {
                        // Each rotate grip gets an image chosen by its index; skew grips use one
                        // image for the left and right pair and another for the rest.
                        Marker.Image img = isRotateCorner ?
                            i switch { 0 => Marker.highupImage, 1 => Marker.highrightImage, 2 => Marker.highleftImage, 3 => Marker.highdownImage, _ => Marker.highleftImage }
                            : i switch { 5 or 7 => Marker.highImage, _ => Marker.high1Image };
                        _Handles[i] = new Marker(WorkspaceController, Marker.Styles.Image | Marker.Styles.Topmost, img)
                        {
                            IsSelectable = true,
                            Color = _handleColor
                        };
                        Add(_Handles[i]);
                    }
                    else
                    {
                        _Handles[i].Color = _handleColor;
                    }
                    var pos = _GetSkewedPointWithExpand(_HandlePositions[i], min, extent, expandAmount);
                    _Handles[i].Set(pos);
                    _Handles[i].SetLocalTransformation(_Transformation);
                }
                else
                {
                    if (_Handles[i] != null)
                    {
                        Remove(_Handles[i]);
                        _Handles[i] = null;
                    }
                }
            }
            // The center marker is created once and afterwards only moved.
            if (_RotationCenterHandle == null)
            {
                _RotationCenterHandle = new Marker(WorkspaceController, Marker.Styles.Bitmap | Marker.Styles.Topmost, "Ball", 14)
                {
                    IsSelectable = true,
                    Color = Colors.ActionWhite
                };
                Add(_RotationCenterHandle);
            }
            _RotationCenterHandle.Set(_RotationCenter);
            _RotationCenterHandle.SetLocalTransformation(_Transformation);
        }

        // With surface controls the projected outline and handle positions replace the
        // local-transformed ones set above.
        _UpdateSurfaceVisuals(_Transformation);

        WorkspaceController.Invalidate();
    }

    private void _RemoveAllHandles()
    {
        if (_Handles == null) return;
        for (int i = 0; i < _Handles.Length; i++)
        {
            if (_Handles[i] != null)
            {
                Remove(_Handles[i]);
                _Handles[i] = null;
            }
        }
    }

    /// <summary>
    /// Maps a normalized box position to a sheared local point: dx = px + py·tan(SkewX), dy = py +
    /// px·tan(SkewY), measured from min. With extent (10,4,0), SkewX 45° and position (1,1,0) the
    /// point is min + (14,4,0). During a skew drag only the dragged edge's coordinate is sheared
    /// with the opposite edge held: for handle 4 the shift is (extent.Y - py)·tan(SkewX), zero
    /// along the top edge; for handle 5 the right edge stays fixed.
    /// </summary>
    private Pnt _GetSkewedPoint(XYZ normalizedPos, Pnt min, XYZ extent)
    {
        double px = normalizedPos.X * extent.X;
        double py = normalizedPos.Y * extent.Y;
        double pz = normalizedPos.Z * extent.Z;

        double dx = px;
        double dy = py;

        if (_IsSkewing && _RotatingHandleIndex >= 4 && _RotatingHandleIndex <= 7)
        {
            switch (_RotatingHandleIndex)
            {
                case 4: // Bottom-middle (Parallelogram Bottom Edge)
                    dx = px + (extent.Y - py) * Math.Tan(_SkewX);
                    break;
                case 5: // Left-middle (Parallelogram Left Edge)
                    dy = py + (extent.X - px) * Math.Tan(_SkewY);
                    break;
                case 6: // Top-middle (Parallelogram Top Edge)
                    dx = px + py * Math.Tan(_SkewX);
                    break;
                case 7: // Right-middle (Parallelogram Right Edge)
                    dy = py + px * Math.Tan(_SkewY);
                    break;
                default:
                    break;
            }
        }
        else
        {
            dx = px + py * Math.Tan(_SkewX);
            dy = py + px * Math.Tan(_SkewY);
        }

        return min.Translated(new(dx, dy, pz));
    }


    /// <summary>
    /// Reacts only to PixelSize changes on an idle, active frame; changes below 1e-12 and
    /// non-positive sizes are ignored.
    /// </summary>
    private void _OnViewportPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ViewportController.PixelSize)) return;
        if (!IsActive || _Box == null) return;
        if (_MoveMode >= 0 || _IsTranslating || _IsRotating || _IsSkewing || _IsMovingRotationCenter) return;

        double pixelSize = WorkspaceController?.ActiveViewControlller?.PixelSize ?? 0;
        if (pixelSize <= 0 || Math.Abs(pixelSize - _LastPixelSize) < 1e-12) return;

        _LastPixelSize = pixelSize;
        _RepositionForPixelSize(pixelSize);
    }

    /// <summary>
    /// Repositions existing lines and handles for a new pixel margin without creating or removing
    /// any. The surface path uses no pixel margin, so an unchanged frame is a cache hit and markers
    /// are not reinstalled.
    /// </summary>
    private void _RepositionForPixelSize(double pixelSize)
    {
        _RefreshOwnedSurfaceProjection();
        if (_UseSurfaceControls)
        {
            _UpdateCachedSurfaceVisuals(_Transformation, reinstallMarkers: false);
            WorkspaceController?.Invalidate();
            return;
        }

        var min = _Box.CornerMin();
        var max = _Box.CornerMax();
        var vec = new Vec(min, max);
        var extent = vec.ToXYZ();
        var expandAmount = pixelSize * BoxVisualExpandPixels;

        if (_Lines != null)
        {
            for (int i = 0; i < _Lines.Length; i++)
            {
                if (_Lines[i] != null)
                {
                    var start = _GetSkewedPointWithExpand(_LinePositions[i].Item1, min, extent, expandAmount);
                    var end = _GetSkewedPointWithExpand(_LinePositions[i].Item2, min, extent, expandAmount);
                    _Lines[i].Set(start, end);
                    _Lines[i].SetLocalTransformation(_Transformation);
                }
            }
        }

        if (_Handles != null)
        {
            for (int i = 0; i < _Handles.Length; i++)
            {
                if (_Handles[i] != null)
                {
                    var pos = _GetSkewedPointWithExpand(_HandlePositions[i], min, extent, expandAmount);
                    _Handles[i].Set(pos);
                    _Handles[i].SetLocalTransformation(_Transformation);
                }
            }
        }

        _UpdateSurfaceVisuals(_Transformation);
        WorkspaceController?.Invalidate();
    }

    /// <summary>
    /// Adds the pixel margin to a normalized point along the sheared box axes. Points on the x = 0
    /// or x = 1 faces move along the normalized sheared X axis (1, tan SkewY), points on the y
    /// faces along (tan SkewX, 1) normalized, and 3D points on z faces along Z. Without shear and a
    /// margin of 0.35, corner (0,0) moves by (-0.35,-0.35) and midpoint (0.5,0) only by -0.35 in Y.
    /// </summary>
    private Pnt _GetSkewedPointWithExpand(XYZ normalizedPos, Pnt min, XYZ extent, double expandAmount)
    {
        var pos = _GetSkewedPoint(normalizedPos, min, extent);
        if (Math.Abs(expandAmount) < 1e-9)
            return pos;

        double shiftX = 0.0;
        double shiftY = 0.0;
        double shiftZ = 0.0;

        if (Math.Abs(normalizedPos.X) < 1e-9)
        {
            double ky = Math.Tan(_SkewY);
            double lenY = Math.Sqrt(1.0 + ky * ky);
            shiftX = -expandAmount / lenY;
            shiftY = -expandAmount * ky / lenY;
        }
        else if (Math.Abs(normalizedPos.X - 1.0) < 1e-9)
        {
            double ky = Math.Tan(_SkewY);
            double lenY = Math.Sqrt(1.0 + ky * ky);
            shiftX = expandAmount / lenY;
            shiftY = expandAmount * ky / lenY;
        }

        if (Math.Abs(normalizedPos.Y) < 1e-9)
        {
            double kx = Math.Tan(_SkewX);
            double lenX = Math.Sqrt(1.0 + kx * kx);
            shiftX += -expandAmount * kx / lenX;
            shiftY += -expandAmount / lenX;
        }
        else if (Math.Abs(normalizedPos.Y - 1.0) < 1e-9)
        {
            double kx = Math.Tan(_SkewX);
            double lenX = Math.Sqrt(1.0 + kx * kx);
            shiftX += expandAmount * kx / lenX;
            shiftY += expandAmount / lenX;
        }

        if (!_IsXY)
        {
            if (Math.Abs(normalizedPos.Z) < 1e-9)
            {
                shiftZ = -expandAmount;
            }
            else if (Math.Abs(normalizedPos.Z - 1.0) < 1e-9)
            {
                shiftZ = expandAmount;
            }
        }

        return pos.Translated(new Vec(shiftX, shiftY, shiftZ));
    }

    /// <summary>
    /// Raised on an Escape cancel; Escape is handled only when this event or an artwork cancel
    /// callback is present.
    /// </summary>
    public event Action<BoxScaleLiveAction> PreviewCanceled;

    /// <summary>
    /// Cancels a pending translate, rotate, skew or resize preview with Escape,
    /// leaving the source entity visually unchanged. Emits <see cref="PreviewCanceled"/>
    /// so the creator can distinguish this from a committed Finished.
    /// </summary>
    public override bool OnKeyPressed(Key key, ModifierKeys modifierKeys)
    {
        if (key != Key.Escape || modifierKeys != ModifierKeys.None ||
            (PreviewCanceled == null && _SurfaceArtworkCancel == null))
        {
            return base.OnKeyPressed(key, modifierKeys);
        }
        // Repeated Escapes before the release are swallowed, and without a running gesture Escape
        // goes to the base class.
        if (_PreviewCancelAwaitRelease) return true;
        if (!_IsTranslating && !_IsRotating && !_IsSkewing &&
            !_IsMovingRotationCenter && _MoveMode < 0)
        {
            return base.OnKeyPressed(key, modifierKeys);
        }

        // All gesture state is reset here, but _SelectionContext is kept and closed by
        // _CloseCanceledPointerContext at the next press or release.
        _PreviewCancelAwaitRelease = true;
        WorkspaceController.CancelSelection();
        _IsTranslating = _IsRotating = _IsSkewing =
            _IsMovingRotationCenter = false;
        _RotatingHandleIndex = _MoveMode = -1;
        _DeltaSum = _LastDelta = _RotationAngleSum = _RotationLastDelta = 0;
        _TranslateDeltaSum = _TranslateLastDelta = Vec.Zero;
        RemoveSnapHandler();
        _SnapHandler = null;
        Remove(_AxisHintLine);
        _AxisHintLine = null;
        Remove(_TranslateHintLine);
        _TranslateHintLine = null;
        if (_Handles != null)
        {
            foreach (var handle in _Handles)
            {
                if (handle == null) continue;
                handle.IsSelected = false;
                handle.IsSelectable = true;
            }
        }
        _SetInteractionCursor(null);
        // The artwork cancel callback is taken before the preview is cleared, because clearing
        // nulls it; it runs after PreviewCanceled.
        var resetArtwork = _SurfaceArtworkCancel;
        _ClearSurfaceArtworkPreview();
        PreviewCanceled?.Invoke(this);
        resetArtwork?.Invoke();
        // The callbacks above may have cleaned up the action.
        if (IsActive && !CleanedUp)
        {
            // The center returns to its press-time world position, expressed through the
            // transformation that is current after the callbacks.
            RotationCenter = _GestureRotationCenterWorld.Transformed(
                _Transformation.Inverted());
            WorkspaceController.Invalidate();
        }
        return true;
    }

    /// <summary>
    /// Convenience overload applying a fixed world transformation to every artwork point.
    /// </summary>
    internal void UpdateSurfaceArtworkPreview(Trsf worldTransform, Action cancel)
    {
        UpdateSurfaceArtworkPreview(point => point.Transformed(worldTransform), cancel);
    }

    /// <summary>
    /// One artwork source: polylines already in world space, the projector that maps points onto
    /// the surface, and an optional scope opened around each projection pass.
    /// </summary>
    private sealed record ArtworkPreviewSource(
        Pnt[][] Paths,
        PreviewProject Project,
        Func<IDisposable> BeginWork);

    /// <summary>
    /// Draws the target's artwork projected onto the surface for a preview transformation. The
    /// first call collects world polylines and projectors from the body; later calls reuse them
    /// until _ClearSurfaceArtworkPreview. Each call transforms every point, projects it, subdivides
    /// spans until the projected curve is close to straight, draws the result and hides the
    /// original visual. More than 153 source edges or running out of the projection budget switch
    /// to frame-only mode.
    /// </summary>
    internal void UpdateSurfaceArtworkPreview(
        Func<Pnt, Pnt> transform, Action cancel)
    {
        if (_TargetEntity is not Body body || _SurfaceArtworkFrameOnly) return;
        var sourceEdgeCount = 0;

        // Frame-only fallback: empties the artwork outline, restores the original's visibility and
        // blocks later updates.
        void FrameOnly()
        {
            _SurfaceArtworkFrameOnly = true;
            _SurfaceArtwork.SetSegments(null, Colors.ActionBlue);
            if (_SurfaceArtworkOriginal != null)
                _SurfaceArtworkOriginal.IsHidden =
                    _SurfaceArtworkWasHidden;
        }

        // Collects a provider's polylines of two or more points, lifted to Z = 0 and mapped to
        // world. The edge budget is shared by all sources: with 150 edges taken, a five-point
        // polyline (four edges) exceeds the remaining three and turns on frame-only mode.
        void ProjectDisplayProvider(IDisplay2DProvider provider,
            Func<Pnt, Pnt> toWorld, PreviewProject project,
            Func<IDisposable> beginWork = null)
        {
            var world = new List<Pnt[]>();
            foreach (var polyline in provider.GetDisplayPolylines())
            {
                if (polyline is not { Length: >= 2 }) continue;
                var edges = polyline.Length - 1;
                if (edges > 153 - sourceEdgeCount)
                {
                    _SurfaceArtworkFrameOnly = true;
                    return;
                }
                sourceEdgeCount += edges;
                world.Add(polyline.Select(p => toWorld(new Pnt(p.X, p.Y, 0)))
                    .ToArray());
            }
            if (world.Count != 0)
                _SurfaceArtworkSource.Add(new ArtworkPreviewSource(
                    world.ToArray(), project, beginWork));
        }

        // Walks a group and composes each child's 2×2 matrix from rotation, mirror, shear and
        // group scale, plus an offset scaled by the group. For rotation 0, no mirror or shear,
        // ScaleX 2, ScaleY 1 and offset (3,0), local (1,1) maps to (2 + 6, 1) = (8,1) before
        // toWorld.
        void ProjectGroup(Group2D group, Func<Pnt, Pnt> toWorld)
        {
            foreach (var entry in group.Children)
            {
                if (_SurfaceArtworkFrameOnly) return;
                if (entry?.Shape == null) continue;
                var cos = Math.Cos(entry.Rotation);
                var sin = Math.Sin(entry.Rotation);
                var sx = entry.MirrorX ? -1 : 1;
                var sy = entry.MirrorY ? -1 : 1;
                var m11 = group.ScaleX * sx * (cos - sin * Math.Tan(entry.SkewY));
                var m12 = group.ScaleX * sy *
                    (cos * Math.Tan(entry.SkewX) - sin);
                var m21 = group.ScaleY * sx *
                    (sin + cos * Math.Tan(entry.SkewY));
                var m22 = group.ScaleY * sy *
                    (sin * Math.Tan(entry.SkewX) + cos);
                // A child with a chart-mapped 3D engraving uses its own projector, reused across
                // children whose models compare equal; the cache key is a clone of the model.
                if (entry.Shape is IEngravable child &&
                    child.Engraving is { Enable3D: true } config &&
                    config.Model3D is CustomBackingModel binding &&
                    binding.HasChartMapping &&
                    entry.Shape is IDisplay2DProvider childProvider)
                {
                    var projector = _SurfaceArtworkProjectors
                        .FirstOrDefault(p => EngravingConfig
                            .ThreeDModelsEqual(p.Item1, binding)).Item2;
                    if (projector is null)
                    {
                        projector = SurfaceMappingProjector.FromBinding(binding);
                        _SurfaceArtworkProjectors.Add((
                            (CustomBackingModel)binding.Clone(), projector));
                    }
                    ProjectDisplayProvider(childProvider,
                        local => toWorld(new Pnt(
                            m11 * local.X + m12 * local.Y + entry.OffsetX * group.ScaleX,
                            m21 * local.X + m22 * local.Y + entry.OffsetY * group.ScaleY,
                            local.Z)),
                        projector.TryProject, projector.BeginCoatWork);
                    continue;
                }
                // Nested groups recurse with the composed mapping.
                if (entry.Shape is Group2D nested)
                {
                    ProjectGroup(nested, local => toWorld(new Pnt(
                        m11 * local.X + m12 * local.Y + entry.OffsetX * group.ScaleX,
                        m21 * local.X + m22 * local.Y + entry.OffsetY * group.ScaleY,
                        local.Z)));
                    continue;
                }
                // Plain 2D children are drawn unprojected: their projector always hits and returns
                // the point itself.
                if (entry.Shape is not IDisplay2DProvider provider) continue;
                ProjectDisplayProvider(provider,
                    local => toWorld(new Pnt(
                        m11 * local.X + m12 * local.Y + entry.OffsetX * group.ScaleX,
                        m21 * local.X + m22 * local.Y + entry.OffsetY * group.ScaleY,
                        local.Z)),
                    (Pnt p, out Pnt mapped) => { mapped = p; return true; });
            }
        }

        // Sources are built on the first call only.
        if (_SurfaceArtworkSource == null)
        {
            _SurfaceArtworkSource = new List<ArtworkPreviewSource>();
            try
            {
                var bodyShapes = ObjectProcessSelectionValues.Shapes(body.Shape);
                // A coat workspace is opened only for template-coat mappings and disposed when
                // this block ends.
                using var coatWorkspace = bodyShapes.Any(shape =>
                        shape is IEngravable { Engraving:
                            { Enable3D: true, Model3D: CustomBackingModel
                              { Mapping.Mode: SurfaceMappingMode.TemplateCoat } } })
                    ? SurfaceCoatWorkspace.Begin()
                    : null;
                var pose = body.GetTransformation();
                // A chart-input projection uses the body as one source; otherwise only groups with
                // mapped artwork are walked.
                if (_SurfaceProjection?.RequiresChartInput == true &&
                    body.Shape is IDisplay2DProvider sourceProvider)
                {
                    ProjectDisplayProvider(sourceProvider,
                        point => point.Transformed(pose),
                        _SurfaceProjection.TryProject,
                        _SurfaceProjection.BeginCoatPreview);
                }
                else if (body.Shape is Group2D group && HasMappedArtwork(body))
                {
                    // ProjectGroup recurses through the children and uses
                    // each child's own projector, if any.
                    ProjectGroup(group, point => point.Transformed(pose));
                }
            }
            catch (SurfaceMappingException ex)
            {
                // A mapping failure is traced as a warning and ends the preview.
                System.Diagnostics.Trace.TraceWarning(
                    "Mapped artwork preview: {0}", ex);
                _ClearSurfaceArtworkPreview();
                return;
            }
            // In frame-only mode the sources are released but the cancel callback is kept, so
            // Escape can still reset the artwork.
            if (_SurfaceArtworkFrameOnly)
            {
                _ReleaseSurfaceArtworkSources();
                _SurfaceArtworkCancel = cancel;
                return;
            }
            // With nothing to project no state is kept, so the next call tries again.
            if (_SurfaceArtworkSource.Count == 0)
            {
                _SurfaceArtworkSource = null;
                return;
            }
            _SurfaceArtworkCancel = cancel;
            _SurfaceArtworkOriginal =
                WorkspaceController.VisualObjects.Get(body) as VisualShape;
            _SurfaceArtworkWasHidden = _SurfaceArtworkOriginal?.IsHidden ?? false;
            _SurfaceArtwork = new SurfaceBoxOutline(WorkspaceController);
            Add(_SurfaceArtwork);
        }
        // Projection budget for this update: one per path start, one per further vertex and three
        // per ProjectSpan call. A path needs at least 2 left to start and each vertex at least 4;
        // running out switches to frame-only mode.
        var remaining = MaxArtworkPreviewProjections;
        var segments = new List<(Pnt, Pnt)>();
        foreach (var source in _SurfaceArtworkSource)
        {
            // Each source's work scope wraps all projections of that source.
            using var workScope = source.BeginWork?.Invoke();
            foreach (var path in source.Paths)
            {
                if (remaining < 2)
                {
                    FrameOnly();
                    return;
                }
                remaining--;
                var previousLocal = transform(path[0]);
                var hitPrevious = source.Project(
                    previousLocal, out var mappedPrevious);
                for (var i = 1; i < path.Length; i++)
                {
                    if (remaining < 4)
                    {
                        FrameOnly();
                        return;
                    }
                    remaining--;
                    var currentLocal = transform(path[i]);
                    var hitCurrent = source.Project(
                        currentLocal, out var mappedCurrent);
                    ProjectSpan(source.Project, previousLocal, currentLocal,
                        hitPrevious, mappedPrevious, hitCurrent, mappedCurrent,
                        0);
                    if (remaining < 0)
                    {
                        FrameOnly();
                        return;
                    }
                    previousLocal = currentLocal;
                    mappedPrevious = mappedCurrent;
                    hitPrevious = hitCurrent;
                }
            }
        }
        // The projected segments replace the original visual, which stays hidden until the preview
        // is cleared.
        _SurfaceArtwork.SetSegments(segments, Colors.ActionBlue);
        if (_SurfaceArtworkOriginal != null)
            _SurfaceArtworkOriginal.IsHidden = true;
        // Samples a source span at 1/4, 1/2 and 3/4 and measures how far the projected samples lie
        // from the straight line between the projected ends. The span is halved, up to depth 12,
        // while it is longer than 2 or while some sample hits and either not all five hit or the
        // error exceeds 0.01. A segment is kept only when all five hit, the error is within 0.01
        // and the ends differ. A span of length 5 is halved at least twice, down to 1.25.
        void ProjectSpan(PreviewProject project, Pnt a, Pnt b,
            bool hitA, Pnt mappedA, bool hitB, Pnt mappedB, int depth)
        {
            remaining -= 3;
            if (remaining < 0) return;
            var middle = a.Translated(new Vec(a, b).Multiplied(0.5));
            var hitMiddle = project(middle, out var mappedMiddle);
            var hitThird = project(a.Translated(new Vec(a, b).Multiplied(0.25)),
                out var mappedThird);
            var hitTwoThirds = project(a.Translated(new Vec(a, b).Multiplied(0.75)),
                out var mappedTwoThirds);
            var hit = hitA && hitB && hitMiddle && hitThird && hitTwoThirds;
            var linearError = hit
                ? Math.Max(mappedMiddle.Distance(mappedA.Translated(
                    new Vec(mappedA, mappedB).Multiplied(0.5))), Math.Max(
                    mappedThird.Distance(mappedA.Translated(
                        new Vec(mappedA, mappedB).Multiplied(0.25))),
                    mappedTwoThirds.Distance(mappedA.Translated(
                        new Vec(mappedA, mappedB).Multiplied(0.75)))))
                : double.PositiveInfinity;
            const double PreviewSurfaceProjectionError = 0.01;
            if (depth < 12 && (a.Distance(b) > 2 ||
                (hitA || hitB || hitMiddle || hitThird || hitTwoThirds) &&
                (!hit || linearError > PreviewSurfaceProjectionError)))
            {
                ProjectSpan(project, a, middle, hitA, mappedA, hitMiddle,
                    mappedMiddle, depth + 1);
                ProjectSpan(project, middle, b, hitMiddle, mappedMiddle, hitB,
                    mappedB, depth + 1);
                return;
            }
            if (hit && linearError <= PreviewSurfaceProjectionError &&
                mappedA.Distance(mappedB) > 1e-9)
                segments.Add((mappedA, mappedB));
        }
    }

    /// <summary>
    /// Removes the artwork outline, releases sources and projectors, and restores the original
    /// visual's hidden state from before the preview.
    /// </summary>
    private void _ClearSurfaceArtworkPreview()
    {
        if (_SurfaceArtwork != null) Remove(_SurfaceArtwork);
        _SurfaceArtwork = null;
        _ReleaseSurfaceArtworkSources();
        _SurfaceArtworkFrameOnly = false;
        _SurfaceArtworkCancel = null;
        if (_SurfaceArtworkOriginal != null)
            _SurfaceArtworkOriginal.IsHidden = _SurfaceArtworkWasHidden;
        _SurfaceArtworkOriginal = null;
    }

    /// <summary>
    /// Disposes every cached projector along with dropping the sources.
    /// </summary>
    private void _ReleaseSurfaceArtworkSources()
    {
        _SurfaceArtworkSource = null;
        foreach (var entry in _SurfaceArtworkProjectors)
            entry.Item2.Dispose();
        _SurfaceArtworkProjectors.Clear();
    }

    /// <summary>
    /// True when any shape of the body has an enabled 3D engraving with a chart-mapped custom
    /// backing model.
    /// </summary>
    private static bool HasMappedArtwork(Body body) =>
        ObjectProcessSelectionValues.Shapes(body.Shape).Any(shape =>
            shape is IEngravable { Engraving:
                { Enable3D: true, Model3D: CustomBackingModel artwork } } &&
            artwork.HasChartMapping);

    /// <summary>Only chart-backed projections and mapped artwork use the
    /// complete placement gesture; otherwise returns false.</summary>
    internal bool HandleSurfacePlacement(Pnt position, Quaternion rotation)
    {
        // Placement failures are shown to the user, and the call still returns true because the
        // gesture was handled here.
        if (_TargetEntity is not Body body) return false;
        if (_SurfaceProjection?.RequiresChartInput != true &&
            !HasMappedArtwork(body)) return false;
        try { TransformUtils.TrySetBodyPlacement(body, position, rotation); }
        catch (SurfaceMappingException ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                "Mapped artwork placement: {0}", ex);
            Messages.Error(ex.Message);
        }
        return true;
    }

    /// <summary>
    /// Counters of full surface frame projection passes and of cache hits.
    /// </summary>
    internal long SurfaceFrameProjectionPasses { get; private set; }
    internal long SurfaceFrameCacheHits { get; private set; }

    /// <summary>
    /// Cache key for the projected surface frame of the box. Mouse-move deltas
    /// do not participate in this identity.
    /// </summary>
    private readonly record struct SurfaceFrameKey(
        ProjectedTextSurface Surface,
        Pnt Min,
        Pnt Max,
        Trsf Transformation,
        Trsf SurfacePreview,
        double SkewX,
        double SkewY,
        OperationMode Mode,
        BoundingBoxType BoxType,
        bool IsSkewing,
        int SkewHandle,
        int Handles,
        bool HasRotationCenter,
        Pnt RotationCenter);

    /// <summary>
    /// Cached result of the last projection pass: outline segments, projected handle and center
    /// positions with their unprojected sources, and whether any of them failed.
    /// </summary>
    private SurfaceFrameKey? _SurfaceFrameState;
    private List<(Pnt, Pnt)> _SurfaceFrameSegments;
    private Pnt?[] _SurfaceFrameHandles;
    private Pnt?[] _SurfaceFrameSources;
    private Pnt? _SurfaceFrameRotation;
    private Pnt? _SurfaceFrameRotationSource;
    private bool _SurfaceFrameMissingHandles;

    private void _ForgetSurfaceFrame()
    {
        _SurfaceFrameState = null;
        _SurfaceFrameSegments = null;
        _SurfaceFrameHandles = _SurfaceFrameSources = null;
        _SurfaceFrameRotation = _SurfaceFrameRotationSource = null;
        _SurfaceFrameMissingHandles = false;
    }

    /// <summary>
    /// Bit i is set for each live handle; handles 0, 1 and 3 give 0b1011 = 11. Twenty-six handles
    /// fit in an int.
    /// </summary>
    private int _SurfaceHandleMask()
    {
        var result = 0;
        if (_Handles != null)
            for (var i = 0; i < _Handles.Length; i++)
                if (_Handles[i] != null) result |= 1 << i;
        return result;
    }

    /// <summary>
    /// Projects the XY frame onto the surface, reusing the cached result when the key is unchanged.
    /// When surface controls are off, the box is not XY, absent or void, or the action is inactive,
    /// it clears the surface outline instead. A cache hit with reinstallMarkers false stops before
    /// touching any visual.
    /// </summary>
    private void _UpdateCachedSurfaceVisuals(
        Trsf transformation, bool reinstallMarkers = true)
    {
        if (!_UseSurfaceControls || !_IsXY || _Box is null || _Box.IsVoid() || !IsActive)
        {
            _ClearSurfaceLines();
            _SurfaceMissingHandles = false;
            return;
        }

        var min = _Box.CornerMin();
        var max = _Box.CornerMax();
        var key = new SurfaceFrameKey(_SurfaceProjection, min, max, transformation,
            _SurfaceProjection.PreviewTransformation, _SkewX, _SkewY,
            _CurrentMode, _BoxType, _IsSkewing, _RotatingHandleIndex,
            _SurfaceHandleMask(), _RotationCenterHandle != null, _RotationCenter);
        if (!_SurfaceFrameState.HasValue || !_SurfaceFrameState.Value.Equals(key))
        {
            SurfaceFrameProjectionPasses++;
            var extent = new Vec(min, max).ToXYZ();
            var segments = new List<(Pnt, Pnt)>();
            const double maxEdgeMm = 0.5;
            // Outside rotate mode the four z = 0 edges are sampled every 0.5 world units, clamped
            // to 4-64 steps: a 10-long edge takes 20 steps, a 1-long edge 4 and a 100-long edge
            // 64. Samples are joined only when both hit or both miss, so no segment joins a
            // surface point to a plane point.
            if (_CurrentMode != OperationMode.Rotate)
                for (var i = 0; i < 4; i++)
                {
                    var fromLocal = _GetSkewedPointWithExpand(
                        _LinePositions[i].Item1, min, extent, 0);
                    var toLocal = _GetSkewedPointWithExpand(
                        _LinePositions[i].Item2, min, extent, 0);
                    var fromWorld = fromLocal.Transformed(transformation);
                    var toWorld = toLocal.Transformed(transformation);
                    var span = new Vec(fromWorld, toWorld);
                    var steps = (int)Math.Clamp(Math.Ceiling(
                        fromWorld.Distance(toWorld) / maxEdgeMm), 4, 64);
                    Pnt? previous = null;
                    bool previousHit = false;
                    for (var step = 0; step <= steps; step++)
                    {
                        var sample = fromWorld.Translated(
                            span.Multiplied(step / (double)steps));
                        var hit = _SurfaceProjection.TryProject(sample, out var display);
                        if (!hit && (_SurfaceProjection.IsAnalyticCylinder ||
                            _SurfaceProjection.RequiresChartInput))
                        {
                            // A miss leaves the surface; never substitute a
                            // Cartesian line here.
                            previous = null;
                            continue;
                        }
                        // On Cartesian surfaces a missed sample is drawn at its source point.
                        if (!hit) display = sample;
                        if (previous is Pnt point && previousHit == hit &&
                            point.Distance(display) > 1e-8)
                        {
                            segments.Add((point, display));
                        }
                        previous = display;
                        previousHit = hit;
                    }
                }

            // Handles and the center marker are projected with their unprojected sources kept for
            // input anchoring; any failure marks the frame as missing handles.
            var handleSources = new Pnt?[_Handles?.Length ?? 0];
            var handles = new Pnt?[handleSources.Length];
            var missingHandles = false;
            for (var i = 0; i < handleSources.Length; i++)
            {
                if (_Handles[i] == null) continue;
                var sourceLocal = _GetSkewedPointWithExpand(
                    _HandlePositions[i], min, extent, 0);
                var sourceWorld = sourceLocal.Transformed(transformation);
                if (_TryProjectDisplayHandle(sourceWorld,
                        out var display, out var anchor))
                {
                    handles[i] = display;
                    handleSources[i] = anchor;
                }
                else missingHandles = true;
            }
            Pnt? rotation = null;
            Pnt? rotationSource = null;
            if (_RotationCenterHandle != null)
            {
                if (_TryProjectDisplayHandle(
                        _RotationCenter.Transformed(transformation),
                        out var display, out var anchor))
                {
                    rotation = display;
                    rotationSource = anchor;
                }
                else missingHandles = true;
            }
            _SurfaceFrameSegments = segments;
            _SurfaceFrameHandles = handles;
            _SurfaceFrameSources = handleSources;
            _SurfaceFrameRotation = rotation;
            _SurfaceFrameRotationSource = rotationSource;
            _SurfaceFrameMissingHandles = missingHandles;
            _SurfaceFrameState = key;
        }
        else
        {
            SurfaceFrameCacheHits++;
            if (!reinstallMarkers)
                return;
        }

        // The outline is created once and its segments replaced; projected handles are placed in
        // world space with an identity local transformation, and unprojectable handles and the
        // center marker are removed.
        var color = _CurrentMode == OperationMode.Rotate ? _RotateColor :
            _BoxType == BoundingBoxType.AABB ? _AabbColor : _ObbColor;
        if (_SurfaceOutline == null)
        {
            _SurfaceOutline = new SurfaceBoxOutline(WorkspaceController);
            Add(_SurfaceOutline);
        }
        _SurfaceSegmentCount = _SurfaceFrameSegments.Count;
        _SurfaceOutline.SetSegments(_SurfaceFrameSegments, color);
        _SurfaceMissingHandles = _SurfaceFrameMissingHandles;
        // A copy is stored so later writes to the live array leave the cached sources untouched.
        _SurfaceHandleSources =
            (Pnt?[])_SurfaceFrameSources.Clone();
        if (_Handles != null)
            for (var i = 0; i < _Handles.Length; i++)
            {
                if (_Handles[i] == null) continue;
                if (_SurfaceFrameHandles[i] is Pnt display)
                {
                    _Handles[i].Set(display);
                    _Handles[i].SetLocalTransformation(Trsf.Identity);
                }
                else
                {
                    Remove(_Handles[i]);
                    _Handles[i] = null;
                }
            }

        _SurfaceRotationCenterSource = _SurfaceFrameRotationSource;
        if (_RotationCenterHandle != null)
        {
            if (_SurfaceFrameRotation is Pnt center)
            {
                _RotationCenterHandle.Set(center);
                _RotationCenterHandle.SetLocalTransformation(Trsf.Identity);
            }
            else
            {
                Remove(_RotationCenterHandle);
                _RotationCenterHandle = null;
            }
        }
        // The key records the handle set after removals, so the next call with the same state is a
        // cache hit instead of a new pass.
        _SurfaceFrameState = _SurfaceFrameState.Value with
        {
            Handles = _SurfaceHandleMask(),
            HasRotationCenter = _RotationCenterHandle != null
        };
    }

    /// <summary>
    /// Surface controls are active for any projection that does not keep using the source box.
    /// </summary>
    private bool _UseSurfaceControls =>
        _SurfaceProjection != null && !_SurfaceProjection.UsesSourceBox;

    private void _RefreshOwnedSurfaceProjection()
    {
        // An owner can explicitly provide a shared ProjectedTextSurface, so it
        // must keep ownership and disposal responsibility.
        if (_SurfaceProjection != null &&
            !ReferenceEquals(_SurfaceProjection, _OwnedSurfaceProjection))
            return;
        // The projection is not replaced during an active handle/body drag.
        if (_IsTranslating || _IsRotating || _IsSkewing ||
            _IsMovingRotationCenter || _MoveMode >= 0) return;
        // A mapped projection is wanted only for an XY frame in normal 3D mode with an unlocked
        // viewport, when the target is a Shape2D with an enabled 3D custom-backing engraving and
        // is not a PathCurve with an archived projection and no enabled fill.
        var body = _TargetEntity as Body;
        var x3dConterpart =
            _IsXY && (WorkspaceController?.IsNormalThreeDModeActive ?? false) &&
            (WorkspaceController.ActiveViewControlller?.LockedToPlane == false);
        var color = x3dConterpart &&
            body?.Shape is Shape2D shape2D &&
            shape2D is not PathCurve { HasArchivedSurfaceProjection: true,
                Engraving: { HasEnabledFill: false } } &&
            body.Shape is IEngravable
            { Engraving: { Enable3D: true, Model3D: CustomBackingModel } };
        // A current owned projection is kept, and with none wanted and none owned there is nothing
        // to do. Otherwise SetSurfaceProjection disposes the old owned one and the new one,
        // possibly null, becomes owned.
        if (color && _OwnedSurfaceProjection?.IsCurrent(body) == true)
            return;
        if (!color && _OwnedSurfaceProjection is null) return;
        var projection = color ?
            ProjectedTextSurface.TryCreateMapped(body) :
            null;
        SetSurfaceProjection(projection, update: false);
        _OwnedSurfaceProjection = projection;
    }

    /// <summary>
    /// Assigning from outside rebuilds the frame and leaves the projection unowned, so this class
    /// does not dispose it.
    /// </summary>
    internal ProjectedTextSurface SurfaceProjection
    {
        get => _SurfaceProjection;
        set => SetSurfaceProjection(value, update: true);
    }

    /// <summary>
    /// Switching projections ends any artwork preview, resets surface input state and clears the
    /// outline cache. Assigning the current instance again does nothing.
    /// </summary>
    internal void SetSurfaceProjection(
        ProjectedTextSurface projection, bool update)
    {
        if (ReferenceEquals(_SurfaceProjection, projection)) return;
        _ClearSurfaceArtworkPreview();
        // Dispose the owned projection before a new one replaces it.
        _OwnedSurfaceProjection?.Dispose();
        _OwnedSurfaceProjection = null;
        _SurfaceProjection = projection;
        _SurfaceInputAnchor = null;
        _SurfaceDragPlane = null;
        _ClearSurfaceLines();
        if (update) _Update();
    }

    /// <summary>
    /// True only while at least one handle's AIS object exists and is not disposed.
    /// </summary>
    internal bool HasActiveHandles =>
        IsActive && _Box != null && !_Box.IsVoid() && _Handles?.Any(
            handle => handle?.AisObject is { } ais && !ais.IsDisposed()) == true;

    /// <summary>
    /// Shows a surface rotation preview by composing a world rotation onto the start
    /// transformation; handles that failed to project get a full rebuild first.
    /// </summary>
    internal void UpdateSurfaceRotationPreview(Trsf worldRotation)
    {
        if (!_UseSurfaceControls) return;
        if (_SurfaceMissingHandles) _Update();
        _UpdateSurfaceVisuals(worldRotation.Multiplied(_StartTransformation));
        WorkspaceController.Invalidate();
    }

    /// <summary>
    /// Finds the source point under the pointer for surface controls. During a drag the pointer is
    /// cast onto the fixed drag plane, and its offset from the press, flattened into the box plane
    /// of the drag-start transformation, is added to the source start: with an unrotated box, a
    /// pointer offset of (3,1,2) moves the source by (3,1,0). Otherwise the pointer is unprojected
    /// from the surface using the anchor as a hint.
    /// </summary>
    private bool _TryGetSurfaceInput(MouseEventData data, out Pnt point)
    {
        point = Pnt.Origin;
        if (_SurfaceProjection is { } && _SurfaceDragPlane is Pln dragPlane)
        {
            if (!WorkspaceController.ActiveViewControlller.ScreenToPoint(
                    dragPlane, (int)data.ScreenPoint.X,
                    (int)data.ScreenPoint.Y, out var pointerOnDragPlane))
                return false;
            var pointerDelta = new Vec(_SurfaceDragPointerStart,
                pointerOnDragPlane)
                .Transformed(_SurfaceDragTransformation.Inverted());
            point = _SurfaceDragSourceStart.Translated(
                new Vec(pointerDelta.X, pointerDelta.Y, 0)
                    .Transformed(_SurfaceDragTransformation));
            return double.IsFinite(point.X) && double.IsFinite(point.Y) &&
                   double.IsFinite(point.Z);
        }

        if (_SurfaceProjection == null) return false;
        if (!_SurfaceProjection.TryUnproject(WorkspaceController.ActiveViewControlller,
                (int)data.ScreenPoint.X, (int)data.ScreenPoint.Y, _SurfaceInputAnchor,
                out point))
        {
            // Chart-input surfaces accept only unprojected points.
            if (_SurfaceProjection.RequiresChartInput) return false;
            // Fall back to the source XY plane, but only for points that do
            // not lie on the surface.
            var axis = new Ax3(Pnt.Origin, Dir.DZ, Dir.DX);
            var plane = new Pln(axis.Transformed(_Transformation));
            if (!WorkspaceController.ActiveViewControlller.ScreenToPoint(
                    plane, (int)data.ScreenPoint.X, (int)data.ScreenPoint.Y,
                    out point) ||
                _SurfaceProjection.TryProject(point, out _))
                return false;
        }
        // A successful result becomes the anchor for the next lookup.
        _SurfaceInputAnchor = point;
        return true;
    }

    /// <summary>
    /// Fixes the plane and start points for a surface drag. Without surface controls it succeeds at
    /// once; chart-input surfaces return true without a drag plane, so their input keeps coming
    /// from unprojection. Fails when no start point is found or the pointer misses the plane.
    /// </summary>
    private bool _BeginSurfaceDrag(MouseEventData data, bool alongAxis = false)
    {
        if (!_UseSurfaceControls) return true;
        _SurfaceDragPlane = null;
        Pnt sourcePoint;
        if (_SurfaceInputAnchor is Pnt anchored)
            sourcePoint = anchored;
        else if (!_TryGetSurfaceInput(data, out sourcePoint))
            return false;
        if (_SurfaceProjection.RequiresChartInput) return true;
        if (!_SurfaceProjection.TryProject(sourcePoint,
                out var pointOnSurface))
            pointOnSurface = sourcePoint;

        // The drag plane passes through the picked surface point. Axis drags
        // use the plane containing the axis that faces the camera; otherwise
        // the body Z axis is used unless it is edge-on to the view.
        var worldZAxis = Dir.DZ.Transformed(_Transformation);
        var viewDirection = WorkspaceController.ActiveViewport.GetViewDirection();
        if (alongAxis)
        {
            var viewVec = viewDirection.ToVec();
            var axisVec = _Axis.Direction.ToVec();
            var orthogonal = viewVec.Subtracted(axisVec.Multiplied(viewVec.Dot(axisVec)));
            worldZAxis = orthogonal.Magnitude() > 1e-8 ? orthogonal.ToDir() : viewDirection;
        }
        else if (Math.Abs(worldZAxis.Dot(viewDirection)) < 0.05)
        {
            // The body Z counts as edge-on when its dot product with the view direction is below
            // 0.05 in magnitude.
            worldZAxis = viewDirection;
        }
        var dragPlane = new Pln(pointOnSurface, worldZAxis);
        if (!WorkspaceController.ActiveViewControlller.ScreenToPoint(
                dragPlane, (int)data.ScreenPoint.X, (int)data.ScreenPoint.Y,
                out _SurfaceDragPointerStart))
        {
            return false;
        }
        _SurfaceDragSourceStart = sourcePoint;
        // Keep the transformation with the plane for the whole gesture.
        _SurfaceDragTransformation = _Transformation;
        _SurfaceDragPlane = dragPlane;
        return true;
    }

    /// <summary>
    /// Drops the cached frame and removes the surface outline.
    /// </summary>
    private void _ClearSurfaceLines()
    {
        _ForgetSurfaceFrame();
        if (_SurfaceOutline != null) Remove(_SurfaceOutline);
        _SurfaceOutline = null;
        _SurfaceSegmentCount = 0;
    }

    /// <summary>
    /// Projects a handle source; on a cylinder or chart surface a miss fails, elsewhere the finite
    /// source point is shown as it is. sourceAnchor is always the source point.
    /// </summary>
    private bool _TryProjectDisplayHandle(
        Pnt source, out Pnt projected, out Pnt sourceAnchor)
    {
        sourceAnchor = source;
        if (_SurfaceProjection.TryProject(source, out projected)) return true;
        if (_SurfaceProjection.IsAnalyticCylinder ||
            _SurfaceProjection.RequiresChartInput)
        {
            return false;
        }

        projected = source;
        // Cartesian projections fall back to the source point.
        return double.IsFinite(source.X) && double.IsFinite(source.Y) &&
               double.IsFinite(source.Z);
    }

    /// <summary>
    /// Every visual update goes through the cache with markers reinstalled.
    /// </summary>
    private void _UpdateSurfaceVisuals(Trsf transformation) =>
        _UpdateCachedSurfaceVisuals(transformation);
}
