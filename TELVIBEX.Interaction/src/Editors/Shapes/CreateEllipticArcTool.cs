/*
 * Runs an interactive tool that builds a chain of arcs, each with a center, radius and start and
 * end angles, from clicks on the working plane. The first click fixes the plane and the start
 * point and creates a preview body. The next two clicks define a three-point arc, and each later
 * click adds an arc tangent to the last one. Hovering rebuilds a candidate arc, republishes the
 * preview and draws dashed guide lines. A right click finishes the chain open and C closes it;
 * _ChainVersion and _IsOwnerContext are rechecked after outside calls so that results from a reset
 * chain or a changed context are dropped.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;


public class CreateEllipticArcTool : Tool
{
    /// <summary>
    /// Input stages in order; NextEnd repeats for every further tangent arc until the chain is
    /// finished, and _ResetChain goes back to FirstPoint.
    /// </summary>
    private enum Phase
    {
        FirstPoint,
        SecondPoint,
        ThirdPoint,
        NextEnd
    }

    public override bool AllowEditorTools => true;
    /// <summary>
    /// With StartMiddleEnd the second click is the middle point and the third is the end; otherwise
    /// they swap. This drives both arc construction in _TryBuildArc and the hint keys in _SetHint.
    /// </summary>
    public ArcInputOrder InputOrder { get; }

    private Phase _Phase;
    /// <summary>
    /// Candidate arc under the cursor; it is appended after the confirmed arcs in the preview only
    /// and is cleared on every click.
    /// </summary>
    private ArcCreationSegment? _HoverArc;
    /// <summary>
    /// Start point in plane parameter coordinates; every path segment is stored relative to it
    /// because the preview body is positioned at this point.
    /// </summary>
    private Pnt2d _FirstPoint;
    private Pnt2d _SecondPoint;
    /// <summary>
    /// Arcs accepted by clicks, in order; the last one is the tangent base during NextEnd and its
    /// end closes the path.
    /// </summary>
    private readonly List<ArcCreationSegment> _ConfirmedArcs = [];
    /// <summary>
    /// Guide slots: index 0 runs from the first point to the cursor or second point, index 1 from
    /// the second point to the cursor; a slot can hold null.
    /// </summary>
    private readonly List<AIS_Line> _GuideLines = [];
    /// <summary>
    /// Set on mouse down so that a mouse up with no matching down inside this tool places no point.
    /// </summary>
    private bool _IsLeftDown;

    /// <summary>
    /// Generation counter, incremented by _ResetChain and Cleanup; callers capture it before input
    /// calls and drop their point if it has changed.
    /// </summary>
    private int _ChainVersion;
    private Model? _OwnerModel;
    private Workspace? _TargetWorkspace;
    private InteractiveContext? _TargetContext;
    private IHudManager? _OwnerHud;
    private LineCreationInput _Input = null!;
    private Snap3D? _ObjectSnap;
    private PathCurve? _PreviewShape;
    private VisualObject? _VisualShape;
    private bool _IsTemporaryVisual;
    private Coord2DHudElement? _Coord2DHudElement;
    /// <summary>
    /// The plane and rotation are frozen at the first click; later points are projected onto this
    /// plane until the chain resets.
    /// </summary>
    private Pln _Plane;
    private Quaternion _PlaneRotation;
    /// <summary>
    /// Last viewport that delivered a point; guide lines are drawn only while it has a render
    /// window.
    /// </summary>
    private ViewportController? _LastView;

    public CreateEllipticArcTool(ArcInputOrder inputOrder = ArcInputOrder.StartMiddleEnd)
    {
        InputOrder = inputOrder;
    }

    /// <summary>
    /// Captures model, workspace and context first so _IsOwnerContext has references to compare
    /// against.
    /// </summary>
    protected override bool OnStart()
    {
        _OwnerModel = WorkspaceController?.Workspace?.Model;
        _TargetWorkspace = WorkspaceController?.Workspace;
        _TargetContext = InteractiveContext.Current;
        if (!_IsOwnerContext())
            return false;

        // Clearing the selection can change the current context, so ownership is checked again
        // after it.
        WorkspaceController!.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);
        if (!_IsOwnerContext())
            return false;

        _OwnerHud = WorkspaceController.HudManager;
        if (_TargetWorkspace is not null)
            _TargetWorkspace.PropertyChanged += _WorkspaceChanged;
        if (_TargetContext is not null)
            _TargetContext.PropertyChanged += _ContextChanged;

        _ObjectSnap = SetSnapHandler(new Snap3D { SupportedModes = SnapModes.Vertex | SnapModes.Edge });
        OpenSelectionContext();
        _Input = new LineCreationInput(
            WorkspaceController,
            _TargetContext!,
            _ObjectSnap,
            _RefreshInput,
            _PointerUnavailable);

        _Coord2DHudElement = new Coord2DHudElement();
        _OwnerHud?.AddElement(_Coord2DHudElement);
        _OwnerHud?.SetCursor(this, Cursors.SetPoint);
        _SetHint();

        // If anything changed during setup, Cleanup undoes the subscriptions and HUD changes and
        // the start fails.
        if (_IsOwnerContext())
            return true;

        Cleanup();
        return false;
    }

    /// <summary>
    /// True only when the controller is alive and the captured model, workspace, context and
    /// controller still refer to one another and to CoreContext.Current; any mismatch means the
    /// captured references are stale.
    /// </summary>
    private bool _IsOwnerContext()
    {
        if (WorkspaceController is not { IsDisposed: false } controller ||
            _OwnerModel is null ||
            _TargetWorkspace is null ||
            _TargetContext is null ||
            InteractiveContext.Current != _TargetContext ||
            _TargetContext.WorkspaceController != controller ||
            controller.Workspace != _TargetWorkspace ||
            _TargetWorkspace.Model != _OwnerModel)
        {
            return false;
        }

        return CoreContext.Current?.Document == _OwnerModel &&
               CoreContext.Current?.Workspace == _TargetWorkspace;
    }

    private bool _CanProcessInput()
    {
        return IsActive && _IsOwnerContext();
    }

    /// <summary>
    /// A preview exists only after the first point; the reference check keeps a shape that was
    /// replaced or removed from being edited.
    /// </summary>
    private bool _OwnsPreview(PathCurve? shape)
    {
        return shape is not null &&
               _CanProcessInput() &&
               _Phase != Phase.FirstPoint &&
               ReferenceEquals(_PreviewShape, shape);
    }

    /// <summary>
    /// Used by _Finish between steps: the chain must be the same generation, on the same model and
    /// workspace, with the working plane still at the frozen position.
    /// </summary>
    private bool _IsSameChain(
        int version,
        Model? owner,
        Workspace? workspace,
        Pln plane)
    {
        return _CanProcessInput() &&
               version == _ChainVersion &&
               ReferenceEquals(_OwnerModel, owner) &&
               ReferenceEquals(_TargetWorkspace, workspace) &&
               plane.Position.Equals(workspace?.WorkingPlane.Position);
    }

    private void _ContextChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs propertyArgs)
    {
        // Only changes of document, workspace or controller can break ownership; other properties
        // are ignored.
        if (!ReferenceEquals(sender, _TargetContext) ||
            !IsActive ||
            propertyArgs.PropertyName is not ("Document" or "Workspace" or "WorkspaceController"))
        {
            return;
        }

        if (!_IsOwnerContext())
            Cancel(false);
    }

    private void _WorkspaceChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs propertyArgs)
    {
        if (!ReferenceEquals(sender, _TargetWorkspace) || !IsActive)
            return;
        if (!_IsOwnerContext())
        {
            Cancel(false);
        }
        else if (propertyArgs.PropertyName == nameof(Workspace.WorkingPlane))
        {
            _ResetChain();
        }
    }

    /// <summary>
    /// Before the first point there is no frozen plane, so any plane passes; otherwise a changed
    /// position resets the chain and reports false.
    /// </summary>
    private bool _CheckPlane()
    {
        if (_Phase == Phase.FirstPoint ||
            _Plane.Position.Equals(_TargetWorkspace!.WorkingPlane.Position))
        {
            return true;
        }

        _ResetChain();
        return false;
    }

    public override bool OnMouseDown(MouseEventData data)
    {
        if (!_CanProcessInput())
            return false;
        // The result is not used here; a reset chain still lets the press register so the next
        // release places a first point.
        _CheckPlane();
        _IsLeftDown = true;
        return true;
    }

    public override bool OnMouseUp(MouseEventData data)
    {
        if (!_CanProcessInput())
            return false;
        var wasLeftDown = _IsLeftDown;
        _IsLeftDown = false;
        // A release with no press inside this tool, or on a plane that just reset the chain,
        // places nothing.
        if (!_CheckPlane() || !wasLeftDown)
            return true;

        // The first point uses the current working plane and its rotation; later points use the
        // frozen ones.
        var plane = _Phase == Phase.FirstPoint ? _TargetWorkspace!.WorkingPlane : _Plane;
        var planeOrientation = _Phase == Phase.FirstPoint
            ? _TargetWorkspace!.GetWorkingPlaneRotation()
            : _PlaneRotation;
        var chainVersion = _ChainVersion;
        if (!_Input.TryGetPoint(data, plane, out var world) || !_CanProcessInput())
            return true;
        // TryGetPoint can run callbacks that reset the chain; a point from a discarded generation
        // is dropped and the input state cleared.
        if (chainVersion != _ChainVersion)
        {
            _Input.Reset();
            return true;
        }

        var point = plane.Parameters(world);
        _LastView = data.ViewportController;
        if (_Phase == Phase.FirstPoint)
        {
            _Plane = plane;
            _PlaneRotation = planeOrientation;
            _FirstPoint = point;
            _Phase = Phase.SecondPoint;
            // The preview is created right after the first point; if ownership is lost while the
            // body is set up, the click stops here.
            if (!_EnsurePreviewShape())
                return true;
        }
        else if (_Phase == Phase.SecondPoint)
        {
            // A second point identical to the first cannot define an arc, so it is rejected and
            // the phase stays.
            if (ArcCreationGeometry.Exact(_FirstPoint, point))
            {
                _SetInvalidHint();
                return true;
            }
            _SecondPoint = point;
            _Phase = Phase.ThirdPoint;
        }
        else
        {
            // An invalid third or tangent point keeps the phase; the preview is republished with
            // only the confirmed arcs.
            if (!_TryBuildArc(point, out var arc))
            {
                _HoverArc = null;
                _PublishPreview();
                _SetInvalidHint();
                return true;
            }
            // After the first arc every click moves to or stays in NextEnd, so each further point
            // adds a tangent arc.
            _ConfirmedArcs.Add(arc);
            _Phase = Phase.NextEnd;
        }

        _HoverArc = null;
        _RemoveGuides();
        _PublishPreview();
        // Publishing the preview can raise events, so ownership is checked before the input and
        // HUD are touched.
        if (!_CanProcessInput())
            return true;
        _Input.SetEffectivePoint(world);
        _Coord2DHudElement?.SetValues(point.X, point.Y);
        _SetHint();
        return true;
    }

    public override bool OnMouseMove(MouseEventData data)
    {
        if (!_CanProcessInput())
            return false;
        _CheckPlane();
        var plane = _Phase == Phase.FirstPoint ? _TargetWorkspace!.WorkingPlane : _Plane;
        var chainVersion = _ChainVersion;
        if (!_Input.TryGetPoint(data, plane, out var world) || !_CanProcessInput())
        {
            _PointerUnavailable();
            return true;
        }
        // Same generation guard as in OnMouseUp: a hover point from a reset chain is ignored.
        if (chainVersion != _ChainVersion)
        {
            _Input.Reset();
            return true;
        }
        _LastView = data.ViewportController;
        _AcceptHover(plane, world);
        return true;
    }

    /// <summary>
    /// Callback from LineCreationInput when modifier keys change; it re-evaluates the current point
    /// through TryRefresh with the new modifiers.
    /// </summary>
    private void _RefreshInput(ModifierKeys modifiers)
    {
        if (!_CanProcessInput() || _Input is null || !_CheckPlane())
            return;
        var plane = _Phase == Phase.FirstPoint ? _TargetWorkspace!.WorkingPlane : _Plane;
        var chainVersion = _ChainVersion;
        if (!_Input.TryRefresh(plane, modifiers, out var world) || !_CanProcessInput())
        {
            _PointerUnavailable();
            return;
        }
        if (chainVersion != _ChainVersion)
        {
            _Input.Reset();
            return;
        }
        _AcceptHover(plane, world);
    }

    /// <summary>
    /// Candidate arcs are built only in ThirdPoint and NextEnd; in earlier phases only the
    /// coordinates, guides and hint change.
    /// </summary>
    private void _AcceptHover(Pln plane, Pnt world)
    {
        var point = plane.Parameters(world);
        _Coord2DHudElement?.SetValues(point.X, point.Y);
        _HoverArc = null;
        var valid = true;
        if (_Phase is Phase.ThirdPoint or Phase.NextEnd)
        {
            valid = _TryBuildArc(point, out var arc);
            if (valid)
                _HoverArc = arc;
            _PublishPreview();
        }
        if (!_CanProcessInput())
            return;
        _UpdateGuides(point);
        _Input.SetEffectivePoint(world);
        if (valid)
            _SetHint();
        else
            _SetInvalidHint();
    }

    /// <summary>
    /// In NextEnd the arc is tangent to the last confirmed arc. Otherwise the three-point arc uses
    /// the cursor as end (StartMiddleEnd) or as middle (StartEndMiddle). A built arc is still
    /// rejected when HasFaithfulPathRepresentation fails relative to the first point.
    /// </summary>
    private bool _TryBuildArc(Pnt2d point, out ArcCreationSegment arc)
    {
        var built = _Phase == Phase.NextEnd
            ? ArcCreationGeometry.TryTangent(_ConfirmedArcs[^1], point, out arc)
            : InputOrder == ArcInputOrder.StartMiddleEnd
                ? ArcCreationGeometry.TryThreePoints(_FirstPoint, _SecondPoint, point, out arc)
                : ArcCreationGeometry.TryThreePoints(_FirstPoint, point, _SecondPoint, out arc);
        return built && ArcCreationGeometry.HasFaithfulPathRepresentation(arc, _FirstPoint);
    }

    public override bool OnKeyPressed(Key key, ModifierKeys modifiers)
    {
        if (!_CanProcessInput())
            return false;
        // C with no modifier or with Shift closes and finishes the chain, and Escape cancels it;
        // Shift and Ctrl presses only re-evaluate the point.
        if (key == Key.C && (modifiers == ModifierKeys.None || modifiers == ModifierKeys.Shift))
        {
            _Finish(true);
            return true;
        }
        if (key == Key.Escape)
        {
            Cancel(false);
            return true;
        }
        return _RefreshModifier(key, modifiers) || base.OnKeyPressed(key, modifiers);
    }

    public override bool OnKeyReleased(Key key, ModifierKeys modifiers)
    {
        return _RefreshModifier(key, modifiers) || base.OnKeyReleased(key, modifiers);
    }

    private bool _RefreshModifier(Key key, ModifierKeys modifiers)
    {
        if (!_CanProcessInput() ||
            key is not (Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl))
        {
            return false;
        }
        _RefreshInput(modifiers);
        return true;
    }

    /// <summary>
    /// Only right clicks from this tool's own controller finish the chain open; others are left to
    /// other handlers.
    /// </summary>
    public override bool OnViewportRightClick(ViewportController viewportController)
    {
        if (!_CanProcessInput() ||
            !ReferenceEquals(viewportController?.WorkspaceController, WorkspaceController))
        {
            return false;
        }
        _Finish(false);
        return true;
    }

    /// <summary>
    /// Segments are relative to _FirstPoint. When closing, a straight line goes from the last end
    /// back to the origin unless they coincide exactly. Example: first point (10,5) and last end
    /// (14,8) give a line from (4,3) to (0,0).
    /// </summary>
    private CurvePath _BuildPath(bool includeHover, bool close)
    {
        var path = new CurvePath { IsClosed = close, OperandIndex = 0 };
        foreach (var arc in _ConfirmedArcs)
            path.Segments.Add(arc.ToPathSegment(_FirstPoint));
        if (includeHover && _HoverArc is { } hover)
            path.Segments.Add(hover.ToPathSegment(_FirstPoint));
        if (close && _ConfirmedArcs.Count > 0)
        {
            var end = _ConfirmedArcs[^1].End;
            if (!ArcCreationGeometry.Exact(end, _FirstPoint))
            {
                path.Segments.Add(new LineSegment(
                    new Pnt2d(end.X - _FirstPoint.X, end.Y - _FirstPoint.Y),
                    Pnt2d.Origin));
            }
        }
        return path;
    }

    private void _Finish(bool close)
    {
        if (!_CanProcessInput())
            return;
        // With no confirmed arc there is nothing to create, so the whole tool is cancelled.
        if (!_CheckPlane() || _ConfirmedArcs.Count == 0)
        {
            Cancel(false);
            return;
        }
        var shape = _PreviewShape;
        if (!_OwnsPreview(shape))
            return;
        // Captures references and the generation so each later step can confirm that the same
        // chain and preview are still in place.
        var owner = _OwnerModel;
        var workspace = _TargetWorkspace;
        var context = _TargetContext;
        var controller = WorkspaceController;
        var plane = _Plane;
        var chainVersion = _ChainVersion;
        _Input.Reset();
        if (!_IsSameChain(chainVersion, owner, workspace, plane) ||
            !_OwnsPreview(shape))
        {
            return;
        }
        _HoverArc = null;
        Shape result;
        Body body;
        // A single open arc becomes a native EllipticArc. Its center is relative to the first
        // point and its angles are converted from radians to degrees, so StartAngle π/2 becomes
        // 90. Engraving, position, rotation, layer and pen are copied from the preview body, with
        // a check after each step.
        if (!close && _ConfirmedArcs.Count == 1)
        {
            var arc = _ConfirmedArcs[0];
            var native = EllipticArc.CreatePreview(
                new Pnt2d(arc.Center.X - _FirstPoint.X, arc.Center.Y - _FirstPoint.Y),
                arc.Radius,
                arc.StartAngle * 180.0 / Math.PI,
                arc.EndAngle * 180.0 / Math.PI,
                arc.IsClockwise);
            native.Engraving = shape.Engraving.CreateDeepCopy();
            body = Body.CreateForImport(native);
            if (!_IsSameChain(chainVersion, owner, workspace, plane) ||
                !_OwnsPreview(shape))
            {
                return;
            }
            body.Position = shape.Body.Position;
            if (!_IsSameChain(chainVersion, owner, workspace, plane) ||
                !_OwnsPreview(shape))
            {
                return;
            }
            body.Rotation = shape.Body.Rotation;
            if (!_IsSameChain(chainVersion, owner, workspace, plane) ||
                !_OwnsPreview(shape))
            {
                return;
            }
            body.Layer = shape.Body.Layer;
            if (!_IsSameChain(chainVersion, owner, workspace, plane) ||
                !_OwnsPreview(shape))
            {
                return;
            }
            body.PenNumber = shape.Body.PenNumber;
            result = native;
        }
        else
        {
            // Any other case writes the final path, with no hover arc, into the preview shape
            // itself.
            shape.SetCurvePaths([_BuildPath(false, close)]);
            result = shape;
        }
        if (!_IsSameChain(chainVersion, owner, workspace, plane) ||
            !_OwnsPreview(shape))
        {
            return;
        }
        // The preview visual and guides are removed before the result is completed into the owner
        // model.
        _RemovePreview();
        _RemoveGuides();
        if (!_IsSameChain(chainVersion, owner, workspace, plane))
            return;
        var interactiveResult = result as EllipticArc;
        var created = interactiveResult?.CompletePreview(owner!) ??
                      ((PathCurve)result).CompletePreview(owner!);
        // The tool stops before selection; the new entity is selected only if the context still
        // matches the captured one.
        if (IsActive)
            Stop();
        if (controller?.IsDisposed == false &&
            InteractiveContext.Current == context &&
            context!.WorkspaceController == controller &&
            context.Document == owner &&
            context.Workspace == workspace &&
            created.Model == owner)
        {
            controller.Selection.SelectEntity(created, SelectionManager.SelectionMode.Exclusive);
            controller.Invalidate();
        }
    }

    /// <summary>
    /// Creates the preview once per chain. _PreviewShape is set before the body is set up so that
    /// _OwnsPreview passes during setup. The body is placed at the first point with the frozen
    /// rotation, on the active layer and with the current pen.
    /// </summary>
    private bool _EnsurePreviewShape()
    {
        if (!_CanProcessInput() || _Phase == Phase.FirstPoint)
            return false;
        if (_PreviewShape is not null)
            return true;
        var model = _OwnerModel;
        var shape = PathCurve.CreatePreview();
        _PreviewShape = shape;
        var body = Body.CreateForImport(shape);
        if (!_OwnsPreview(shape))
            return false;
        body.Position = _Plane.Value(_FirstPoint);
        if (!_OwnsPreview(shape))
            return false;
        body.Rotation = _PlaneRotation;
        if (!_OwnsPreview(shape))
            return false;
        body.Layer = model!.Layers.ActiveLayer;
        if (!_OwnsPreview(shape))
            return false;
        var pen = model.Pens?.GetPen(model.Pens.CurrentIndex);
        if (pen is not null)
        {
            body.PenNumber = pen.Index;
            if (!_OwnsPreview(shape))
                return false;
            // Takes the red, green and blue bytes of the pen color; for example 0xFF336699 gives
            // 0.2, 0.4 and 0.6.
            var rgb = pen.ColorArgb;
            shape.Engraving.OutlineColor = new Color(
                (rgb >> 16 & 0xFF) / 255f,
                (rgb >> 8 & 0xFF) / 255f,
                (rgb & 0xFF) / 255f);
        }
        return _OwnsPreview(shape);
    }

    /// <summary>
    /// Writes confirmed arcs plus the hover arc into the preview; an empty path removes the visual.
    /// </summary>
    private void _PublishPreview()
    {
        var shape = _PreviewShape;
        if (!_OwnsPreview(shape))
            return;
        var path = _BuildPath(true, false);
        shape.SetCurvePaths([path]);
        if (!_OwnsPreview(shape))
            return;
        if (path.Segments.Count == 0)
        {
            _RemoveVisual();
        }
        else if (_VisualShape is null)
        {
            // On a hidden layer a temporary ghosting visual keeps the preview visible; otherwise
            // the workspace's own visual for the body is used.
            var body = shape.Body;
            var isTemporary = body.Layer?.IsVisible == false;
            var visual = isTemporary
                ? new VisualShape(WorkspaceController!, body, VisualShape.Options.Ghosting)
                : WorkspaceController!.VisualObjects.Get(body);
            // If ownership was lost while the visual was being created, that visual is removed
            // again so it is not left behind.
            if (!_OwnsPreview(shape))
            {
                if (isTemporary)
                    visual?.Remove();
                else
                    WorkspaceController!.VisualObjects.Remove(body);
                return;
            }
            _VisualShape = visual;
            _IsTemporaryVisual = isTemporary;
            if (visual is not null)
                visual.IsSelectable = false;
        }
        // Temporary visuals are not managed by VisualObjects and need an explicit Update.
        if (_IsTemporaryVisual)
            _VisualShape?.Update();
        WorkspaceController!.Invalidate();
    }

    /// <summary>
    /// SecondPoint shows one guide from the first point to the cursor; ThirdPoint shows first to
    /// second and second to cursor; other phases show none.
    /// </summary>
    private void _UpdateGuides(Pnt2d cursor)
    {
        if (_Phase == Phase.FirstPoint || _Phase == Phase.NextEnd)
        {
            _RemoveGuides();
            return;
        }
        _SetGuide(
            0,
            _FirstPoint,
            _Phase == Phase.SecondPoint ? cursor : _SecondPoint);
        if (_Phase == Phase.ThirdPoint)
            _SetGuide(1, _SecondPoint, cursor);
    }

    /// <summary>
    /// Skips drawing without a live AIS context or render window. A zero-length guide removes its
    /// slot. The list is padded with nulls up to the index. New lines are dashed black and
    /// deactivated so they cannot be picked.
    /// </summary>
    private void _SetGuide(int index, Pnt2d start, Pnt2d end)
    {
        var context = WorkspaceController!.AisContext;
        if (context is null || context.IsDisposed() || _LastView?.HasRenderWindow != true)
            return;
        if (ArcCreationGeometry.Exact(start, end))
        {
            _RemoveGuideAt(index);
            return;
        }
        var startPoint = new Geom_CartesianPoint(_Plane.Value(start));
        var endPoint = new Geom_CartesianPoint(_Plane.Value(end));
        while (_GuideLines.Count <= index)
            _GuideLines.Add(null!);
        var line = _GuideLines[index];
        if (line is null)
        {
            line = new AIS_Line(startPoint, endPoint);
            line.Attributes().SetLineAspect(new Prs3d_LineAspect(Color.Black.ToQuantityColor(), Aspect_TypeOfLine.Dash, 1.0));
            _GuideLines[index] = line;
            context.Display(line, false);
            context.Deactivate(line);
        }
        else
        {
            line.SetPoints(startPoint, endPoint);
            context.Redisplay(line, false);
        }
        WorkspaceController.Invalidate();
    }

    /// <summary>
    /// The slot is cleared before removal, and the line is disposed in finally even if Remove
    /// throws.
    /// </summary>
    private void _RemoveGuideAt(int index)
    {
        if (index >= _GuideLines.Count)
            return;
        var guide = _GuideLines[index];
        _GuideLines[index] = null!;
        if (guide is null)
            return;
        var context = WorkspaceController?.AisContext;
        try
        {
            if (context is not null && !context.IsDisposed())
                context.Remove(guide, false);
        }
        finally
        {
            guide.Dispose();
        }
        WorkspaceController!.Invalidate();
    }

    /// <summary>
    /// Copies and clears the list first so it ends up empty even if a removal throws; every line is
    /// still disposed.
    /// </summary>
    private void _RemoveGuides()
    {
        var guides = _GuideLines.ToArray();
        _GuideLines.Clear();
        var context = WorkspaceController?.AisContext;
        foreach (var guide in guides)
        {
            if (guide is null)
                continue;
            try
            {
                if (context is not null && !context.IsDisposed())
                    context.Remove(guide, false);
            }
            finally
            {
                guide.Dispose();
            }
        }
    }

    /// <summary>
    /// Called when no point can be taken: it drops the press state, hover arc and guides so the
    /// preview shows only confirmed arcs.
    /// </summary>
    private void _PointerUnavailable()
    {
        if (!_CanProcessInput())
            return;
        _IsLeftDown = false;
        _HoverArc = null;
        _RemoveGuides();
        _PublishPreview();
    }

    /// <summary>
    /// Incrementing the version first makes callers that are still in progress discard their
    /// points; then all chain state, the preview and the guides are cleared.
    /// </summary>
    private void _ResetChain()
    {
        _ChainVersion++;
        _Input?.Reset();
        _ConfirmedArcs.Clear();
        _HoverArc = null;
        _Phase = Phase.FirstPoint;
        _IsLeftDown = false;
        _RemovePreview();
        _RemoveGuides();
        _SetHint();
        WorkspaceController!.Invalidate();
    }

    private void _RemovePreview()
    {
        _PreviewShape = null;
        _RemoveVisual();
    }

    /// <summary>
    /// Fields are cleared before removal so a re-entrant call sees no visual; temporary visuals are
    /// removed directly, workspace visuals through VisualObjects by entity.
    /// </summary>
    private void _RemoveVisual()
    {
        var visual = _VisualShape;
        var temporary = _IsTemporaryVisual;
        _VisualShape = null;
        _IsTemporaryVisual = false;
        if (visual is null)
            return;
        if (temporary)
            visual.Remove();
        else
            WorkspaceController!.VisualObjects.Remove(visual.Entity);
    }

    /// <summary>
    /// Middle and end hint keys swap according to InputOrder; NextEnd and any later phase use the
    /// next-end hint.
    /// </summary>
    private void _SetHint()
    {
        var key = _Phase switch
        {
            Phase.FirstPoint => "Hud_ArcFirstPoint",
            Phase.SecondPoint => InputOrder == ArcInputOrder.StartMiddleEnd
                ? "Hud_ArcMiddlePoint"
                : "Hud_ArcEndPoint",
            Phase.ThirdPoint => InputOrder == ArcInputOrder.StartMiddleEnd
                ? "Hud_ArcEndPoint"
                : "Hud_ArcMiddlePoint",
            _ => "Hud_ArcNextEnd"
        };
        _OwnerHud?.SetHintMessage(this, Tr.T(key));
    }

    private void _SetInvalidHint() =>
        _OwnerHud?.SetHintMessage(this, Tr.T("Hud_ArcInvalidPoints"));

    /// <summary>
    /// The version bump comes first so callbacks still running see a stale chain; the HUD element
    /// is disposed in finally even if an earlier step throws.
    /// </summary>
    protected override void Cleanup()
    {
        var hud = _Coord2DHudElement;
        try
        {
            _ChainVersion++;
            _Input?.Dispose();
            _Input = null!;
            if (_TargetContext is not null)
                _TargetContext.PropertyChanged -= _ContextChanged;
            if (_TargetWorkspace is not null)
                _TargetWorkspace.PropertyChanged -= _WorkspaceChanged;
            _ConfirmedArcs.Clear();
            _HoverArc = null;
            _IsLeftDown = false;
            _RemovePreview();
            _RemoveGuides();
            if (_Coord2DHudElement is not null)
                _OwnerHud?.RemoveElement(_Coord2DHudElement);
            _Coord2DHudElement = null;
            _OwnerHud?.SetHintMessage(this, null);
            _OwnerHud?.SetCursor(this, null);
            _OwnerHud = null;
            _OwnerModel = null;
            _TargetWorkspace = null;
            _TargetContext = null;
            _LastView = null;
            base.Cleanup();
            _ObjectSnap = null;
        }
        finally
        {
            hud?.Dispose();
        }
    }
}

/// <summary>
/// Variant where the second click gives the end point and the third click the middle point.
/// </summary>
public sealed class CreateEllipticArcSemTool : CreateEllipticArcTool
{
    public CreateEllipticArcSemTool()
        : base(ArcInputOrder.StartEndMiddle)
    {
    }
}
