/*
 * Edits a Bezier curve through one box-handle live action that drives scaling, moving, rotating
 * and skewing. Starting tools subscribes to shape changes, to the curve's property changes and to
 * its segment collection. Each of these either creates the action through _ShowActions or rebinds
 * it through _UpdateActions, which snapshots the body's position, rotation, scales and skews into
 * the _Start fields and fits the action's box to the sampled curve. Each Preview handler computes
 * preview corners and _Preview values from those snapshots and draws hint lines and HUD labels.
 * The matching Finished handler writes the values to the entity, commits when the drag moved,
 * clears the overlay and rebinds, while the _Is flags block rebinding during a live drag.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// Registered as the BezierCurve editor by Register at the end; Entity, Shape, panels, hint
/// messages, Add/Remove and action start/stop all come from the Editor base class.
/// </summary>
public sealed class BezierCurveEditor : Editor<BezierCurve>
{
  #region Initialization

  /// <inheritdoc />
  protected override void OnStart()
  {
    // Панель свойств фигуры создается при старте редактирования
    CreatePanel<CurvePropertyPanel>(Entity, Panels.PropertyPanelSortingKey.Shapes);
  }

  /// <summary>
  /// Moves the CollectionChanged subscription to a new segment collection; the reference check
  /// avoids a double subscription when the same instance is passed again, and passing null only
  /// detaches.
  /// </summary>
  private void _ObserveSegments(ObservableCollection<BezierSegment> segments)
  {
    if (ReferenceEquals(_ObservedSegments, segments))
      return;

    // Detaching first stops the old collection from triggering rebinds after the curve swaps its
    // list.
    if (_ObservedSegments != null)
      _ObservedSegments.CollectionChanged -= _Segments_CollectionChanged;

    _ObservedSegments = segments;

    if (_ObservedSegments != null)
      _ObservedSegments.CollectionChanged += _Segments_CollectionChanged;
  }

  /// <summary>
  /// Follows a replacement of the whole Segments collection; without this, edits to the new list
  /// would go unobserved.
  /// </summary>
  private void _ToolsCurve_PropertyChanged(object sender, PropertyChangedEventArgs e)
  {
    if (sender == _ToolsCurve && e.PropertyName == "Segments")
      _ObserveSegments(_ToolsCurve.Segments);
  }

  /// <inheritdoc />
  protected override void OnToolsStart()
  {
    // Подписка на изменения формы
    Shape.ShapeChanged += _Shape_ShapeChanged;
    // Kept apart from Entity so OnToolsStop detaches from exactly the instance subscribed here.
    _ToolsCurve = Entity;

    if (_ToolsCurve != null)
      _ToolsCurve.PropertyChanged += _ToolsCurve_PropertyChanged;

    // With no curve the null-conditional passes null, which just detaches any earlier collection.
    _ObserveSegments(_ToolsCurve?.Segments);

    // Старт события редактирования
    _ShowActions();
  }

  /// <inheritdoc />
  protected override void OnToolsStop()
  {
    #region HUD

    // Each HUD label is removed, then Fill(null) resets both slots; the preview handlers test the
    // slots for null to decide whether to create a new label.
    _HudElements.ForEach(Remove);
    _HudElements.Fill(null);

    if (_SkewObbLines is not null)
    {
      foreach (HintLine line in _SkewObbLines)
        if (line is not null)
          Remove(line);
      _SkewObbLines = null;
    }

    _RemovePreviewLines();
    // Clearing the drag guards keeps a later tools start from skipping _UpdateActions.
    _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;

    #endregion HUD

    // Отписка от событий редактирования
    if (_ScaleAction != null)
    {
      // Every handler attached in _ShowActions is detached before Stop, so the stopped action
      // cannot call back into this editor.
      _ScaleAction.Preview -= _ScaleAction_Preview;
      _ScaleAction.Finished -= _ScaleAction_Finished;
      _ScaleAction.MovePreview -= _ScaleAction_MovePreview;
      _ScaleAction.MoveFinished -= _ScaleAction_MoveFinished;
      _ScaleAction.RotatePreview -= _ScaleAction_RotatePreview;
      _ScaleAction.RotateFinished -= _ScaleAction_RotateFinished;
      _ScaleAction.SkewPreview -= _ScaleAction_SkewPreview;
      _ScaleAction.SkewFinished -= _ScaleAction_SkewFinished;
      _ScaleAction.ModeChanged -= _ScaleAction_ModeChanged;
      _ScaleAction.BoxTypeChanged -= _ScaleAction_BoxTypeChanged;
      _ScaleAction.Stop();
    }
    // A null action also tells the change handlers to create a fresh action instead of updating
    // one.
    _ScaleAction = null;

    Shape.ShapeChanged -= _Shape_ShapeChanged;

    // The curve and its segments are released in the reverse order of OnToolsStart.
    if (_ToolsCurve != null)
      _ToolsCurve.PropertyChanged -= _ToolsCurve_PropertyChanged;
    _ToolsCurve = null;
    _ObserveSegments(null);
  }

  #endregion

  /// <summary>
  /// Segment edits rebind the box to the new extent; if no action exists yet (e.g. the curve had no
  /// segments), one is created.
  /// </summary>
  private void _Segments_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
  {
    if (_ScaleAction == null)
      _ShowActions();
    else
      _UpdateActions();
  }

  /// <summary>
  /// ShapeChanged may be raised for other shapes; only the edited curve triggers a rebind.
  /// </summary>
  private void _Shape_ShapeChanged(Shape shape)
  {
    if (shape != Entity)
      return;

    if (_ScaleAction == null)
      _ShowActions();
    else
      _UpdateActions();
  }

  /// <summary>
  /// The only place where action handlers are attached; the action is created and started once,
  /// later calls only rebind.
  /// </summary>
  private void _ShowActions()
  {
    // A curve with no body or no segments gets no box: all running actions stop and the field is
    // cleared, so the next change creates a new action.
    if (Entity?.Body is null || Entity.Segments.Count == 0)
    {
      StopAllActions();
      _ScaleAction = null;
      return;
    }

    if (_ScaleAction == null)
    {
      _ScaleAction = new BoxScaleLiveAction(true, Entity.Body);
      _ScaleAction.Preview += _ScaleAction_Preview;
      _ScaleAction.Finished += _ScaleAction_Finished;
      _ScaleAction.MovePreview += _ScaleAction_MovePreview;
      _ScaleAction.MoveFinished += _ScaleAction_MoveFinished;
      _ScaleAction.RotatePreview += _ScaleAction_RotatePreview;
      _ScaleAction.RotateFinished += _ScaleAction_RotateFinished;
      _ScaleAction.SkewPreview += _ScaleAction_SkewPreview;
      _ScaleAction.SkewFinished += _ScaleAction_SkewFinished;
      _ScaleAction.ModeChanged += _ScaleAction_ModeChanged;
      _ScaleAction.BoxTypeChanged += _ScaleAction_BoxTypeChanged;
      StartAction(_ScaleAction);
    }

    _UpdateActions();
  }

  /// <summary>
  /// Snapshots the current transform stack and fits the action's box for the current mode and box
  /// type.
  /// </summary>
  private void _UpdateActions()
  {
    if (_ScaleAction == null)
      return;

    // Skip update while an interactive drag is still in progress.
    // The action model (Box + Transformation) is being driven by the active action's own
    // transform during Preview, so we must not touch it from here.  Re-binding it mid-drag
    // would overwrite the bounding box with values derived from the still-unmodified data,
    // causing the overlay to jump or go blank on the next render pass.
    if (_IsScaling || _IsMoving || _IsRotating || _IsSkewing)
      return;

    // Every preview handler computes from these snapshots; retaking them after each Finished keeps
    // successive drags from compounding.
    _StartPosition = Entity.Body.Position;
    _StartRotation = Entity.Body.Rotation;
    _StartSkewAngle = Entity.SkewAngle;
    _StartSkewAngleY = Entity.SkewAngleY;
    _StartScaleX = Entity.ScaleX;
    _StartScaleY = Entity.ScaleY;
    // Resetting this and the AABB bit below lets the next scale drag record its grab direction
    // afresh.
    _IsDragInitialized = false;

    // BitVector32's int indexer takes a bit mask: 8 marks the direction as recorded, while 1 and 2
    // hold the X and Y reversal used by _ProcessAABBScale.
    _ScaleAxisReversed[8] = false;

    // With n segments this holds 1 + 3n points, e.g. 7 for two segments.
    Pnt[] localPts = _GetLocalPoints();
    if (localPts == null || localPts.Length < 1)
      return;

    // Track 2d box
    _StartBox = new Bnd_Box2d();
    // The box comes from 16 samples per segment on the actual curve, which is tighter than the
    // control polygon; control points are the fallback, and a 10-by-10 box around the origin is
    // the last resort.
    _SampleCurvePoints(_StartBox);
    if (_StartBox.IsVoid())
    {
      foreach (Pnt p in localPts)
        _StartBox.Add(new Pnt2d(p.X, p.Y));
    }
    if (_StartBox.IsVoid())
      _StartBox.Update(-5, -5, 5, 5);

    // Raw points mapped through the entity's scale and skew, still without rotation or position.
    _StartLocalPoints = new Pnt[localPts.Length];
    for (int i = 0; i < localPts.Length; i++)
      _StartLocalPoints[i] = _TransformToBodyLocal(localPts[i], _StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY);

    double xMin = 0, yMin = 0, xMax = 0, yMax = 0;
    // The 2-D box is in raw, unscaled coordinates; its four corners pass through scale and skew,
    // so the result can be a parallelogram.
    _StartBox.Get(ref xMin, ref yMin, ref xMax, ref yMax);
    var corners = new Pnt[]
    {
      _TransformToBodyLocal(new Pnt(xMin, yMin, 0), _StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY),
      _TransformToBodyLocal(new Pnt(xMax, yMin, 0), _StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY),
      _TransformToBodyLocal(new Pnt(xMax, yMax, 0), _StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY),
      _TransformToBodyLocal(new Pnt(xMin, yMax, 0), _StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY)
    };
    _StartLocalBox = new Bnd_Box();
    foreach (Pnt c in corners)
      _StartLocalBox.Add(c);

    // Body rotation plus position: applied to the body-local corners and points, it gives world
    // space.
    Trsf worldTrsf = new Trsf(_StartRotation, _StartPosition.ToVec());
    _StartWorldBox = new Bnd_Box();
    foreach (Pnt c in corners)
      _StartWorldBox.Add(c.Transformed(worldTrsf));

    _StartWorldPoints = new Pnt[_StartLocalPoints.Length];
    for (int i = 0; i < _StartLocalPoints.Length; i++)
      _StartWorldPoints[i] = _StartLocalPoints[i].Transformed(worldTrsf);

    // The world box's min corner, width and height are the baseline that _ProcessAABBScale scales
    // from.
    Pnt worldMin = _StartWorldBox.CornerMin();
    Pnt worldMax = _StartWorldBox.CornerMax();
    _StartAabbMin = worldMin;
    _StartAabbMax = worldMax;
    _StartAabbW = worldMax.X - worldMin.X;
    _StartAabbH = worldMax.Y - worldMin.Y;

    // In rotate mode the action gets the world AABB with identity transform and no skew, and the
    // box centre as the rotation centre.
    if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
    {
      _ScaleAction.Box = _StartWorldBox;
      _ScaleAction.Transformation = default;
      _ScaleAction.SkewX = 0;
      _ScaleAction.SkewY = 0;
      Pnt cMin = _StartWorldBox.CornerMin();
      Pnt cMax = _StartWorldBox.CornerMax();
      _ScaleAction.RotationCenter = new Pnt((cMin.X + cMax.X) / 2, (cMin.Y + cMax.Y) / 2, 0);
    }
    else if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
    {
      _UpdateActionsForAABB();
    }
    else
    {
      _UpdateActionsForOBB();
    }
  }

  private void _UpdateActionsForOBB()
  {
    _UpdateActionsForOBB(_GetLocalCorners());
  }

  /// <summary>
  /// Decomposes a corner parallelogram into a width-by-height box plus shear, optional mirror,
  /// rotation and a translation to corner 0.
  /// </summary>
  private void _UpdateActionsForOBB(Pnt[] corners)
  {
    Pnt p0 = corners[0];
    Pnt p1 = corners[1];
    Pnt p3 = corners[3];

    Vec axisX = new Vec(p0, p1);
    Vec axisY = new Vec(p0, p3);

    // The angle of edge 0-1; rotating both edges by its negative lays that edge on X. Example:
    // edges (2,2) and (-1,1) give 45°, localX (2.83,0) and localY (0,1.41), so width 2.83, height
    // 1.41, shear 0.
    double angle = Math.Atan2(axisX.Y, axisX.X);

    // Local vectors in current geometry's frame
    Vec localX = axisX.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
    Vec localY = axisY.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);

    // After that rotation localX.Y is zero, so localX.X is the width, and localY.X is how far the
    // far edge sits sideways, i.e. the shear.
    double width = localX.X;
    double height = localY.Y;
    double shearX = localY.X;

    // A negative height means edge 0-3 lies clockwise of edge 0-1 (mirrored geometry); the height
    // is made positive and a Y mirror is added instead.
    bool reversed = height < 0;
    if (reversed)
      height = -height;

    // The floors keep the box non-degenerate and the shear division finite.
    double safeWidth = Math.Max(width, 0.001);
    double safeHeight = Math.Max(height, 0.001);

    _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(safeWidth, safeHeight, 0.1));

    // Shear per unit height, handed over as an angle: a shear of 1 over height 2 gives atan(0.5) ≈
    // 26.6°.
    double skewX = shearX / safeHeight;

    Trsf localTrsf = default;

    if (reversed)
      localTrsf.SetMirror(Ax2.ZOX); // Mirror across the ZOX plane (flips Y)

    Trsf rotTrsf = default;
    rotTrsf.SetRotation(Ax1.OZ, angle);
    // The mirror is applied first, then the rotation, with the translation to corner 0 added last.
    localTrsf = rotTrsf.Multiplied(localTrsf);

    Trsf transTrsf = default;
    transTrsf.SetTranslation(p0.ToVec());
    localTrsf = transTrsf.Multiplied(localTrsf);

    // The body's own transform wraps the local one, so the box follows the body; _StartLocalTrsf
    // is kept for OBB move previews.
    Trsf startTrsf = Entity.Body.GetTransformation();
    _StartLocalTrsf = localTrsf;

    _ScaleAction.Transformation = startTrsf.Multiplied(_StartLocalTrsf);
    _ScaleAction.SkewX = Math.Atan(skewX);
    _ScaleAction.SkewY = 0;
  }

  /// <summary>
  /// The axis-aligned box is placed at the world min corner with no rotation or skew; width and
  /// height get the same 0.001 floor.
  /// </summary>
  private void _UpdateActionsForAABB()
  {
    double safeW = Math.Max(Math.Abs(_StartAabbW), 0.001);
    double safeH = Math.Max(Math.Abs(_StartAabbH), 0.001);

    _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(safeW, safeH, 0));
    _ScaleAction.Transformation = new Trsf(_StartAabbMin.ToVec());
    _ScaleAction.SkewX = 0;
    _ScaleAction.SkewY = 0;
  }

  /// <summary>
  /// Setting the scaling guard stops shape-change events during the drag from rebinding the box.
  /// </summary>
  private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
  {
    _IsScaling = true;

    if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
      _ProcessAABBScale(args);
    else
      _ProcessOBBScale(args);
  }

  /// <summary>
  /// OBB drags are written back by fitting scale, skew and position to the preview corners; other
  /// drags copy the _Preview fields. An undo step is recorded only when DeltaSum exceeds 1e-6.
  /// </summary>
  private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
  {
    _IsScaling = false;

    // Apply preview corners if any (for OBB mode)
    if (_PreviewCorners != null && _ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.OBB)
      _ApplyObbPreviewToEntity();
    else if (_PreviewBodyPosition.HasValue)
      _ApplyAabbPreviewToEntity();

    // Register into Undo/Redo
    if (!DoubleExtensions.IsEqual(args.DeltaSum, 0, 1e-06)) CommitChanges();

    // Очистка HUD
    _RemovePreviewLines();
    _ResetPreviewState();
    // Clearing the start points makes a later rotate drag resample from the new geometry.
    _StartLocalPoints = null;
    _StartWorldPoints = null;
    _HudElements.ForEach(Remove);
    _HudElements.Fill(null);
    RemoveHintMessage();

    // Runs after the guard is cleared, so it snapshots the committed values.
    _UpdateActions();
  }

  /// <summary>
  /// Scales the start corners in the frame of their own edges around an anchor, previews them and
  /// rebinds the box to them.
  /// </summary>
  private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
  {
    SetHintMessage(Strings.Hint_OBB_Mode_Snap);

    Pnt[] corners = _GetStartLocalCorners();
    Pnt p0 = corners[0];
    Pnt p1 = corners[1];
    Pnt p3 = corners[3];

    Vec xVec = new(p0, p1);
    Vec yVec = new(p0, p3);

    // The original edge lengths are the baseline for the scale factors.
    double origW = xVec.Magnitude();
    double origH = yVec.Magnitude();

    // The sign of the grab direction on the first event holds for the whole drag, so a positive
    // DeltaSum always enlarges: direction X -1 with DeltaSum 10 gives 10 · -1 · -1 = 10.
    if (!_IsDragInitialized)
    {
      _IsDragInvertedX = args.Direction.X < 0;
      _IsDragInvertedY = args.Direction.Y < 0;
      _IsDragInitialized = true;
    }

    XY delta = new(
      args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
      args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));

    // Shift doubles the delta because the centre is then fixed and both sides move.
    bool shift = args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift);
    if (shift)
      delta.Multiply(2.0);

    // Control recomputes the delta from the grid-rounded total size, so the rounding acts on the
    // size rather than on the mouse delta.
    if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Control))
    {
      if (delta.X != 0)
      {
        double tW = origW + delta.X;
        tW = Maths.RoundToNearest(tW, WorkspaceController.Workspace.GridStep);
        delta.X = tW - origW;
      }
      if (delta.Y != 0)
      {
        double tH = origH + delta.Y;
        tH = Maths.RoundToNearest(tH, WorkspaceController.Workspace.GridStep);
        delta.Y = tH - origH;
      }
    }

    double newW = origW + delta.X;
    double newH = origH + delta.Y;

    // Sizes under 0.001 in magnitude become ±0.001 and keep their sign; an exact zero has sign 0,
    // so the next two lines turn it into 0.001.
    if (Math.Abs(newW) < 0.001) newW = 0.001 * Math.Sign(newW);
    if (Math.Abs(newH) < 0.001) newH = 0.001 * Math.Sign(newH);
    if (newW == 0) newW = 0.001;
    if (newH == 0) newH = 0.001;

    // Scale factors can be negative, which mirrors corners through the anchor.
    var scaleX = newW / Math.Max(origW, 1e-9);
    var scaleY = newH / Math.Max(origH, 1e-9);

    // The anchor is given in edge fractions: (0,0) is corner 0 and (1,1) is corner 2. Shift fixes
    // the centre; otherwise the side opposite the grabbed handle stays, and an axis with zero
    // direction keeps its middle.
    double localAnchor1X, localAnchor1Y;
    if (shift)
    {
      // Центр контура фиксирован
      localAnchor1X = 0.5;
      localAnchor1Y = 0.5;
    }
    else
    {
      // Грани фиксированы
      if (args.Direction.X > 0) localAnchor1X = 0.0;
      else if (args.Direction.X < 0) localAnchor1X = 1.0;
      else localAnchor1X = 0.5;

      if (args.Direction.Y > 0) localAnchor1Y = 0.0;
      else if (args.Direction.Y < 0) localAnchor1Y = 1.0;
      else localAnchor1Y = 0.5;
    }

    Vec Vx = new Vec(p0, p1);
    Vec Vy = new Vec(p0, p3);

    // The 2-D cross product of the edges; near zero means the box has collapsed to a line and the
    // edge basis cannot be inverted.
    double detVx_Vy = Vx.X * Vy.Y - Vx.Y * Vy.X;

    var anchor = p0.Translated(Vx.Multiplied(localAnchor1X).Added(Vy.Multiplied(localAnchor1Y)));

    Pnt[] result = new Pnt[4];
    if (Math.Abs(detVx_Vy) < 1e-10)
    {
      // For a collapsed box, an orthonormal frame built from edge 0-1 (or the X axis) stands in
      // for the singular basis.
      Vec axisX = Vx.Magnitude() > 1e-10 ? Vx.Normalized() : new Vec(1, 0, 0);
      Vec axisY = new Vec(-axisX.Y, axisX.X, 0);

      for (int i = 0; i < 4; i++)
      {
        var relPt = new Vec(anchor, corners[i]);
        var locX = relPt.Dot(axisX) * scaleX;
        var locY = relPt.Dot(axisY) * scaleY;
        result[i] = anchor.Translated(axisX.Multiplied(locX).Added(axisY.Multiplied(locY)));
      }
    }
    else
    {
      for (int i = 0; i < 4; i++)
      {
        var relPt = new Vec(anchor, corners[i]);
        // Cramer's rule gives each corner relative to the anchor in edge coordinates, which are
        // scaled and mapped back. Example: unit square, anchor at corner 0, corner (1,1), scaleX
        // 2: coordinates (1,1) become (2,1).
        var locX = (relPt.X * Vy.Y - relPt.Y * Vy.X) / detVx_Vy;
        var locY = (Vx.X * relPt.Y - Vx.Y * relPt.X) / detVx_Vy;
        var scaledLocVec = Vx.Multiplied(locX * scaleX).Added(Vy.Multiplied(locY * scaleY));
        result[i] = anchor.Translated(scaledLocVec);
      }
    }

    // The scaled corners go to world space with the start rotation and position for the preview
    // outline.
    Trsf worldTrsf = new Trsf(_StartRotation, _StartPosition.ToVec());
    var worldCorners = new Pnt[4];
    for (int i = 0; i < 4; i++)
      worldCorners[i] = result[i].Transformed(worldTrsf);

    _PreviewCorners = worldCorners;
    _EnsurePreviewLines();
    _UpdatePreviewLines(worldCorners);

    // The box is rebound to the scaled local corners on every event so the handles follow the
    // preview.
    _UpdateActionsForOBB(result);

    // HUD
    if (_HudElements[0] == null)
    {
      // Labels are created on first use and reset to null when a drag ends.
      _HudElements[0] = new LabelHudElement();
      Add(_HudElements[0]);
    }
    if (_HudElements[1] == null)
    {
      _HudElements[1] = new LabelHudElement();
      Add(_HudElements[1]);
    }
    _HudElements[0].SetValue($"{Tr.T("Hud_W")}: {Math.Abs(newW).ToInvariantString("F2")} mm");
    _HudElements[1].SetValue($"{Tr.T("Hud_H")}: {Math.Abs(newH).ToInvariantString("F2")} mm");
  }

  /// <summary>
  /// Two label slots: width and height in OBB scaling, only slot 0 elsewhere.
  /// </summary>
  private readonly LabelHudElement[] _HudElements = new LabelHudElement[2];

  /// <summary>
  /// Resizes the world-aligned box, then derives a body position, scale and skew whose transform
  /// reproduces that resize.
  /// </summary>
  private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
  {
    SetHintMessage(Strings.Hint_AABB_Mode_FlipShift);

    // The same first-event direction recording as the OBB path, kept in the bit vector.
    if (!_ScaleAxisReversed[8])
    {
      _ScaleAxisReversed[1] = args.Direction.X < 0;
      _ScaleAxisReversed[2] = args.Direction.Y < 0;
      _ScaleAxisReversed[8] = true;
    }

    var delta = new XY(
      args.DeltaSum * args.Direction.X * (_ScaleAxisReversed[1] ? -1 : 1),
      args.DeltaSum * args.Direction.Y * (_ScaleAxisReversed[2] ? -1 : 1));

    bool isShiftPressed = args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift);
    if (isShiftPressed)
      delta.Multiply(2.0);

    // The divisors are guarded so a zero start size cannot divide by zero below.
    double w0 = Math.Abs(_StartAabbW) < 1e-9 ? 1e-9 : _StartAabbW;
    double h0 = Math.Abs(_StartAabbH) < 1e-9 ? 1e-9 : _StartAabbH;

    double newW = _StartAabbW + delta.X;
    double newH = _StartAabbH + delta.Y;

    var translation = new Vec();
    // `|` binds tighter than `&&`, so the min corner moves when that axis changed and either the
    // grab was on the min side or Shift is held; dragging the left side out by 10 moves it 10 to
    // the left.
    if (delta.X != 0 && _ScaleAxisReversed[1] | isShiftPressed)
      translation.X -= (delta.X);
    if (delta.Y != 0 && _ScaleAxisReversed[2] | isShiftPressed)
      translation.Y -= (delta.Y);

    // The delta was doubled under Shift, so half of it shifts the min corner and the box grows
    // equally on both sides.
    if (isShiftPressed)
      translation.Scale(0.5);

    // A negative size means the drag crossed the fixed side; the min corner is then moved by that
    // negative size so the box still spans from min to max.
    bool flipX = newW < 0;
    bool flipY = newH < 0;

    double safeW = Math.Max(Math.Abs(newW), 0.001);
    double safeH = Math.Max(Math.Abs(newH), 0.001);

    var newMinCorner = _StartAabbMin.Translated(translation);

    if (flipX)
      newMinCorner = new Pnt(newMinCorner.X + newW, newMinCorner.Y, newMinCorner.Z);
    if (flipY)
      newMinCorner = new Pnt(newMinCorner.X, newMinCorner.Y + newH, newMinCorner.Z);

    _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(safeW, safeH, 0));
    _ScaleAction.Transformation = new Trsf(newMinCorner.ToVec());
    _ScaleAction.SkewX = 0;
    _ScaleAction.SkewY = 0;

    // Body Space Matrix
    var anchorX = _ScaleAxisReversed[1] ? _StartAabbMax.X : _StartAabbMin.X;
    var anchorY = _ScaleAxisReversed[2] ? _StartAabbMax.Y : _StartAabbMin.Y;

    if (isShiftPressed)
    {
      anchorX = (_StartAabbMin.X + _StartAabbMax.X) / 2;
      anchorY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2;
    }

    var scaleX = newW / w0;
    var scaleY = newH / h0;

    if (Math.Abs(scaleX) < 0.001) scaleX = 0.001 * Math.Sign(scaleX);
    if (Math.Abs(scaleY) < 0.001) scaleY = 0.001 * Math.Sign(scaleY);
    if (scaleX == 0) scaleX = 0.001;
    if (scaleY == 0) scaleY = 0.001;

    // The body's local axes under scale and skew: X maps to (ScaleX, tan SkewAngleY) and Y to (tan
    // SkewAngle, ScaleY), matching _TransformToBodyLocal.
    double startSk = _StartScaleX;
    double startSs = _StartScaleY;
    double startSkX = Math.Tan(_StartSkewAngle);
    double startSsY = Math.Tan(_StartSkewAngleY);

    Pnt oWorld = new Pnt(0, 0, 0);
    Pnt pXWorld = new Pnt(startSk, startSsY, 0);
    Pnt pYWorld = new Pnt(startSkX, startSs, 0);

    // The origin and both axis tips go to world space, are scaled about the anchor, and are then
    // turned back to body orientation by the inverse rotation, so the new axes can be read as
    // scales and skews.
    Trsf atr = new Trsf(_StartRotation, _StartPosition.ToVec());
    oWorld.Transform(atr);
    pXWorld.Transform(atr);
    pYWorld.Transform(atr);

    Pnt scaleAroundAnchor(Pnt pPnt) => new Pnt(anchorX + (pPnt.X - anchorX) * scaleX, anchorY + (pPnt.Y - anchorY) * scaleY, pPnt.Z);
    oWorld = scaleAroundAnchor(oWorld);
    pXWorld = scaleAroundAnchor(pXWorld);
    pYWorld = scaleAroundAnchor(pYWorld);

    Vec newDVx = new Vec(oWorld, pXWorld);
    Vec newDVy = new Vec(oWorld, pYWorld);

    Trsf untr = new Trsf(_StartRotation, Vec.Zero).Inverted();

    newDVx = newDVx.Transformed(untr);
    newDVy = newDVy.Transformed(untr);

    // The scaled origin becomes the body position: with no rotation, scale 2 about x = 0 moves
    // origin x 3 to 6 and tip x 4 to 8, so ScaleX becomes 2.
    _PreviewBodyPosition = oWorld;
    _PreviewScaleX = newDVx.X;
    // The Y part of the new X axis is tan SkewAngleY, so its arctangent recovers that angle;
    // SkewAngle comes from the new Y axis the same way.
    _PreviewSkewAngleY = Math.Atan(newDVx.Y);

    _PreviewScaleY = newDVy.Y;
    _PreviewSkewAngle = Math.Atan(newDVy.X);

    // The outline is rebuilt from the preview values, so it shows the transform that Finished will
    // write.
    var wlc = _GetLocalCorners(_PreviewScaleX, _PreviewScaleY, _PreviewSkewAngle, _PreviewSkewAngleY);
    Trsf wtrsf = new Trsf(_StartRotation, oWorld.ToVec());
    var wc = new Pnt[4];
    for (int i = 0; i < 4; i++)
      wc[i] = wlc[i].Transformed(wtrsf);

    _PreviewCorners = wc;
    _EnsurePreviewLines();
    _UpdatePreviewLines(wc);

    // The suffix names the axes the drag has turned inside out.
    string flipText = "";
    if (flipX && flipY) flipText = " " + Tr.T("Common_FlipXY");
    else if (flipX) flipText = " " + Tr.T("Common_FlipX");
    else if (flipY) flipText = " " + Tr.T("Common_FlipY");

    if (_HudElements[0] == null)
    {
      _HudElements[0] = new LabelHudElement();
      Add(_HudElements[0]);
    }
    _HudElements[0].SetValue($"AABB: {safeW:F2} x {safeH:F2} mm{flipText}");
  }

  /// <summary>
  /// Passed to the action as a callback: it drops the move or rotate preview, clears the overlay
  /// and rebinds from the unchanged entity.
  /// </summary>
  private void _CancelSurfaceArtwork()
  {
    _IsMoving = _IsRotating = false;
    _PreviewBodyPosition = null;
    _PreviewBodyRotation = null;
    _RemovePreviewLines();
    _HudElements.ForEach(Remove);
    _HudElements.Fill(null);
    RemoveHintMessage();
    _UpdateActions();
  }

  /// <summary>
  /// The body origin shifts by the summed world delta; Control rounds the resulting position, not
  /// the delta, to the grid step.
  /// </summary>
  private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
  {
    _IsMoving = true;
    SetHintMessage(Strings.Hint_DragInsideBBox_Move);
    var deltaSum = args.DeltaSum;

    if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Control))
    {
      double targetX = _StartPosition.X + deltaSum.X;
      double targetY = _StartPosition.Y + deltaSum.Y;

      targetX = Maths.RoundToNearest(targetX, WorkspaceController.Workspace.GridStep);
      targetY = Maths.RoundToNearest(targetY, WorkspaceController.Workspace.GridStep);

      deltaSum = new Vec(targetX - _StartPosition.X, targetY - _StartPosition.Y, 0);
    }

    // The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
    var worldDeltaSum = deltaSum;

    _PreviewBodyPosition = _StartPosition.Translated(worldDeltaSum);
    sender.UpdateSurfaceArtworkPreview(new Trsf(worldDeltaSum), _CancelSurfaceArtwork);

    // The outline uses the start scale and skew at the previewed position with the rotation
    // unchanged.
    Pnt[] lc = _GetLocalCorners(_StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY);
    Trsf trsf = new Trsf(_StartRotation, _PreviewBodyPosition.Value.ToVec());
    Pnt[] wc = new Pnt[4];
    for (int i = 0; i < 4; i++) wc[i] = lc[i].Transformed(trsf);
    _PreviewCorners = wc;
    _EnsurePreviewLines();
    _UpdatePreviewLines(wc);

    // The box moves through SetTransformationDuringDrag: in AABB mode from the start min corner,
    // otherwise by reapplying the saved local decomposition at the new position.
    if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
    {
      Pnt newPos = _StartAabbMin.Translated(worldDeltaSum);
      _ScaleAction.SetTransformationDuringDrag(new Trsf(newPos.ToVec()));
    }
    else
    {
      Trsf tr = new Trsf(_StartRotation, _PreviewBodyPosition.Value.ToVec());
      _ScaleAction.SetTransformationDuringDrag(tr.Multiplied(_StartLocalTrsf));
    }
  }

  /// <summary>
  /// HandleSurfacePlacement gets the first chance to place the body; only when it returns false is
  /// the position written and, for a non-zero delta, committed.
  /// </summary>
  private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
  {
    _IsMoving = false;

    // Try surface-placement only when a surface projection drove this move action.
    // When no surface is active HandleSurfacePlacement returns false immediately,
    // so plain (non-surface) moves are completely unaffected.
    bool surfaceHandled = _PreviewBodyPosition.HasValue &&
      sender.HandleSurfacePlacement(_PreviewBodyPosition.Value, Entity.Body.Rotation);

    if (!surfaceHandled && _PreviewBodyPosition.HasValue)
      Entity.Body.Position = _PreviewBodyPosition.Value;

    if (!surfaceHandled && !args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10))
      CommitChanges();

    _RemovePreviewLines();
    _ResetPreviewState();
    _HudElements.ForEach(Remove);
    _HudElements.Fill(null);
    RemoveHintMessage();
    _UpdateActions();
  }

  /// <summary>
  /// The first event snapshots position and rotation; scale, skew and start points are taken only
  /// when no snapshot exists yet.
  /// </summary>
  private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
  {
    if (!_IsRotating)
    {
      _IsRotating = true;
      _StartPosition = Entity.Body.Position;
      _StartRotation = Entity.Body.Rotation;
      if (_StartLocalPoints == null)
      {
        _StartSkewAngle = Entity.SkewAngle;
        _StartSkewAngleY = Entity.SkewAngleY;
        _StartScaleX = Entity.ScaleX;
        _StartScaleY = Entity.ScaleY;
        var lpts = _GetLocalPoints();
        _StartLocalPoints = lpts.Select(p => _TransformToBodyLocal(p, _StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY)).ToArray();
      }
    }

    SetHintMessage(Strings.Hint_DragCorners_Rotate15);
    double angle = args.DeltaSum;

    // Shift snaps to 15° steps: 22° is 1.47 steps, which rounds to 1, giving 15°.
    if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift))
    {
      double step = 15 * Math.PI / 180.0; // 15 degrees
      angle = Math.Round(angle / step) * step;
    }

    // The event's centre is written back so the action keeps turning about it.
    var cen = args.RotationCenter;
    _ScaleAction.RotationCenter = cen;

    var axis = new Ax1(cen, Dir.DZ);
    Trsf rot = default;
    rot.SetRotation(axis, angle);

    sender.UpdateSurfaceArtworkPreview(rot, _CancelSurfaceArtwork);

    // Preview body position: rotate the body origin around rotation center
    var newPos = _StartPosition.Transformed(rot);
    // The origin turns about the centre and the body rotation is premultiplied by the same Z
    // rotation, so position and orientation stay consistent.
    var incrementalRotation = new Quaternion(Dir.DZ.ToVec(), angle);
    var newRot = incrementalRotation.Multiplied(_StartRotation);

    _PreviewBodyPosition = newPos;
    _PreviewBodyRotation = newRot;

    Pnt[] lc = _GetLocalCorners(_StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY);
    Pnt[] wc = new Pnt[4];
    for (int i = 0; i < 4; i++)
    {
      // Each corner goes to world space with the start transform, then rotates about the centre.
      Pnt c = lc[i].Transformed(new Trsf(_StartRotation, _StartPosition.ToVec()));
      wc[i] = c.Transformed(rot);
    }
    _PreviewCorners = wc;
    _EnsurePreviewLines();
    _UpdatePreviewLines(wc);

    Trsf ghostTrsf = new Trsf(newRot);
    ghostTrsf.SetTranslationPart(newPos.ToVec());
    var wb = new Bnd_Box();
    foreach (Pnt lp in _StartLocalPoints)
    {
      Pnt wp = lp.Transformed(ghostTrsf);
      wb.Add(wp);
    }

    if (_HudElements[0] == null)
    {
      _HudElements[0] = new LabelHudElement();
      Add(_HudElements[0]);
    }
    _HudElements[0].SetValue("Rotation: " + (angle * 180.0 / Math.PI).ToInvariantString("F1") + "°");
  }

  /// <summary>
  /// When no preview event ran, the entity's current position and rotation stand in for the preview
  /// values.
  /// </summary>
  private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
  {
    _IsRotating = false;
    bool surfaceHandled = sender.HandleSurfacePlacement(
      _PreviewBodyPosition ?? Entity.Body.Position,
      _PreviewBodyRotation ?? Entity.Body.Rotation);

    if (!surfaceHandled && _PreviewBodyPosition.HasValue)
      Entity.Body.Position = _PreviewBodyPosition.Value;
    if (!surfaceHandled && _PreviewBodyRotation.HasValue)
      Entity.Body.Rotation = _PreviewBodyRotation.Value;

    if (!surfaceHandled && !DoubleExtensions.IsEqual(args.DeltaSum, 0, 1e-10)) CommitChanges();

    _RemovePreviewLines();
    _ResetPreviewState();
    // The start points are cleared so the next rotate drag captures them anew.
    _StartLocalPoints = null;
    _HudElements.ForEach(Remove);
    _HudElements.Fill(null);
    RemoveHintMessage();
    _UpdateActions();
  }

  /// <summary>
  /// Four outline segments owned by a skew drag, removed in SkewFinished or OnToolsStop.
  /// </summary>
  private HintLine[] _SkewObbLines;
  private Bnd_Box _StartSkewBox;
  private Pnt[] _StartSkewCorners;
  /// <summary>
  /// The last previewed angle; SkewFinished rebuilds the final corners from it and the event's
  /// handle index.
  /// </summary>
  private double _CurrentSkewAngle;
  private bool _IsSkewing;
  private bool _IsMoving;
  private bool _IsRotating;
  private bool _IsScaling;

  /// <summary>
  /// The first event captures the world corners of the skewed box, their AABB and an outline; each
  /// event then shears those corners and fits scale, skew and position.
  /// </summary>
  private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
  {
    if (!_IsSkewing)
    {
      _IsSkewing = true;
      var worldTrsf = Entity.Body.GetTransformation();
      var localCurveCorners = _GetLocalCorners();
      _StartSkewCorners = new Pnt[4];
      for (int i = 0; i < 4; i++)
        _StartSkewCorners[i] = localCurveCorners[i].Transformed(worldTrsf);

      _StartSkewBox = new Bnd_Box();
      for (int i = 0; i < 4; i++)
        _StartSkewBox.Add(_StartSkewCorners[i]);

      _SkewObbLines = new HintLine[4];
      for (int i = 0; i < 4; i++)
      {
        _SkewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid) { Color = Core.Colors.ActionBlue };
        Add(_SkewObbLines[i]);
      }
    }

    SetHintMessage(Strings.Hint_DragMidpoints_Skew);
    double angle = args.DeltaSum;

    if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift))
    {
      double step = 5 * Math.PI / 180.0;
      angle = Math.Round(angle / step) * step;
    }

    // Handles 5 and 6 negate the angle; together with the formulas below, this sets which way the
    // free side moves.
    if (args.HandleIndex == 5 || args.HandleIndex == 6)
      angle = -angle;

    _CurrentSkewAngle = angle;
    Pnt bmin = _StartSkewBox.CornerMin();
    Pnt bmax = _StartSkewBox.CornerMax();
    double tanA = Math.Tan(angle);

    Pnt[] skewedCorners = new Pnt[4];
    for (int i = 0; i < 4; i++)
    {
      Pnt p = _StartSkewCorners[i];
      double nx = p.X, ny = p.Y;
      // Each case shears one axis in proportion to the distance from one side of the start box, so
      // that side stays fixed: case 4 shifts X by (maxY - y)·tanA, so with tanA 0.5 a point 4
      // below the top moves 2.
      switch (args.HandleIndex)
      {
        case 4: nx = p.X + (bmax.Y - p.Y) * tanA; break;
        case 5: ny = p.Y + (bmax.X - p.X) * tanA; break;
        case 6: nx = p.X + (p.Y - bmin.Y) * tanA; break;
        case 7: ny = p.Y + (p.X - bmin.X) * tanA; break;
      }
      skewedCorners[i] = new Pnt(nx, ny, 0);
    }

    // Shear previews live in the localized coordinate frame, while Entity.Body stays in world space.
    _ApplySkewTransform(skewedCorners, isPreview: true);

    // Connects the corners in the order 0-1-2-3-0.
    for (int i = 0; i < 4; i++)
      _SkewObbLines[i].Set(skewedCorners[i], skewedCorners[(i + 1) % 4]);

    var bbox = new Bnd_Box();
    foreach (Pnt p in skewedCorners) bbox.Add(p);

    // During a skew the action shows the axis-aligned box of the sheared corners with identity
    // transform.
    _ScaleAction.Box = bbox;
    _ScaleAction.Transformation = default;
    _ScaleAction.SkewX = 0;
    _ScaleAction.SkewY = 0;

    if (_HudElements[0] == null) { _HudElements[0] = new LabelHudElement(); Add(_HudElements[0]); }
    _HudElements[0].SetValue($"Skew: {angle * 180.0 / Math.PI:F1}°");
  }

  /// <summary>
  /// Only a non-zero skew with a captured start is written back and committed; either way the
  /// outline and state are cleared and the box is rebound.
  /// </summary>
  private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
  {
    _IsSkewing = false;
    if (!DoubleExtensions.IsEqual(args.DeltaSum, 0, 1e-10))
    {
      if (_StartSkewCorners != null)
      {
        Pnt bmin = _StartSkewBox.CornerMin();
        Pnt bmax = _StartSkewBox.CornerMax();
        // Recomputes the corners of the last preview from the stored angle.
        double tanA = Math.Tan(_CurrentSkewAngle);

        Pnt[] skewedCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
          Pnt p = _StartSkewCorners[i];
          double nx = p.X, ny = p.Y;
          switch (args.HandleIndex)
          {
            case 4: nx = p.X + (bmax.Y - p.Y) * tanA; break;
            case 5: ny = p.Y + (bmax.X - p.X) * tanA; break;
            case 6: nx = p.X + (p.Y - bmin.Y) * tanA; break;
            case 7: ny = p.Y + (p.X - bmin.X) * tanA; break;
          }
          skewedCorners[i] = new Pnt(nx, ny, 0);
        }

        _ApplySkewTransform(skewedCorners, isPreview: false);
        CommitChanges();
      }
    }
    _StartSkewCorners = null;

    if (_SkewObbLines != null)
    {
      foreach (HintLine l in _SkewObbLines)
      {
        if (l != null)
          Remove(l);
      }
      _SkewObbLines = null;
    }

    _ResetPreviewState();
    _HudElements.ForEach(Remove);
    _HudElements.Fill(null);
    RemoveHintMessage();
    _CurrentSkewAngle = 0;
    _UpdateActions();
  }

  // Reverses a world-space skew/scale edit back into the persisted transform stack:
  // body translation is stored in world space, while scale and skew stay localized.
  private void _ApplySkewTransform(Pnt[] skewedCornersWorld, bool isPreview)
  {
    // Corners are brought into the body frame by subtracting the start position and undoing the
    // start rotation.
    var untr = new Trsf(_StartRotation, Vec.Zero).Inverted();
    Pnt[] skewedCornersLocal = new Pnt[4];
    for (int i = 0; i < 4; i++)
      skewedCornersLocal[i] = skewedCornersWorld[i].Translated(_StartPosition.ToVec().Reversed()).Transformed(untr);

    // Local edges divided by the raw box size give the new basis: a width-10 box whose edge 0-1
    // becomes (20,5) yields Su 2 and SsV 0.5, so SkewAngleY is atan 0.5.
    double bU0 = 0, bV0 = 0, bU1 = 0, bV1 = 0;
    _StartBox.Get(ref bU0, ref bV0, ref bU1, ref bV1);
    double w_local0 = Math.Max(bU1 - bU0, 1e-9);
    double h_local0 = Math.Max(bV1 - bV0, 1e-9);

    Vec vU = new Vec(skewedCornersLocal[0], skewedCornersLocal[1]);
    Vec vV = new Vec(skewedCornersLocal[0], skewedCornersLocal[3]);

    double newSu = vU.X / w_local0;
    double newSsV = vU.Y / w_local0;
    double newSkV = vV.X / h_local0;
    double newSuV = vV.Y / h_local0;

    // Corner 0 is the image of the raw box min, so its offset under the new basis, rotated to
    // world, is subtracted from it to find the body origin; a min of (0,0) puts the origin on
    // corner 0.
    double txLocal = bU0 * newSu + bV0 * newSkV;
    double tyLocal = bU0 * newSsV + bV0 * newSuV;

    Pnt tLocalPnt = new Pnt(txLocal, tyLocal, 0);
    Trsf invRot = new Trsf(_StartRotation, Vec.Zero);
    Pnt tWorldAdd = tLocalPnt.Transformed(invRot);

    Pnt newBodyPos = skewedCornersWorld[0].Translated(tWorldAdd.ToVec().Reversed());

    // Preview mode fills only the _Preview fields; otherwise the entity is written directly.
    if (isPreview)
    {
      _PreviewScaleX = newSu;
      _PreviewScaleY = newSuV;
      _PreviewSkewAngle = Math.Atan(newSkV);
      _PreviewSkewAngleY = Math.Atan(newSsV);
      _PreviewBodyPosition = newBodyPos;
    }
    else
    {
      Entity.ScaleX = newSu;
      Entity.ScaleY = newSuV;
      Entity.SkewAngle = Math.Atan(newSkV);
      Entity.SkewAngleY = Math.Atan(newSsV);
      Entity.Body.Position = newBodyPos;
    }
  }

  /// <summary>
  /// Any mode change rebinds, because rotate mode uses a different box binding.
  /// </summary>
  private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode mode)
  {
    if (mode == BoxScaleLiveAction.OperationMode.Rotate)
      SetHintMessage(Strings.Hint_Rotate_Full);
    else
      RemoveHintMessage();

    _UpdateActions();
  }

  /// <summary>
  /// Switching between AABB and OBB rebinds the box in the new form.
  /// </summary>
  private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType boxType)
  {
    _UpdateActions();
  }

  // ── Private state ────────────────────────────────────────────────────────

  // Per-preview durable body transform values (committed on Finished)
  private Pnt? _PreviewBodyPosition;
  /// <summary>
  /// Nullable so the Finished handlers can tell whether a preview set the value.
  /// </summary>
  private Quaternion? _PreviewBodyRotation;
  /// <summary>
  /// Zero counts as unset: _ApplyAabbPreviewToEntity skips these when under 1e-9.
  /// </summary>
  private double _PreviewScaleX;
  private double _PreviewScaleY;
  private double _PreviewSkewAngle;
  private double _PreviewSkewAngleY;
  private BezierCurve _ToolsCurve;
  private ObservableCollection<BezierSegment> _ObservedSegments;

  // Drag direction-reversal flags (per-action-session)
  private System.Collections.Specialized.BitVector32 _ScaleAxisReversed;
  /// <summary>
  /// OBB-scale counterparts of the bit-vector flags: the first-event guard and the per-axis
  /// direction inversion.
  /// </summary>
  private bool _IsDragInitialized;
  private bool _IsDragInvertedX;
  private bool _IsDragInvertedY;

  // Active OBB interaction helpers
  private BoxScaleLiveAction _ScaleAction;
  private Pnt[] _StartLocalPoints;
  private Bnd_Box _StartLocalBox;
  /// <summary>
  /// The raw, unscaled 2-D extent of the curve; all corner computations start from it, and
  /// _ApplySkewTransform divides by its size.
  /// </summary>
  private Bnd_Box2d _StartBox;
  private Pnt[] _StartWorldPoints;
  private Bnd_Box _StartWorldBox;
  private Pnt _StartAabbMin;
  private Pnt _StartAabbMax;
  private double _StartAabbW;
  private double _StartAabbH;
  /// <summary>
  /// The body transform snapshot from _UpdateActions or from the first rotate event.
  /// </summary>
  private Pnt _StartPosition;
  private Quaternion _StartRotation;
  private double _StartSkewAngle;
  private double _StartSkewAngleY;
  private double _StartScaleX;
  private double _StartScaleY;
  /// <summary>
  /// The local decomposition from the last _UpdateActionsForOBB, reused by OBB move previews.
  /// </summary>
  private Trsf _StartLocalTrsf;

  // Preview line visuals (HintLines in world space)
  private HintLine[] _PreviewObbLines;
  /// <summary>
  /// The last preview outline in world space; _ScaleAction_Finished applies it for OBB write-back.
  /// </summary>
  private Pnt[] _PreviewCorners;

  // ── Point sampling ───────────────────────────────────────────────────────

  /// <summary>
  /// Samples the cubic Bezier segments (body-local space) into a 2-D bounding box.
  /// </summary>
  private void _SampleCurvePoints(Bnd_Box2d box)
  {
    // An empty curve adds nothing, leaving the box void for the caller's fallback.
    if (Entity.Segments == null || Entity.Segments.Count == 0)
      return;

    Pnt prev = Entity.StartPoint;

    box.Add(new Pnt2d(prev.X, prev.Y));

    foreach (var seg in Entity.Segments)
    {
      double P0_x = prev.X, P0_y = prev.Y;
      double C1_x = seg.ControlPoint1.X, C1_y = seg.ControlPoint1.Y;
      double C2_x = seg.ControlPoint2.X, C2_y = seg.ControlPoint2.Y;
      double P3_x = seg.EndPoint.X, P3_y = seg.EndPoint.Y;

      // Samples t = 1/16 to 1 per segment, since t = 0 equals the previous end point, which is
      // already added; e.g. t = 0.5 weights P0, C1, C2, P3 as 0.125, 0.375, 0.375, 0.125.
      for (int j = 1; j <= 16; j++)
      {
        double t = j / 16.0;
        double u = 1.0 - t;

        double bx = u * u * u * P0_x + 3 * u * u * t * C1_x + 3 * u * t * t * C2_x + t * t * t * P3_x;
        double by = u * u * u * P0_y + 3 * u * u * t * C1_y + 3 * u * t * t * C2_y + t * t * t * P3_y;

        box.Add(new Pnt2d(bx, by));
      }
      prev = seg.EndPoint;
    }
  }

  /// <summary>
  /// Returns the untransformed control points: the start point followed by
  /// 3 points per segment (C1, C2, End).
  /// </summary>
  private Pnt[] _GetLocalPoints()
  {
    // Null or empty segments yield just the start point.
    int n = Entity.Segments?.Count ?? 0;
    if (n == 0) return new[] { new Pnt(Entity.StartPoint.X, Entity.StartPoint.Y, 0) };
    var pts = new Pnt[1 + n * 3];
    pts[0] = new Pnt(Entity.StartPoint.X, Entity.StartPoint.Y, 0);
    for (int i = 0; i < n; i++)
    {
      var seg = Entity.Segments[i];
      // Segment i fills slots 1+3i to 3+3i, e.g. segment 1 fills 4, 5 and 6.
      int idx = 1 + i * 3;
      pts[idx] = new Pnt(seg.ControlPoint1.X, seg.ControlPoint1.Y, 0);
      pts[idx + 1] = new Pnt(seg.ControlPoint2.X, seg.ControlPoint2.Y, 0);
      pts[idx + 2] = new Pnt(seg.EndPoint.X, seg.EndPoint.Y, 0);
    }
    return pts;
  }

  /// <summary>Returns the body-local point from a raw local point (apply scale then skew).</summary>
  private static Pnt _TransformToBodyLocal(Pnt pt, double scaleX, double scaleY, double skewAngleX, double skewAngleY)
  {
    // Computes x' = x·sx + y·tan(skewX) and y' = y·sy + x·tan(skewY); (1,2) with scales 2 and 1
    // and skewX 45° gives (4,2).
    double tx = Math.Tan(skewAngleX);
    double ty = Math.Tan(skewAngleY);
    return new Pnt(pt.X * scaleX + pt.Y * tx, pt.Y * scaleY + pt.X * ty, 0);
  }

  /// <summary>Returns the 4 corners of the skewed bounding box in transformed body-local space.</summary>
  private Pnt[] _GetLocalCorners()
  {
    // The corners go through the entity's own TransformPoint, so they reflect its current values
    // rather than the snapshot; the order is min, (max,min), max, (min,max).
    double u0 = 0, v0 = 0, u1 = 0, v1 = 0;
    _StartBox.Get(ref u0, ref v0, ref u1, ref v1);
    var c0 = new Pnt(u0, v0, 0);
    var c1 = new Pnt(u1, v0, 0);
    var c2 = new Pnt(u1, v1, 0);
    var c3 = new Pnt(u0, v1, 0);
    return new[]
    {
      Entity.TransformPoint(c0),
      Entity.TransformPoint(c1),
      Entity.TransformPoint(c2),
      Entity.TransformPoint(c3)
    };
  }

  /// <summary>
  /// The corners under the start snapshot, unaffected by values changed during the drag.
  /// </summary>
  private Pnt[] _GetStartLocalCorners()
  {
    return _GetLocalCorners(_StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY);
  }

  /// <summary>
  /// The same corner order as the other overload, with explicit scale and skew so previews can
  /// evaluate values before they are written.
  /// </summary>
  private Pnt[] _GetLocalCorners(double scaleX, double scaleY, double skewAngleX, double skewAngleY)
  {
    double u0 = 0, v0 = 0, u1 = 0, v1 = 0;
    _StartBox.Get(ref u0, ref v0, ref u1, ref v1);
    var c0 = new Pnt(u0, v0, 0);
    var c1 = new Pnt(u1, v0, 0);
    var c2 = new Pnt(u1, v1, 0);
    var c3 = new Pnt(u0, v1, 0);
    return new[]
    {
      _TransformToBodyLocal(c0, scaleX, scaleY, skewAngleX, skewAngleY),
      _TransformToBodyLocal(c1, scaleX, scaleY, skewAngleX, skewAngleY),
      _TransformToBodyLocal(c2, scaleX, scaleY, skewAngleX, skewAngleY),
      _TransformToBodyLocal(c3, scaleX, scaleY, skewAngleX, skewAngleY)
    };
  }

  private void _EnsurePreviewLines()
  {
    // No outline is created while a surface projection is active.
    if (_ScaleAction?.SurfaceProjection != null) return;
    if (_PreviewObbLines == null)
    {
      _PreviewObbLines = new HintLine[4];
      for (int i = 0; i < 4; i++)
      {
        _PreviewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid) { Color = Core.Colors.ActionBlue };
        Add(_PreviewObbLines[i]);
      }
    }
  }

  private void _UpdatePreviewLines(Pnt[] corners)
  {
    if (_PreviewObbLines == null)
      return;

    // Ignores calls before the lines exist or with fewer than four corners.
    if (corners == null || corners.Length < 4)
      return;

    for (int i = 0; i < 4; i++)
      _PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
  }

  private void _RemovePreviewLines()
  {
    if (_PreviewObbLines != null)
    {
      foreach (var l in _PreviewObbLines) if (l != null) Remove(l);
      _PreviewObbLines = null;
    }
    // Also drops the preview corners, so a later OBB Finished cannot apply stale ones.
    _PreviewCorners = null;
  }

  /// <summary>
  /// Zeroed scale and skew read as unset in _ApplyAabbPreviewToEntity.
  /// </summary>
  private void _ResetPreviewState()
  {
    _PreviewBodyPosition = null;
    _PreviewBodyRotation = null;
    _PreviewScaleX = 0;
    _PreviewScaleY = 0;
    _PreviewSkewAngle = 0;
    _PreviewSkewAngleY = 0;
  }

  private void _ApplyObbPreviewToEntity()
  {
    if (_PreviewCorners == null)
      return;

    _ApplySkewTransform(_PreviewCorners, isPreview: false);
  }

  private void _ApplyAabbPreviewToEntity()
  {
    if (_PreviewBodyPosition.HasValue)
      Entity.Body.Position = _PreviewBodyPosition.Value;

    // Only overwrite properties if they were actually touched/modified
    if (Math.Abs(_PreviewScaleX) > 1e-9)
      Entity.ScaleX = _PreviewScaleX;
    if (Math.Abs(_PreviewScaleY) > 1e-9)
      Entity.ScaleY = _PreviewScaleY;
    if (Math.Abs(_PreviewSkewAngle) > 1e-9)
      Entity.SkewAngle = _PreviewSkewAngle;
    if (Math.Abs(_PreviewSkewAngleY) > 1e-9)
      Entity.SkewAngleY = _PreviewSkewAngleY;
  }

  /// <summary>
  /// Registers this type as the editor for BezierCurve through the base class's RegisterEditor.
  /// </summary>
  [AutoRegister]
  internal static void Register() => Editor<BezierCurve>.RegisterEditor<BezierCurveEditor>();
}
