/*
 * Lets the user drag out a polygon on the working plane and adds it to the document when the mouse
 * is released. Mouse down records the first corner on the plane and starts a drag. Each move or
 * snap refresh then updates the second corner and rebuilds a preview body, whose size and
 * placement come from _ComputeSize and _UpdatePreview. Mouse up builds a new polygon body from the
 * preview's settings, adds it, commits undo and selects it. Input points go through _ResolvePoint,
 * which prefers the grid-snap result. A drag is bound to the document, context and workspace
 * controller present at mouse down, and any change to them cancels it.
 */
using System;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public sealed class CreatePolygonTool: Tool
{
    #region Properties

    public override bool AllowEditorTools { get { return true; } }

    public override bool SuppressMouseMoveSelectionUpdate { get { return true; } }

    #endregion

    #region Private members

    private PrimitiveGridSnap _GridSnap;
    private InteractiveContext _Context;
    /// <summary>
    /// Document captured at mouse down. A drag stays valid only while the context and workspace
    /// still point at this same document, and _EndDrag sets it back to null.
    /// </summary>
    private Model _DragDocument;

    /// <summary>
    /// Working plane captured at mouse down, so every corner of one drag is projected onto the same
    /// plane even if the workspace's plane changes meanwhile.
    /// </summary>
    private Pln _Plane;
    /// <summary>
    /// Corners are 2D coordinates in _Plane. Their axis-aligned extent gives the polygon's width
    /// and height.
    /// </summary>
    private Pnt2d _FirstCorner;
    private Pnt2d _SecondCorner;
    private bool _IsDragging;
    /// <summary>
    /// Modifier keys from the latest move or snap refresh, replayed by _UpdatePendingPreview.
    /// </summary>
    private ModifierKeys _PreviewModifiers;

    private Polygon _PreviewPolygon;
    private VisualObject _PreviewVisual;
    /// <summary>
    /// True when _PreviewVisual is a standalone ghost for a body on a hidden layer. Such a ghost is
    /// removed directly instead of through the workspace's visual objects.
    /// </summary>
    private bool _IsTemporaryVisual;

    private Coord2DHudElement _CoordHud;
    private MultiValueHudElement _SizeHud;

    private Workspace _TargetWorkspace;

    #endregion

    #region Protected members

    protected override bool OnStart()
    {
        base.OnStart();

        // The snap helper calls _RefreshSnapInput with modifier keys, so the HUD and preview can
        // follow a recomputed snap point.
        _GridSnap = new PrimitiveGridSnap(WorkspaceController, InteractiveContext.Current, _RefreshSnapInput);
        WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);

        _TargetWorkspace = WorkspaceController.Workspace;
        if (_TargetWorkspace != null)
        {
            // Subscribed so the size HUD labels switch between mm and in when the ruler unit
            // changes. The same object is kept in _TargetWorkspace so Cleanup unsubscribes from
            // the workspace it subscribed to.
            _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
        }

        SetCursor(Cursors.SetPoint);
        _CoordHud = new Coord2DHudElement();
        Add(_CoordHud);
        SetHintMessage(Strings.Hint_DragSizePolygon);

        _Context = InteractiveContext.Current;
        // A change of document or workspace controller cancels an active drag through
        // _Context_PropertyChanged.
        _Context.PropertyChanged += _Context_PropertyChanged;

        return true;
    }

    public override bool OnViewportRightClick(ViewportController viewportController)
    {
        Cancel();
        return true;
    }

    protected override void Cleanup()
    {
        // Null-conditional calls let Cleanup run when some of these were never created.
        _GridSnap?.Dispose();
        _GridSnap = null;

        _CoordHud?.Dispose();
        _CoordHud = null;

        if (_Context != null)
        {
            _Context.PropertyChanged -= _Context_PropertyChanged;
        }

        _Context = null;
        _IsDragging = false;
        _DragDocument = null;

        _RemovePreview();

        if (_TargetWorkspace != null)
        {
            _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _TargetWorkspace = null;
        }

        base.Cleanup();

        _SizeHud = null;
        _CoordHud = null;
    }

    #endregion

    #region Mouse handlers

    public override bool OnMouseDown(MouseEventData data)
    {
        // After Cleanup _GridSnap is null, so a late mouse event is ignored and reported as
        // unhandled.
        if (!IsActive || _GridSnap == null)
        {
            return false;
        }

        // Input from a viewport whose workspace controller is not the current context's controller
        // is left to the base tool.
        if (!IsActive ||
            !ReferenceEquals(InteractiveContext.Current?.WorkspaceController, WorkspaceController))
        {
            return base.OnMouseDown(data);
        }

        // A second press during a drag is swallowed, so the first corner stays fixed.
        if (_IsDragging)
        {
            return true;
        }

        _DragDocument = WorkspaceController.Workspace.Model;
        // The drag only starts when the workspace model is the context's current document.
        // Otherwise the press falls through to the base tool.
        if (!ReferenceEquals(_DragDocument, InteractiveContext.Current.Document))
        {
            return base.OnMouseDown(data);
        }

        _Plane = WorkspaceController.Workspace.WorkingPlane;
        // _ResolvePoint runs before _IsDragging is set, so it snaps against the working plane,
        // which equals _Plane at this moment.
        _FirstCorner = ProjLib.Project(_Plane, _ResolvePoint(data));
        // Both corners start at the same point, so a press without movement is a zero-size drag
        // that mouse up discards.
        _SecondCorner = _FirstCorner;
        _IsDragging = true;

        if (_SizeHud == null)
        {
            // Units are None because the labels carry mm or in, and _ToDisplayLength converts the
            // values itself.
            _SizeHud = new MultiValueHudElement
            {
                Units1 = Presentation.ValueUnits.None,
                Units2 = Presentation.ValueUnits.None
            };
            _UpdateSizeHudUnitLabels();
            Add(_SizeHud);
        }

        return true;
    }

    public override bool OnMouseMove(MouseEventData data)
    {
        if (!IsActive || _GridSnap == null)
        {
            return false;
        }

        // Before a drag only the coordinate HUD follows the cursor in the current working plane,
        // and the move is also passed to the base tool.
        if (!_IsDragging)
        {
            var planeBeforeStart = ProjLib.Project(_IsDragging ? _Plane : WorkspaceController.Workspace.WorkingPlane, _ResolvePoint(data));
            _CoordHud?.SetValues(planeBeforeStart.X, planeBeforeStart.Y);

            return base.OnMouseMove(data);
        }

        // If the document or controller changed since mouse down, the drag is cancelled rather
        // than continued on another document.
        if (!_HasCurrentDragOwner())
        {
            Cancel();
            return true;
        }

        var plane = ProjLib.Project(_IsDragging ? _Plane : WorkspaceController.Workspace.WorkingPlane, _ResolvePoint(data));
        _CoordHud?.SetValues(plane.X, plane.Y);
        _SecondCorner = plane;
        _PreviewModifiers = data.ModifierKeys;
        _UpdatePendingPreview();

        return true;
    }

    public override bool OnMouseUp(MouseEventData data)
    {
        if (!IsActive || _GridSnap == null)
        {
            return false;
        }

        if (!_IsDragging)
        {
            return base.OnMouseUp(data);
        }

        if (!_HasCurrentDragOwner())
        {
            Cancel();
            return true;
        }

        _SecondCorner = ProjLib.Project(_IsDragging ? _Plane : WorkspaceController.Workspace.WorkingPlane, _ResolvePoint(data));
        var (width, height) = _ComputeSize(data.ModifierKeys);

        // A drag narrower than 0.001 in either direction, including a click without movement, ends
        // without adding anything.
        if (width < 0.001 || height < 0.001)
        {
            _EndDrag();
            WorkspaceController.Invalidate();
            return true;
        }

        // Makes sure a preview polygon exists even when no move happened, and places it from the
        // final corners without creating a visual.
        _UpdatePreview(data.ModifierKeys, createVisual: false);

        // Kept in a local because _EndDrag clears _DragDocument before the undo commit below.
        Model doc = _DragDocument;

        // The committed polygon is a new shape and body built from the preview's side count and
        // the final size. Layer, pen, colour, position and rotation are then copied from the
        // preview.
        var committedShape = Polygon.Create(_PreviewPolygon.Sides, width, height);
        var committedBody = Body.Create(committedShape);
        committedBody.Layer = _PreviewPolygon.Body.Layer;
        committedBody.PenNumber = _PreviewPolygon.Body.PenNumber;
        committedShape.Engraving.OutlineColor = _PreviewPolygon.Engraving.OutlineColor;
        committedBody.Position = _PreviewPolygon.Body.Position;
        committedBody.Rotation = _PreviewPolygon.Body.Rotation;
        doc.Add(committedBody);

        // _EndDrag removes the preview visual before the committed body's visual is requested.
        // Bodies on hidden layers get no visual here.
        _EndDrag();
        if (committedBody.Layer.IsVisible)
        {
            WorkspaceController.VisualObjects.Get(committedBody, create: true);
        }

        doc.UndoHandler.Commit();
        WorkspaceController.RunInteractiveSelectionChange(() => WorkspaceController.Selection.SelectEntity(committedBody, SelectionManager.SelectionMode.Exclusive));
        WorkspaceController.Invalidate();

        return true;
    }

    private bool _HasCurrentDragOwner()
    {
        // True only while every link captured at mouse down still holds: the context is the same
        // object, its document is _DragDocument, its workspace controller is this tool's, and this
        // workspace still shows _DragDocument.
        return _DragDocument != null &&
               ReferenceEquals(_Context, InteractiveContext.Current) &&
               ReferenceEquals(_Context.Document, _DragDocument) &&
               ReferenceEquals(_Context.WorkspaceController, WorkspaceController) &&
               ReferenceEquals(WorkspaceController.Workspace.Model, _DragDocument);
    }

    private void _Context_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (_IsDragging && (args.PropertyName == nameof(InteractiveContext.Document) ||
                            args.PropertyName == nameof(InteractiveContext.WorkspaceController)))
        {
            if (!_HasCurrentDragOwner())
            {
                Cancel();
            }
        }
    }

    /// <summary>
    /// Resets the snap state, leaves drag mode, drops the preview and removes the size HUD. The
    /// coordinate HUD stays for the next drag.
    /// </summary>
    private void _EndDrag()
    {
        _GridSnap?.Reset();
        _IsDragging = false;
        _DragDocument = null;
        _RemovePreview();

        if (_SizeHud != null)
        {
            Remove(_SizeHud);
            _SizeHud = null;
        }
    }

    /// <summary>
    /// Width and height are absolute corner differences, so dragging in any direction gives
    /// non-negative values. Ctrl rounds each to the grid step, then Shift sets both to the larger
    /// one. For example, corners (0,0) and (12.3,-4.1) give 12.3 by 4.1, and with Shift 12.3 by
    /// 12.3.
    /// </summary>
    private (double width, double height) _ComputeSize(ModifierKeys mods)
    {
        double width = Math.Abs(_FirstCorner.X - _SecondCorner.X);
        double height = Math.Abs(_FirstCorner.Y - _SecondCorner.Y);

        if (mods.HasFlag(ModifierKeys.Control))
        {
            width = Maths.RoundToNearest(width, WorkspaceController.Workspace.GridStep);
            height = Maths.RoundToNearest(height, WorkspaceController.Workspace.GridStep);
        }

        if (mods.HasFlag(ModifierKeys.Shift))
        {
            width = height = Math.Max(width, height);
        }

        return (width, height);
    }

    private void _UpdatePendingPreview()
    {
        if (_IsDragging && _HasCurrentDragOwner())
        {
            _UpdatePreview(_PreviewModifiers);
        }
    }

    private void _UpdatePreview(ModifierKeys mods, bool createVisual = true)
    {
        var (width, height) = _ComputeSize(mods);
        // A floor of 0.001 keeps the preview from collapsing while the drag is still tiny.
        width = Math.Max(width, 0.001);
        height = Math.Max(height, 0.001);

        _EnsurePreviewPolygon(createVisual);

        // The four points span width by height from the local origin. Placement on the plane comes
        // from Body.Position below.
        _PreviewPolygon.Point0 = new Pnt2d(0, 0);
        _PreviewPolygon.Point1 = new Pnt2d(width, 0);
        _PreviewPolygon.Point2 = new Pnt2d(width, height);
        _PreviewPolygon.Point3 = new Pnt2d(0, height);

        var origin = new Pnt2d(Math.Min(_FirstCorner.X, _SecondCorner.X), Math.Min(_FirstCorner.Y, _SecondCorner.Y));
        // With Shift the square grows from the first corner toward the cursor. For example, first
        // (10,10) and second (4,7) give 6 by 3, squared to 6 by 6, with origin (4,4). The plain
        // minimum (4,7) would put the square away from the first corner.
        if (mods.HasFlag(ModifierKeys.Shift))
        {
            double x = Math.Min(_FirstCorner.X, _FirstCorner.X + (_SecondCorner.X >= _FirstCorner.X ? width : -width));
            double y = Math.Min(_FirstCorner.Y, _FirstCorner.Y + (_SecondCorner.Y >= _FirstCorner.Y ? height : -height));
            origin = new Pnt2d(x, y);
        }

        // Maps the origin's plane coordinates to a 3D point on _Plane.
        _PreviewPolygon.Body.Position = ElSLib.Value(origin.X, origin.Y, _Plane);

        if (createVisual)
        {
            _PreviewVisual?.Update();
        }

        // Values are shown in inches when the ruler is imperial.
        _SizeHud?.SetValues(_ToDisplayLength(width), _ToDisplayLength(height));
        WorkspaceController.Invalidate();
    }

    private void _EnsurePreviewPolygon(bool createVisual = true)
    {
        if (_PreviewPolygon != null)
        {
            return;
        }

        // Placeholder size; _UpdatePreview overwrites the points right after this.
        _PreviewPolygon = Polygon.Create(6, 0.01, 0.01);
        var tempBody = Body.CreateForImport(_PreviewPolygon, string.Empty);
        // The layer and pen come from the drag document's active layer and current pen, and mouse
        // up copies them to the committed body.
        tempBody.Layer = _DragDocument.Layers.ActiveLayer;
        var penCollection = _DragDocument.Pens;
        var gizmoPen = penCollection.GetPen(penCollection.CurrentIndex);
        if (gizmoPen != null)
        {
            tempBody.PenNumber = gizmoPen.Index;
            var rgb = gizmoPen.ColorArgb;
            // Shifts bind tighter than &, so each channel is one byte of the ARGB value scaled to
            // 0..1. The alpha byte is dropped.
            _PreviewPolygon.Engraving.OutlineColor = new Color((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        }

        if (!createVisual)
        {
            return;
        }

        // A visible layer uses the workspace's own visual for the body. A hidden layer gets a
        // ghosted standalone shape so the preview still shows.
        if (tempBody.Layer.IsVisible)
        {
            _PreviewVisual = WorkspaceController.VisualObjects.Get(tempBody, create: true);
            _IsTemporaryVisual = false;
        }
        else
        {
            _PreviewVisual = new VisualShape(WorkspaceController, tempBody, VisualShape.Options.Ghosting);
            _IsTemporaryVisual = true;
        }

        _PreviewVisual.IsSelectable = false;
    }

    private void _RemovePreview()
    {
        if (_PreviewVisual != null)
        {
            // The field is cleared first, then the visual is removed the way it was made: a ghost
            // by itself, a workspace visual through VisualObjects by its entity.
            var visual = _PreviewVisual;
            _PreviewVisual = null;
            if (_IsTemporaryVisual)
            {
                visual.Remove();
            }
            else
            {
                WorkspaceController.VisualObjects.Remove(visual.Entity);
            }
        }

        _PreviewPolygon = null;
        _IsTemporaryVisual = false;
    }

    void _Workspace_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Workspace.RulerUnit))
        {
            _UpdateSizeHudUnitLabels();
        }
    }

    void _UpdateSizeHudUnitLabels()
    {
        if (_SizeHud == null)
        {
            return;
        }

        string units = _GetLengthUnitString();
        _SizeHud.Label1 = $"Width({units}):";
        _SizeHud.Label2 = $"Height({units}):";
    }

    string _GetLengthUnitString()
    {
        return _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Imperial ? "in" : "mm";
    }

    double _ToDisplayLength(double mmValue)
    {
        // Imperial divides by 25.4, e.g. 50.8 gives 2. A null _TargetWorkspace keeps the value
        // unchanged.
        return _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Imperial ? mmValue / 25.4 : mmValue;
    }

    private Pnt _ResolvePoint(MouseEventData data)
    {
        var plane = _IsDragging ? _Plane : WorkspaceController.Workspace.WorkingPlane;
        // When snapping yields a point, it is stored as the effective point and returned.
        // Otherwise the raw point on the plane is used.
        if (!_GridSnap.TryGetPoint(data, plane, out var snapped))
        {
            return data.PointOnPlane;
        }

        _GridSnap.SetEffectivePoint(snapped);
        return snapped;
    }

    private void _RefreshSnapInput(ModifierKeys modifiers)
    {
        var plane = _IsDragging ? _Plane : WorkspaceController.Workspace.WorkingPlane;
        // Does nothing if the helper is gone or gives no point. During a drag the recomputed point
        // becomes the second corner, and the preview is rebuilt with these modifiers.
        if (_GridSnap == null || !_GridSnap.TryRefresh(plane, modifiers, out var snapped))
        {
            return;
        }

        _GridSnap.SetEffectivePoint(snapped);
        var local = ProjLib.Project(plane, snapped);
        _CoordHud?.SetValues(local.X, local.Y);
        if (_IsDragging)
        {
            _SecondCorner = local;
            _PreviewModifiers = modifiers;
            _UpdatePendingPreview();
        }
    }

    #endregion
}
