/*
 * Lets the user stretch, move, rotate and skew the repeated unit of an array modifier through one
 * BoxScaleLiveAction gizmo, and attaches property pages for the array body and its source shape.
 * When tools start, the editor listens for shape changes and creates the gizmo. _UpdateActions
 * then snapshots the unit's parameters, its axes and several bounding boxes into the _Start*
 * fields, which every preview and finish handler reads. While one of the _Is* drag flags is set,
 * that snapshot is frozen. Preview handlers draw hint lines, a wire silhouette or a bitmap
 * composite; finish handlers write offsets, mirroring, rotation, skew or an adjustment matrix back
 * to the unit, invalidate the entity, commit undo and take a fresh snapshot.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// The entity is cast to IUnitArrayShape and its Predecessor to Shape; Unit and SourceShape are
    /// null when those casts fail, and most paths below check for that before touching the unit.
    /// </summary>
    public abstract class ArrayProxyEditor<T> : Editor<T> where T : ModifierBase2D
    {
        /// <summary>
        /// The single gizmo shared by all four gestures; created once in _ShowActions, and its
        /// eleven event handlers are detached before it is stopped in OnToolsStop.
        /// </summary>
        private BoxScaleLiveAction _ScaleAction;
        /// <summary>
        /// The pending deferred refresh; the queued callback compares itself with this field so
        /// that a canceled or superseded callback does nothing.
        /// </summary>
        private System.Windows.Threading.DispatcherOperation _QueuedActionsUpdate;
        /// <summary>
        /// Re-entrancy guard held during _UpdateActionsCore, so shape-change notifications raised
        /// while snapshotting do not start a nested refresh.
        /// </summary>
        private bool _UpdatingActions;
        /// <summary>
        /// Drag flags; while any of the four is set, _UpdateActionsCore returns without overwriting
        /// the _Start* snapshot that the running gesture depends on.
        /// </summary>
        private bool _IsScaling;
        private bool _IsMoving;
        private bool _IsRotating;
        private bool _IsSkewing;

        /// <summary>
        /// Set on the first stretch preview of a drag; the inversion flags below are decided once
        /// from that first event and then kept for the rest of the drag.
        /// </summary>
        private bool _IsDragInitialized;
        private bool _IsDragInvertedX;
        private bool _IsDragInvertedY;

        /// <summary>
        /// Source shape dimensions from GetDimensions; only refreshed when the source is resizable,
        /// and scaled by the pending scale in _ApplyStretchLive.
        /// </summary>
        private double _StartLocalW, _StartLocalH;
        /// <summary>
        /// Unit parameters at snapshot time; finish handlers add the gesture delta to these start
        /// values, not to the current ones, so repeated preview events cannot accumulate.
        /// </summary>
        private double _StartUnitOffsetX;
        private double _StartUnitOffsetY;
        private double _StartUnitRotation;
        private double _StartUnitSkewX;
        private double _StartUnitSkewY;
        private bool _StartUnitMirrorX;
        private bool _StartUnitMirrorY;
        /// <summary>
        /// Adjustment matrix at snapshot time; ApplyOutputUnitGesture composes each new gesture
        /// onto it, and a non-identity value routes finish handlers onto the matrix path.
        /// </summary>
        private ArrayAffine2D _StartUnitAdjustment = ArrayAffine2D.Identity;

        /// <summary>
        /// Axis-aligned box of the unit BRep in its own coordinates, without the body
        /// transformation.
        /// </summary>
        private TELVIBEX.Occt.Pnt _StartBoxMin;
        private TELVIBEX.Occt.Pnt _StartBoxMax;
        /// <summary>
        /// Gizmo box for stretch and move: the array footprint united with the unit box, in the
        /// same frame as _StartBoxMin/Max.
        /// </summary>
        private TELVIBEX.Occt.Pnt _StartDisplayBoxMin;
        private TELVIBEX.Occt.Pnt _StartDisplayBoxMax;
        /// <summary>
        /// Unit box width and height, clamped to at least 0.001.
        /// </summary>
        private double _StartBoxW;
        private double _StartBoxH;

        /// <summary>
        /// Source shape axes after the unit's mirror, skew, rotation, adjustment and residual
        /// transform, normalized; the World pair is the same axes after the body transformation.
        /// </summary>
        private Vec _StartMotherAxisXLocal = new Vec(1, 0, 0);
        private Vec _StartMotherAxisYLocal = new Vec(0, 1, 0);
        private Vec _StartMotherAxisXWorld = new Vec(1, 0, 0);
        private Vec _StartMotherAxisYWorld = new Vec(0, 1, 0);
        /// <summary>
        /// Extent of the unit along the mother axes (the components of each point in those axes);
        /// stretch ratios are measured against these, and width and height are clamped to at least
        /// 0.001.
        /// </summary>
        private double _StartMotherMinX, _StartMotherMaxX;
        private double _StartMotherMinY, _StartMotherMaxY;
        private double _StartMotherW;
        private double _StartMotherH;

        /// <summary>
        /// Scale factors computed by the stretch preview and applied by _ScaleAction_Finished;
        /// reset to 1 after each drag or cancel, and negative when the drag crosses the anchored
        /// edge.
        /// </summary>
        private double _PendingScaleX = 1.0;
        private double _PendingScaleY = 1.0;

        // Unit box, transformed by the array body transformation.
        private TELVIBEX.Occt.Pnt _StartUnitBoxMin;
        private TELVIBEX.Occt.Pnt _StartUnitBoxMax;

        // Stretch preview: lines showing the unit's scaled bounding box.
        private HintLine[] _PreviewLines;

        // Move preview: bitmap composite when possible.
        private TELVIBEX.Interaction.Visual.ArrayMovePreview _MovePreview;

        // Unit silhouette + the reusable wire lines used for previews.
        private List<TELVIBEX.Occt.Pnt[]> _Silhouette;
        /// <summary>
        /// One hint line per silhouette point, since each loop is drawn closed. _SilhouetteBuilt
        /// stays true for the rest of the drag even if building failed, so the build is not retried
        /// on every preview event.
        /// </summary>
        private HintLine[] _SilLines;
        private bool _SilhouetteBuilt;

        /// <summary>
        /// Null when the entity does not implement IUnitArrayShape.
        /// </summary>
        private IUnitArrayShape Unit => this.Entity as IUnitArrayShape;
        /// <summary>
        /// The array's predecessor when it is a Shape; this is the geometry that stretching
        /// resizes.
        /// </summary>
        private Shape SourceShape => (this.Entity as ModifierBase2D)?.Predecessor as Shape;
        private IResizableShape SourceResizable => SourceShape as IResizableShape;

        /// <summary>
        /// The array page is created only when the body's shape is recognised as an array; the
        /// source shape's pages follow.
        /// </summary>
        protected override void OnStart()
        {
            // The array's own page (kind, copies, spacing) edits the array body, one page per body.
            var body = (this.Entity as Shape)?.Body;
            if (body != null && ObjectArrayEditing.IsArray(body.Shape))
                CreatePanel<ObjectArrayPropertyPanel>(body, Panels.PropertyPanelSortingKey.BodyShape);
            _AttachSourceShapePages(SourceShape);
        }

        /// <summary>
        /// Cases are tested in order and the first match wins; a null source or a type not listed
        /// gets no page.
        /// </summary>
        private void _AttachSourceShapePages(Shape source)
        {
            if (source == null)
                return;

            // Property pages of the source shape. Path curves without path
            // data or with several operands get no page.
            switch (source)
            {
            case BezierCurve _:
                CreatePanel<CurvePropertyPanel>(source);
                return;
            // A path curve gets the curve page only when it has path data and fewer than two
            // operands.
            case PathCurve pathCurve:
                if (!pathCurve.HasPathData)
                    return;
                if (pathCurve.Operands.Count >= 2)
                    return;
                CreatePanel<CurvePropertyPanel>(source);
                return;
            case Rectangle _:
                CreatePanel<RectanglePropertyPanel>(source);
                return;
            case Circle _:
                CreatePanel<CirclePropertyPanel>(source);
                return;
            case Ellipse _:
                CreatePanel<EllipsePropertyPanel>(source);
                return;
            case EllipticArc _:
                CreatePanel<EllipseArcPropertyPanel>(source);
                return;
            case Polygon _:
                CreatePanel<PolygonPropertyPanel>(source);
                return;
            case VectorShape _:
                CreatePanel<VectorShapePropertyPanel>(source);
                return;
            case ImageGeneratedShape _:
                CreatePanel<ImagePropertyPanel>(source);
                return;
            case BarCode _:
                CreatePanel<BarCodePropertyPanel>(source);
                return;
            case QrCode _:
                CreatePanel<QrCodePropertyPanel>(source);
                // QR codes get a second page for module settings under the Shapes sorting key.
                CreatePanel<QrModulePropertyPanel>(source, Panels.PropertyPanelSortingKey.Shapes);
                return;
            case RectangleText _:
                CreatePanel<RectangleTextPropertyPanel>(source);
                return;
            case ArcText _:
                CreatePanel<ArcTextPropertyPanel>(source);
                CreatePanel<TextContentPropertyPanel>(source, Panels.PropertyPanelSortingKey.Shapes);
                return;
            case PathText _:
                CreatePanel<PathTextPropertyPanel>(source);
                // For path text the content page is configured to require an active target
                // document.
                CreatePanel<TextContentPropertyPanel>(source, Panels.PropertyPanelSortingKey.Shapes, panel =>
                {
                    panel.RequireActiveTargetDocument = true;
                });
                return;
            case Text _:
                CreatePanel<TextContentPropertyPanel>(source);
                return;
            case Point2D _:
                CreatePanel<Point2DPropertyPanel>(source);
                return;
            case Spiral _:
                CreatePanel<SpiralPropertyPanel>(source);
                return;
            case DelayTimer _:
                CreatePanel<DelayTimerPropertyPanel>(source);
                return;
            case InputPort _:
                CreatePanel<InputPortPropertyPanel>(source);
                return;
            case OutputPort _:
                CreatePanel<OutputPortPropertyPanel>(source);
                return;
            case ExtensionAxis _:
                CreatePanel<ExtensionAxisPropertyPanel>(source);
                return;
            case Box _:
                CreatePanel<BoxPropertyPanel>(source);
                return;
            case Bowl _:
                CreatePanel<BowlPropertyPanel>(source);
                return;
            case Cone _:
                CreatePanel<ConePropertyPanel>(source);
                return;
            case Cylinder _:
                CreatePanel<CylinderPropertyPanel>(source);
                return;
            case Frustum _:
                CreatePanel<FrustumPropertyPanel>(source);
                return;
            case PolygonalFrustum _:
                CreatePanel<PolygonalFrustumPropertyPanel>(source);
                return;
            case Sphere _:
                CreatePanel<SpherePropertyPanel>(source);
                return;
            }
        }

        /// <summary>
        /// The subscription added here is removed in OnToolsStop; _ShowActions then creates the
        /// gizmo and takes the first snapshot.
        /// </summary>
        protected override void OnToolsStart()
        {
            Shape.ShapeChanged += _Shape_ShapeChanged;
            _ShowActions();
        }

        protected override void OnToolsStop()
        {
            // A pending deferred refresh is aborted first, so it cannot run against a torn-down
            // gizmo.
            _CancelQueuedActionsUpdate();

            // Handlers are detached before Stop so that no event from the stopping action reaches
            // this editor.
            if (_ScaleAction != null)
            {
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
                _ScaleAction.PreviewCanceled -= _ScaleAction_PreviewCanceled;
                _ScaleAction.Stop();
                _ScaleAction = null;
            }

            _RemovePreviewLines();
            // Any drag that is still in progress is abandoned, so its flags and visuals are
            // cleared here.
            _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
            _RemoveSilhouette();
            _SilhouetteBuilt = false;
            Shape.ShapeChanged -= _Shape_ShapeChanged;
            RemoveHintMessage();
        }

        /// <summary>
        /// Refreshes the gizmo snapshot when the edited array changes outside a gesture.
        /// </summary>
        private void _Shape_ShapeChanged(Shape shape)
        {
            // Ignores other shapes, notifications caused by this editor's own snapshot, and
            // changes during scale, move or rotate drags; a skew drag is stopped later by
            // _UpdateActionsCore.
            if (!ReferenceEquals(shape, this.Entity as Shape) || _UpdatingActions || _IsScaling || _IsMoving || _IsRotating)
                return;

            // While builders are mutating the model the geometry is
            // transient/invalid and must not be interrogated.
            if (Shape.IsRuntimeChangeNotification && ((Shape)this.Entity).IsMakingGeometry && !((Shape)this.Entity).IsValid)
                return;

            // While the source shape is still invalidating its geometry,
            // defer the update by one dispatcher tick.
            var predecessor = ((Shape)this.Entity).Predecessor;
            // The predecessor may be a Shape directly or a BodyShapeOperand that wraps one.
            var source = predecessor as Shape ?? (predecessor as BodyShapeOperand)?.Shape;
            if (source != null && source.IsInvalidatingGeometry)
            {
                // Measuring now would read half-rebuilt source geometry, so the refresh is
                // deferred until the dispatcher gets to it.
                _QueueActionsUpdate();
                return;
            }

            _UpdateActions();
        }

        /// <summary>
        /// At most one deferred refresh is pending; nothing is queued while a refresh runs or when
        /// the editor, its tools, the entity or the gizmo is missing.
        /// </summary>
        private void _QueueActionsUpdate()
        {
            if (_QueuedActionsUpdate != null || _UpdatingActions || !this.Active || !this.ToolsActive || this.Entity == null || _ScaleAction == null)
                return;

            // Falls back to the current thread's dispatcher when no WPF application is running.
            var dispatcher = System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
            System.Windows.Threading.DispatcherOperation queued = null;
            // The callback is queued at DataBind priority and captures its own operation, which is
            // stored after BeginInvoke returns.
            queued = dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(() =>
            {
                // A callback whose operation no longer matches the field was canceled or replaced,
                // so it exits without doing anything.
                if (!ReferenceEquals(_QueuedActionsUpdate, queued))
                    return;

                _QueuedActionsUpdate = null;
                // The editor may have stopped between queuing and running, so the same
                // preconditions are checked again.
                if (!this.Active || !this.ToolsActive || this.Entity == null || _ScaleAction == null)
                    return;

                _UpdateActions();
            }));
            _QueuedActionsUpdate = queued;
        }

        /// <summary>
        /// The field is cleared before Abort, so a callback that still gets to run sees the
        /// mismatch and exits.
        /// </summary>
        private void _CancelQueuedActionsUpdate()
        {
            var queued = _QueuedActionsUpdate;
            _QueuedActionsUpdate = null;
            queued?.Abort();
        }

        /// <summary>
        /// Creates the gizmo only on first use, wires all of its events and starts it, then takes a
        /// snapshot; without an entity body nothing is created.
        /// </summary>
        private void _ShowActions()
        {
            var shape = (Shape)this.Entity;
            if (shape?.Body == null)
                return;

            if (_ScaleAction == null)
            {
                _ScaleAction = new BoxScaleLiveAction(true, shape.Body);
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
                _ScaleAction.PreviewCanceled += _ScaleAction_PreviewCanceled;

                StartAction(_ScaleAction);
            }

            _UpdateActions();
        }

        /// <summary>
        /// Any direct refresh supersedes a queued one, so that one is aborted. The finally block
        /// resets the guard even if the snapshot throws.
        /// </summary>
        private void _UpdateActions()
        {
            if (_UpdatingActions)
                return;

            _CancelQueuedActionsUpdate();
            _UpdatingActions = true;
            try
            {
                _UpdateActionsCore();
            }
            finally
            {
                _UpdatingActions = false;
            }
        }

        /// <summary>
        /// Snapshots the unit state and configures the gizmo box, transformation and hint for the
        /// current mode. The steps are ordered because later measurements read fields set by
        /// earlier ones.
        /// </summary>
        private void _UpdateActionsCore()
        {
            if (_ScaleAction == null)
                return;

            if (_IsScaling || _IsMoving || _IsRotating || _IsSkewing)
                return;

            // When the source is not resizable, _StartLocalW/H keep their previous values, and the
            // stretch preview refuses to act.
            var res = SourceResizable;
            if (res != null)
            {
                res.GetDimensions(out _StartLocalW, out _StartLocalH);
            }

            // Without a unit, the snapshot falls back to identity, zero offsets and angles, and no
            // mirroring.
            _StartUnitAdjustment = Unit?.UnitAdjustment ?? ArrayAffine2D.Identity;
            _StartUnitOffsetX = Unit?.UnitOffsetX ?? 0.0;
            _StartUnitOffsetY = Unit?.UnitOffsetY ?? 0.0;
            _StartUnitRotation = Unit?.UnitRotation ?? 0.0;
            _StartUnitSkewX = Unit?.UnitSkewX ?? 0.0;
            _StartUnitSkewY = Unit?.UnitSkewY ?? 0.0;
            _StartUnitMirrorX = Unit?.UnitMirrorX ?? false;
            _StartUnitMirrorY = Unit?.UnitMirrorY ?? false;
            // A new snapshot means any later stretch decides its drag direction afresh.
            _IsDragInitialized = false;
            // Must run after the _StartUnit* assignments above, because the axes are built from
            // the rotation, skew, mirror and adjustment just read.
            _CaptureMotherAxes();

            // Without a measurable unit BRep the method stops here, leaving the gizmo box and hint
            // message as they were.
            if (!_TryGetCurrentBox(out _StartBoxMin, out _StartBoxMax))
                return;

            // The display box covers the whole array footprint, united with
            // the unit box.
            if (!_TryGetArrayBox(out _StartDisplayBoxMin, out _StartDisplayBoxMax))
            {
                // With no array footprint available, the gizmo falls back to the unit box alone.
                _StartDisplayBoxMin = _StartBoxMin;
                _StartDisplayBoxMax = _StartBoxMax;
            }
            else
            {
                _UnionBounds(ref _StartDisplayBoxMin, ref _StartDisplayBoxMax, _StartBoxMin, _StartBoxMax);
            }

            // The clamp keeps later divisions finite; for example a unit that is a vertical line
            // of zero width gets a width of 0.001.
            _StartBoxW = Math.Max(_StartBoxMax.X - _StartBoxMin.X, 0.001);
            _StartBoxH = Math.Max(_StartBoxMax.Y - _StartBoxMin.Y, 0.001);
            // Projects the discretized unit onto the mother axes just captured; this needs the
            // axes to be current.
            if (!_TryGetUnitAxisBounds(_StartMotherAxisXLocal, _StartMotherAxisYLocal, out _StartMotherMinX, out _StartMotherMaxX, out _StartMotherMinY, out _StartMotherMaxY))
            {
                // Fall back to the corners of the unit box.
                _GetAabbAxisBounds(_StartBoxMin, _StartBoxMax, _StartMotherAxisXLocal, _StartMotherAxisYLocal, out _StartMotherMinX, out _StartMotherMaxX, out _StartMotherMinY, out _StartMotherMaxY);
            }
            // The stretch preview divides by these, so the same 0.001 minimum applies.
            _StartMotherW = Math.Max(_StartMotherMaxX - _StartMotherMinX, 0.001);
            _StartMotherH = Math.Max(_StartMotherMaxY - _StartMotherMinY, 0.001);

            // Unlike _StartBoxMin/Max, this box has the body transformation applied; when it
            // cannot be built, the local box is used instead.
            if (!_TryUnitAabb(out _StartUnitBoxMin, out _StartUnitBoxMax))
            {
                _StartUnitBoxMin = _StartBoxMin;
                _StartUnitBoxMax = _StartBoxMax;
            }

            var bodyTrsf = ((Shape)this.Entity).Body.GetTransformation();

            // Rotation mode pivots around the unit box center
            if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
            {
                // Rotate mode works in world coordinates: the box is the transformed array
                // footprint united with the transformed unit box, and the gizmo transformation is
                // cleared to match.
                if (!_TryGetArrayWorldBox(out var worldMin, out var worldMax))
                {
                    worldMin = _StartUnitBoxMin;
                    worldMax = _StartUnitBoxMax;
                }
                else
                {
                    _UnionBounds(ref worldMin, ref worldMax, _StartUnitBoxMin, _StartUnitBoxMax);
                }
                _ScaleAction.Box = new TELVIBEX.Occt.Bnd_Box(worldMin, worldMax);
                _ScaleAction.Transformation = default;
                _ScaleAction.SkewX = 0;
                _ScaleAction.SkewY = 0;
                // The pivot is the centre of the transformed unit box, which RotateFinished's
                // offset compensation measures against.
                _ScaleAction.RotationCenter = new TELVIBEX.Occt.Pnt(
                    (_StartUnitBoxMin.X + _StartUnitBoxMax.X) / 2, (_StartUnitBoxMin.Y + _StartUnitBoxMax.Y) / 2, 0);
                SetHintMessage(Tr.T("Array_HintRotateMode"));
                return;
            }

            // Stretch and move modes show the local display box drawn through the body
            // transformation, so the gizmo sits in the body's frame.
            _ScaleAction.Box = new TELVIBEX.Occt.Bnd_Box(_StartDisplayBoxMin, _StartDisplayBoxMax);
            _ScaleAction.Transformation = bodyTrsf;
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;
            // Stretching needs a resizable source; moving is always possible.
            SetHintMessage(res != null
                ? Tr.T("Array_HintStretchMode")
                : Tr.T("Array_HintMoveOnly"));
        }

        /// <summary>
        /// Box of the unit BRep as returned by the unit, without the body transformation; false
        /// when there is no unit or BRep.
        /// </summary>
        private bool _TryGetCurrentBox(out TELVIBEX.Occt.Pnt min, out TELVIBEX.Occt.Pnt max)
        {
            min = TELVIBEX.Occt.Pnt.Origin;
            max = TELVIBEX.Occt.Pnt.Origin;

            var brep = Unit?.GetUnitBRep();
            if (brep == null || brep.IsNull())
                return false;

            return _Aabb(brep, out min, out max);
        }

        /// <summary>
        /// Reads _StartBoxMin/Max, so it must run after _TryGetCurrentBox has filled them. It
        /// passes no transformation to the translation bounds, and otherwise falls back to the box
        /// of the whole array BRep.
        /// </summary>
        private bool _TryGetArrayBox(out TELVIBEX.Occt.Pnt min, out TELVIBEX.Occt.Pnt max)
        {
            min = TELVIBEX.Occt.Pnt.Origin;
            max = TELVIBEX.Occt.Pnt.Origin;

            // Translation bounds are only used in plane-locked 2D views;
            // otherwise the array BRep is measured.
            if (_CanUseTranslationBounds() && ArrayTranslationBounds.TryGet((ModifierBase2D)this.Entity, _StartBoxMin, _StartBoxMax, null, out min, out max))
                return true;

            var brep = ((Shape)this.Entity)?.GetBRep();
            return brep != null && !brep.IsNull() && _Aabb(brep, out min, out max);
        }

        /// <summary>
        /// Reads _StartUnitBoxMin/Max, which _UpdateActionsCore sets before calling this. The
        /// fallback copies the array BRep through the body transformation and measures the copy.
        /// </summary>
        private bool _TryGetArrayWorldBox(out TELVIBEX.Occt.Pnt min, out TELVIBEX.Occt.Pnt max)
        {
            min = TELVIBEX.Occt.Pnt.Origin;
            max = TELVIBEX.Occt.Pnt.Origin;

            // Use the translation bounds of the unit box where possible,
            // otherwise the transformed array BRep.
            if (_CanUseTranslationBounds() && ArrayTranslationBounds.TryGet((ModifierBase2D)this.Entity, _StartUnitBoxMin, _StartUnitBoxMax, ((Shape)this.Entity).Body.GetTransformation(), out min, out max))
                return true;

            var brep = ((Shape)this.Entity)?.GetBRep();
            if (brep == null || brep.IsNull() || ((Shape)this.Entity)?.Body == null)
                return false;

            var transform = new BRepBuilderAPI_Transform(brep, ((Shape)this.Entity).Body.GetTransformation(), true);
            return transform.IsDone() && _Aabb(transform.Shape(), out min, out max);
        }


        /// <summary>
        /// Allows the translation-bounds shortcut only outside normal 3D mode, in a view locked to
        /// a plane, and with a body present.
        /// </summary>
        private bool _CanUseTranslationBounds()
        {
            if (this.WorkspaceController.IsNormalThreeDModeActive)
                return false;

            if (this.WorkspaceController.ActiveViewControlller?.LockedToPlane != true || ((Shape)this.Entity)?.Body == null)
                return false;

            // Only when the body transformation has no out-of-plane components.
            var t = ((Shape)this.Entity).Body.GetTransformation();
            // Entries (3,1) and (3,2) are the z parts that the transformation gives the x and y
            // axes; both below 1e-10 means in-plane points do not leave the plane.
            return Math.Abs(t.Value(3, 1)) < 1e-10 && Math.Abs(t.Value(3, 2)) < 1e-10;
        }

        /// <summary>
        /// Box of the unit BRep after copying it through the body transformation; false when there
        /// is no unit, no BRep or the transform fails.
        /// </summary>
        private bool _TryUnitAabb(out TELVIBEX.Occt.Pnt min, out TELVIBEX.Occt.Pnt max)
        {
            min = TELVIBEX.Occt.Pnt.Origin;
            max = TELVIBEX.Occt.Pnt.Origin;

            var brep = Unit?.GetUnitBRep();
            if (brep == null || brep.IsNull())
                return false;

            var transform = new BRepBuilderAPI_Transform(brep, ((Shape)this.Entity).Body.GetTransformation(), true);
            if (!transform.IsDone())
                return false;

            return _Aabb(transform.Shape(), out min, out max);
        }

        /// <summary>
        /// Returns the XY extent of a BRep with z flattened to 0, or false for a null or void
        /// shape.
        /// </summary>
        private static bool _Aabb(TopoDS_Shape brep, out TELVIBEX.Occt.Pnt min, out TELVIBEX.Occt.Pnt max)
        {
            min = TELVIBEX.Occt.Pnt.Origin;
            max = TELVIBEX.Occt.Pnt.Origin;
            if (brep == null || brep.IsNull())
                return false;

            var box = new Bnd_Box();
            // Optimal bounds without triangulation or shape tolerance, and SetGap(0) removes any
            // enlargement, so the box hugs the geometry.
            BRepBndLib.AddOptimal(brep, box, false, false);
            box.SetGap(0.0);
            if (box.IsVoid())
                return false;

            double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
            box.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
            min = new TELVIBEX.Occt.Pnt(minX, minY, 0);
            max = new TELVIBEX.Occt.Pnt(maxX, maxY, 0);
            return true;
        }

        /// <summary>
        /// Grows the first box to include the second in X and Y; z is set to 0 in both results.
        /// </summary>
        private static void _UnionBounds(ref TELVIBEX.Occt.Pnt min, ref TELVIBEX.Occt.Pnt max, TELVIBEX.Occt.Pnt otherMin, TELVIBEX.Occt.Pnt otherMax)
        {
            min = new TELVIBEX.Occt.Pnt(Math.Min(min.X, otherMin.X), Math.Min(min.Y, otherMin.Y), 0);
            max = new TELVIBEX.Occt.Pnt(Math.Max(max.X, otherMax.X), Math.Max(max.Y, otherMax.Y), 0);
        }

        /// <summary>
        /// Starts from the source shape's own axes: the first and last edge directions of a
        /// rectangle or polygon, the rotated frame of an ellipse, and world X/Y otherwise. Then
        /// applies the unit's start mirror, skew, rotation and adjustment, and the residual
        /// transform.
        /// </summary>
        private void _CaptureMotherAxes()
        {
            var axisX = new Vec(1, 0, 0);
            var axisY = new Vec(0, 1, 0);

            switch (SourceShape)
            {
            case Rectangle r:
                _RowAxes(r.Point0, r.Point1, r.Point3, out axisX, out axisY);
                break;
            case Polygon p:
                _RowAxes(p.Point0, p.Point1, p.Point3, out axisX, out axisY);
                break;
            case Ellipse e:
                {
                    double c = Math.Cos(e.Rotation), s = Math.Sin(e.Rotation);
                    axisX = new Vec(c, s, 0);
                    axisY = new Vec(-s, c, 0);
                }
                break;
            }

            double sX = _StartUnitMirrorX ? -1.0 : 1.0;
            double sY = _StartUnitMirrorY ? -1.0 : 1.0;
            double skewX = Math.Tan(_StartUnitSkewX);
            double skewY = Math.Tan(_StartUnitSkewY);
            double cos = Math.Cos(_StartUnitRotation);
            double sin = Math.Sin(_StartUnitRotation);

            // These entries equal rotation × [[1, tan skewX], [tan skewY, 1]] × diag(sX, sY). For
            // example a 90° rotation without skew or mirror gives m11=0, m12=-1, m21=1, m22=0,
            // which turns axis X (1,0) into (0,1).
            double m11 = sX * (cos - sin * skewY);
            double m12 = sY * (cos * skewX - sin);
            double m21 = sX * (sin + cos * skewY);
            double m22 = sY * (sin * skewX + cos);

            Vec TransformUnit(Vec v)
            {
                var vecGesture = new Affine2D
                {
                    M11 = m11, M12 = m12,
                    M21 = m21, M22 = m22,
                };

                var residual = Unit?.ResidualTransform ?? ArrayAffine2D.Identity;
                // Composes the residual transform, the start adjustment and the rotate/skew/mirror
                // matrix in that written order before applying the result to the vector.
                Affine2D m = residual.Matrix.Multiply(_StartUnitAdjustment.Matrix);
                var final = m.Multiply(vecGesture);
                var (nx, ny) = final.TransformVector(v.X, v.Y);
                return new Vec(nx, ny, 0);
            }

            _StartMotherAxisXLocal = TransformUnit(axisX);
            _StartMotherAxisYLocal = TransformUnit(axisY);
            // An axis collapsed by the matrix falls back to a world axis instead of normalizing a
            // near-zero vector.
            if (_StartMotherAxisXLocal.Magnitude() < 1e-9)
                _StartMotherAxisXLocal = new Vec(1, 0, 0);
            else
                _StartMotherAxisXLocal = _StartMotherAxisXLocal.Normalized();
            if (_StartMotherAxisYLocal.Magnitude() < 1e-9)
                _StartMotherAxisYLocal = new Vec(0, 1, 0);
            else
                _StartMotherAxisYLocal = _StartMotherAxisYLocal.Normalized();

            // Renormalized after the body transformation in case it scales.
            var parentTransform = ((Shape)this.Entity).Body.GetTransformation();
            _StartMotherAxisXWorld = _StartMotherAxisXLocal.Transformed(parentTransform).Normalized();
            _StartMotherAxisYWorld = _StartMotherAxisYLocal.Transformed(parentTransform).Normalized();
        }

        /// <summary>
        /// Solves vector = a·axisX + b·axisY by Cramer's rule, which is valid for skewed axes.
        /// Example: axisX (1,0), axisY (1,1) and vector (3,2) give det 1, a=1, b=2. For nearly
        /// parallel axes it falls back to plain dot products.
        /// </summary>
        private static XY _DecomposeInAxes(TELVIBEX.Occt.Vec vector, TELVIBEX.Occt.Vec axisX, TELVIBEX.Occt.Vec axisY)
        {
            double det = axisX.X * axisY.Y - axisX.Y * axisY.X;
            if (Math.Abs(det) < 1e-9)
                return new XY(vector.Dot(axisX), vector.Dot(axisY));

            return new XY(
                (vector.X * axisY.Y - vector.Y * axisY.X) / det,
                (axisX.X * vector.Y - axisX.Y * vector.X) / det);
        }

        /// <summary>
        /// Inverse of _DecomposeInAxes: rebuilds a point from its components along the two axes.
        /// </summary>
        private static TELVIBEX.Occt.Pnt _PointInAxes(TELVIBEX.Occt.Vec axisX, TELVIBEX.Occt.Vec axisY, double x, double y)
        {
            return new TELVIBEX.Occt.Pnt(
                axisX.X * x + axisY.X * y,
                axisX.Y * x + axisY.Y * y,
                0);
        }

        /// <summary>
        /// Scales a point about an anchor along the given axes. Example: anchor at the origin, unit
        /// axes, point (2,3) and scales (2,1) give (4,3).
        /// </summary>
        private static TELVIBEX.Occt.Pnt _ScaleInAxes(TELVIBEX.Occt.Pnt point, TELVIBEX.Occt.Pnt anchor, TELVIBEX.Occt.Vec axisX, TELVIBEX.Occt.Vec axisY, double scaleX, double scaleY)
        {
            var v = new TELVIBEX.Occt.Vec(anchor, point);
            var c = _DecomposeInAxes(v, axisX, axisY);
            return anchor.Translated(axisX.Multiplied(c.X * scaleX).Added(axisY.Multiplied(c.Y * scaleY)));
        }

        /// <summary>
        /// Extent of the discretized unit BRep along the axes, in the unit's own coordinates; false
        /// when there is no BRep or no points. The start values of MaxValue and MinValue only
        /// survive when it returns false.
        /// </summary>
        private bool _TryGetUnitAxisBounds(Vec axisX, Vec axisY,
            out double minX, out double maxX, out double minY, out double maxY)
        {
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;

            var brep = Unit?.GetUnitBRep();
            if (brep == null || brep.IsNull())
                return false;

            var subs = ClipperHatchAlgorithm.DiscretizeShapeCached(brep, 0.2, 0.1);
            if (subs == null || subs.Count == 0)
                return false;

            bool any = false;
            foreach (var sub in subs)
            {
                foreach (var pt in sub)
                {
                    var component = _DecomposeInAxes(new Vec(pt.X, pt.Y, 0), axisX, axisY);
                    minX = Math.Min(minX, component.X);
                    maxX = Math.Max(maxX, component.X);
                    minY = Math.Min(minY, component.Y);
                    maxY = Math.Max(maxY, component.Y);
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Fallback that projects the four corners of an axis-aligned box; because the shape lies
        /// inside the box, the result can be wider than the shape's own extent but never narrower.
        /// </summary>
        private static void _GetAabbAxisBounds(TELVIBEX.Occt.Pnt min, TELVIBEX.Occt.Pnt max, Vec axisX, Vec axisY, out double minX, out double maxX, out double minY, out double maxY)
        {
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;

            var corners = new[]
            {
                new TELVIBEX.Occt.Pnt(min.X, min.Y, 0),
                new TELVIBEX.Occt.Pnt(max.X, min.Y, 0),
                new TELVIBEX.Occt.Pnt(max.X, max.Y, 0),
                new TELVIBEX.Occt.Pnt(min.X, max.Y, 0),
            };

            foreach (var c in corners)
            {
                var component = _DecomposeInAxes(c.ToVec(), axisX, axisY);
                minX = Math.Min(minX, component.X);
                maxX = Math.Max(maxX, component.X);
                minY = Math.Min(minY, component.Y);
                maxY = Math.Max(maxY, component.Y);
            }
        }

        // ── Stretch preview lines ─────────────────────────────────────────

        private void _EnsurePreviewLines()
        {
            if (_PreviewLines != null)
                return;

            _PreviewLines = new HintLine[4];
            for (int i = 0; i < 4; i++)
            {
                _PreviewLines[i] = new HintLine(this.WorkspaceController, HintStyle.Solid)
                {
                    Color = Colors.ActionBlue
                };
                Add(_PreviewLines[i]);
            }
        }

        /// <summary>
        /// Removes the edges and clears the array, so the next _EnsurePreviewLines creates fresh
        /// ones.
        /// </summary>
        private void _RemovePreviewLines()
        {
            if (_PreviewLines != null)
            {
                foreach (var line in _PreviewLines)
                    if (line != null)
                        Remove(line);
                _PreviewLines = null;
            }
        }

        // ── Silhouette + wire preview ────────────────────────────────────

        /// <summary>
        /// Build the unit's silhouette and its reusable 2D wire lines.
        /// </summary>
        private void _BuildSilhouette()
        {
            // Any previous silhouette and move preview are removed first, so rebuilding replaces
            // the visuals.
            _RemoveSilhouette();

            var brep = Unit?.GetUnitBRep();
            if (brep == null || brep.IsNull())
                return;

            var subs = ClipperHatchAlgorithm.DiscretizeShapeCached(brep, 0.2, 0.1);
            if (subs == null || subs.Count == 0)
                return;

            // The silhouette points are placed using the body transformation.
            var telaTrsf = ((Shape)this.Entity).Body.GetTransformation();

            var copies = new List<TELVIBEX.Occt.Pnt[]>(subs.Count);
            int total = 0;
            foreach (var sub in subs)
            {
                // Loops with fewer than two points are skipped and do not count towards the total.
                if (sub.Count < 2) continue;
                var line = new TELVIBEX.Occt.Pnt[sub.Count];
                for (int i = 0; i < sub.Count; i++)
                    line[i] = new TELVIBEX.Occt.Pnt(sub[i].X, sub[i].Y, 0).Transformed(telaTrsf);
                copies.Add(line);
                total += sub.Count;
            }

            // With no points, or more than 500, no wire preview is shown; _Silhouette stays null
            // and _DrawSilhouette does nothing.
            if (total == 0 || total > 500)
                return;

            _Silhouette = copies;
            _SilLines = new HintLine[total];
            // One line per point, because each loop is drawn closed back to its first point.
            for (int i = 0; i < total; i++)
            {
                _SilLines[i] = new HintLine(this.WorkspaceController, HintStyle.Solid)
                {
                    Color = Colors.ActionBlue
                };
                Add(_SilLines[i]);
            }
        }

        /// <summary>Transform each silhouette point with 'map' and draw it.</summary>
        private void _DrawSilhouette(Func<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt> map)
        {
            // Does nothing when the silhouette was not built.
            if (_Silhouette == null || _SilLines == null)
                return;

            int idx = 0;
            foreach (var line in _Silhouette)
            {
                int n = line.Length;
                // The idx bound keeps drawing inside the line array. (i + 1) % n closes each loop;
                // for n=3 the segments are 0–1, 1–2 and 2–0.
                for (int i = 0; i < n && idx < _SilLines.Length; i++)
                    _SilLines[idx++].Set(map(line[i]), map(line[(i + 1) % n]));
            }
        }

        /// <summary>
        /// Draws the quad p0→p1→p2→p3→p0; does nothing before _EnsurePreviewLines.
        /// </summary>
        private void _UpdatePreviewQuad(TELVIBEX.Occt.Pnt p0, TELVIBEX.Occt.Pnt p1, TELVIBEX.Occt.Pnt p2, TELVIBEX.Occt.Pnt p3)
        {
            if (_PreviewLines == null)
                return;

            _PreviewLines[0].Set(p0, p1);
            _PreviewLines[1].Set(p1, p2);
            _PreviewLines[2].Set(p2, p3);
            _PreviewLines[3].Set(p3, p0);
        }

        /// <summary>
        /// Corners of the local unit box in min-min, max-min, max-max, min-max order, which is the
        /// edge order _UpdatePreviewQuad expects.
        /// </summary>
        private TELVIBEX.Occt.Pnt[] _StartBoxCorners()
        {
            return new[]
            {
                new TELVIBEX.Occt.Pnt(_StartBoxMin.X, _StartBoxMin.Y, 0),
                new TELVIBEX.Occt.Pnt(_StartBoxMax.X, _StartBoxMin.Y, 0),
                new TELVIBEX.Occt.Pnt(_StartBoxMax.X, _StartBoxMax.Y, 0),
                new TELVIBEX.Occt.Pnt(_StartBoxMin.X, _StartBoxMax.Y, 0),
            };
        }

        private TELVIBEX.Occt.Pnt[] _StartDisplayBoxCorners()
        {
            return new[]
            {
                new TELVIBEX.Occt.Pnt(_StartDisplayBoxMin.X, _StartDisplayBoxMin.Y, 0),
                new TELVIBEX.Occt.Pnt(_StartDisplayBoxMax.X, _StartDisplayBoxMin.Y, 0),
                new TELVIBEX.Occt.Pnt(_StartDisplayBoxMax.X, _StartDisplayBoxMax.Y, 0),
                new TELVIBEX.Occt.Pnt(_StartDisplayBoxMin.X, _StartDisplayBoxMax.Y, 0),
            };
        }

        /// <summary>
        /// Moves each display box edge by as much as the scaled unit box edge moved, so the margin
        /// between unit and array footprint is kept. Example: unit X 0..10, display X 0..30 and
        /// scaled unit X 0..15 give display X 0..35.
        /// </summary>
        private void _UpdateScaleGizmo(TELVIBEX.Occt.Pnt[] localCorners)
        {
            double localMinX = localCorners[0].X, localMinY = localCorners[0].Y;
            double localMaxX = localCorners[0].X, localMaxY = localCorners[0].Y;
            for (int i = 1; i < 4; i++)
            {
                localMinX = Math.Min(localMinX, localCorners[i].X);
                localMinY = Math.Min(localMinY, localCorners[i].Y);
                localMaxX = Math.Max(localMaxX, localCorners[i].X);
                localMaxY = Math.Max(localMaxY, localCorners[i].Y);
            }

            var displayMin = new TELVIBEX.Occt.Pnt(_StartDisplayBoxMin.X + localMinX - _StartBoxMin.X,
                _StartDisplayBoxMin.Y + localMinY - _StartBoxMin.Y, 0);
            var displayMax = new TELVIBEX.Occt.Pnt(_StartDisplayBoxMax.X + localMaxX - _StartBoxMax.X,
                _StartDisplayBoxMax.Y + localMaxY - _StartBoxMax.Y, 0);
            _ScaleAction.Box = new TELVIBEX.Occt.Bnd_Box(displayMin, displayMax);
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;
            _ScaleAction.Transformation = ((Shape)this.Entity).Body.GetTransformation();
        }

        /// <summary>
        /// Shears a point for skew handles 4 to 7. Handles 4 and 6 shift x in proportion to the
        /// distance from the max or min Y edge; handles 5 and 7 shift y in proportion to the
        /// distance from the max or min X edge, so that edge stays put. Other handles return the
        /// point unchanged. Example: handle 6, tan 0.5, min.Y 0 and point (2,4) give (4,4).
        /// </summary>
        private static TELVIBEX.Occt.Pnt _ApplyShear(TELVIBEX.Occt.Pnt p, int handle, double tanSkew, TELVIBEX.Occt.Pnt min, TELVIBEX.Occt.Pnt max)
        {
            double x = p.X, y = p.Y;
            switch (handle)
            {
                case 4: x = p.X + (max.Y - p.Y) * tanSkew; break;
                case 5: y = p.Y + (max.X - p.X) * tanSkew; break;
                case 6: x = p.X + (p.Y - min.Y) * tanSkew; break;
                case 7: y = p.Y + (p.X - min.X) * tanSkew; break;
            }
            return new TELVIBEX.Occt.Pnt(x, y, 0);
        }

        /// <summary>
        /// Tear down all preview/silhouette visuals.
        /// </summary>
        private void _RemoveSilhouette()
        {
            _MovePreview?.Dispose();
            _MovePreview = null;

            if (_SilLines != null)
            {
                foreach (var line in _SilLines)
                    if (line != null) Remove(line);
                _SilLines = null;
            }
            _Silhouette = null;
        }

        // ── Action event handlers ────────────────────────────────────────

        private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            // Set even when stretching is unsupported, so the snapshot stays frozen until Finished
            // or PreviewCanceled.
            _IsScaling = true;

            var deltaDirection = args.Direction.ToVec();
            // The handle direction is turned into world space with the gizmo transformation, which
            // _UpdateActionsCore sets to the body transformation outside rotate mode.
            var delta = deltaDirection.Transformed(sender.Transformation);

            // Without a resizable source the stretch handles do nothing.
            if (SourceResizable == null)
            {
                SetHintMessage(Tr.T("Array_HintStretchUnsupported"));
                return;
            }

            if (!_IsDragInitialized)
            {
                // The handle's sign along the mother axes tells which side is dragged; for example
                // a left handle has a negative X part, so the max side becomes the anchor.
                var d = _DecomposeInAxes(delta, _StartMotherAxisXWorld, _StartMotherAxisYWorld);
                _IsDragInvertedX = d.X < -1e-9;
                _IsDragInvertedY = d.Y < -1e-9;
                _IsDragInitialized = true;
            }

            // The accumulated drag is split into mother-axis components, and the sign is flipped
            // on inverted sides so that dragging outward grows the size. Example: width 10 with
            // the left handle dragged 4 outward gives mouse.X -4, then +4, so newW is 14 and the
            // scale is 1.4.
            var mouse = _DecomposeInAxes(delta.Multiplied(args.DeltaSum), _StartMotherAxisXWorld, _StartMotherAxisYWorld);
            double edgeDeltaX = mouse.X * (_IsDragInvertedX ? -1 : 1);
            double edgeDeltaY = mouse.Y * (_IsDragInvertedY ? -1 : 1);

            double newW = _StartMotherW + edgeDeltaX;
            double newH = _StartMotherH + edgeDeltaY;

            // Keeps the size at least 0.001 away from zero while keeping its sign, so the scale
            // never becomes 0; dragging past the anchor gives a negative scale, which means
            // mirroring.
            if (Math.Abs(newW) < 0.001) newW = (newW < 0 ? -0.001 : 0.001);
            if (Math.Abs(newH) < 0.001) newH = (newH < 0 ? -0.001 : 0.001);

            _PendingScaleX = newW / _StartMotherW;
            _PendingScaleY = newH / _StartMotherH;

            // The anchor is the edge opposite the dragged handle, in unit-local mother-axis
            // coordinates.
            var anchor = _PointInAxes(_StartMotherAxisXLocal, _StartMotherAxisYLocal, _IsDragInvertedX ? _StartMotherMaxX : _StartMotherMinX,
                                   _IsDragInvertedY ? _StartMotherMaxY : _StartMotherMinY);

            var bodyTrsf = ((Shape)this.Entity).Body.GetTransformation();
            // The unit box corners are scaled in local space, then drive the gizmo and, after the
            // body transformation, the preview quad.
            var localCorners = _StartBoxCorners();
            var cLocal0 = _ScaleInAxes(localCorners[0], anchor, _StartMotherAxisXLocal, _StartMotherAxisYLocal, _PendingScaleX, _PendingScaleY);
            var cLocal1 = _ScaleInAxes(localCorners[1], anchor, _StartMotherAxisXLocal, _StartMotherAxisYLocal, _PendingScaleX, _PendingScaleY);
            var cLocal2 = _ScaleInAxes(localCorners[2], anchor, _StartMotherAxisXLocal, _StartMotherAxisYLocal, _PendingScaleX, _PendingScaleY);
            var cLocal3 = _ScaleInAxes(localCorners[3], anchor, _StartMotherAxisXLocal, _StartMotherAxisYLocal, _PendingScaleX, _PendingScaleY);
            _UpdateScaleGizmo(new[] { cLocal0, cLocal1, cLocal2, cLocal3 });

            // Preview stretch shows the scaled unit box
            var p0 = cLocal0.Transformed(bodyTrsf);
            var p1 = cLocal1.Transformed(bodyTrsf);
            var p2 = cLocal2.Transformed(bodyTrsf);
            var p3 = cLocal3.Transformed(bodyTrsf);

            _EnsurePreviewLines();
            _UpdatePreviewQuad(p0, p1, p2, p3);

            // Show the unit silhouette during stretch preview.
            if (!_SilhouetteBuilt)
            {
                _BuildSilhouette();
                _SilhouetteBuilt = true;
            }
            // Silhouette points are already in world space, so they are scaled about the world
            // anchor along the world axes.
            var anchorWorld = anchor.Transformed(bodyTrsf);
            _DrawSilhouette(pLocal => _ScaleInAxes(pLocal, anchorWorld, _StartMotherAxisXWorld, _StartMotherAxisYWorld, _PendingScaleX, _PendingScaleY));

            // The hint shows absolute sizes, plus a suffix naming any mirrored direction.
            double finalW = _StartMotherW * Math.Abs(_PendingScaleX);
            double finalH = _StartMotherH * Math.Abs(_PendingScaleY);
            string flipSuffix = (_PendingScaleX < 0, _PendingScaleY < 0) switch
            {
                (true, true) => Tr.T("Array_MirrorXY"),
                (true, false) => Tr.T("Array_MirrorX"),
                (false, true) => Tr.T("Array_MirrorY"),
                _ => string.Empty
            };
            SetHintMessage(Tr.F("Array_StretchHint", finalW, finalH, flipSuffix));
        }

        // Stretch resizes the source shape and shifts the unit offset so
        // that the edge opposite to the dragged handle stays in place.
        // A negative scale toggles the unit mirroring.
        private void _ApplyStretchLive()
        {
            var res = SourceResizable;
            if (res == null)
                return;

            // The drag direction flags are copied into locals before the stretch is applied.
            bool dragInvertedX = _IsDragInvertedX;
            bool dragInvertedY = _IsDragInvertedY;
            var localAnchor = _PointInAxes(_StartMotherAxisXLocal, _StartMotherAxisYLocal, dragInvertedX ? _StartMotherMaxX : _StartMotherMinX,
                                  dragInvertedY ? _StartMotherMaxY : _StartMotherMinY);

            // Restore the unit to start values before sizing (the
            // geometry refresh depends on it).
            double localW = Math.Max(_StartLocalW * Math.Abs(_PendingScaleX), 0.001);
            double localH = Math.Max(_StartLocalH * Math.Abs(_PendingScaleY), 0.001);

            var unit = Unit;
            if (unit != null)
            {
                unit.UnitOffsetX = _StartUnitOffsetX;
                unit.UnitOffsetY = _StartUnitOffsetY;
                unit.UnitMirrorX = (_PendingScaleX < 0) ? !_StartUnitMirrorX : _StartUnitMirrorX;
                unit.UnitMirrorY = (_PendingScaleY < 0) ? !_StartUnitMirrorY : _StartUnitMirrorY;
            }

            // The source is resized and invalidated before measuring, so that
            // _TryGetUnitAxisBounds sees the new geometry.
            res.SetDimensions(localW, localH);
            SourceShape?.Invalidate();

            double newUnitMinX, newUnitMaxX, newUnitMinY, newUnitMaxY;
            // When the new bounds cannot be measured, the offsets stay at the start values written
            // above.
            if (Unit != null && _TryGetUnitAxisBounds(_StartMotherAxisXLocal, _StartMotherAxisYLocal, out newUnitMinX, out newUnitMaxX, out newUnitMinY, out newUnitMaxY))
            {
                var targetAxisAnchor = _PointInAxes(_StartMotherAxisXLocal, _StartMotherAxisYLocal,
                    dragInvertedX ? newUnitMaxX : newUnitMinX,
                    dragInvertedY ? newUnitMaxY : newUnitMinY);

                // Map the anchor shift back through the residual transform
                // and the unit adjustment onto the unit offset.
                var fwd = Unit.ResidualTransform.Matrix.Multiply(Unit.UnitAdjustment.Matrix);
                var inv = ArrayAffineMath.Inverse(fwd);
                // The gap between the old and new anchor is mapped through the inverse of residual
                // × adjustment, so the offset is expressed in the unit's own space.
                var (targetUvX, targetUvY) = inv.TransformVector(localAnchor.X - targetAxisAnchor.X, localAnchor.Y - targetAxisAnchor.Y);
                Unit.UnitOffsetX = _StartUnitOffsetX + targetUvX;
                Unit.UnitOffsetY = _StartUnitOffsetY + targetUvY;
            }

            ((Shape)this.Entity).Invalidate();
        }

        /// <summary>
        /// Clears the drag flag and visuals first, then applies the stretch and commits undo only
        /// for a resizable source, an initialized drag, and a scale that differs from 1 by more
        /// than 1e-9.
        /// </summary>
        private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            var undo = ((Shape)this.Entity)?.Body?.Model?.UndoHandler;
            _IsScaling = false;
            _RemovePreviewLines();
            _RemoveSilhouette();
            _SilhouetteBuilt = false;

            if (SourceResizable != null && _IsDragInitialized)
            {
                if (Math.Abs(_PendingScaleX - 1.0) > 1e-9 || Math.Abs(_PendingScaleY - 1.0) > 1e-9)
                {
                    _ApplyStretchLive();
                    undo?.Commit();
                }
            }

            // The pending state is reset before refreshing, so the next drag starts clean.
            _PendingScaleX = 1.0;
            _PendingScaleY = 1.0;
            _IsDragInitialized = false;
            _UpdateActions();
        }

        private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            // Freezes the snapshot for the rest of the move drag.
            _IsMoving = true;
            SetHintMessage(Tr.T("Array_HintMoveUnit"));

            var bodyTrsf = ((Shape)this.Entity).Body.GetTransformation();
            // The gizmo follows the cursor by putting the world translation in front of the body
            // transformation.
            _ScaleAction.SetTransformationDuringDrag(new Trsf(args.DeltaSum).Multiplied(bodyTrsf));

            if (!_SilhouetteBuilt)
            {
                // Prefer a bitmap composite; fall back to wire lines.
                _MovePreview = TELVIBEX.Interaction.Visual.ArrayMovePreview.TryCreate(
                    this.WorkspaceController, (ModifierBase2D)this.Entity);
                if (_MovePreview == null)
                    _BuildSilhouette(); // wire silhouette fallback
                _SilhouetteBuilt = true;
            }

            var bodyDisplayCorners = _StartDisplayBoxCorners();
            // Maps a local display corner to world space and then shifts it by the world drag
            // delta.
            TELVIBEX.Occt.Pnt MapWorld(TELVIBEX.Occt.Pnt pLocal)
            {
                var pW = pLocal.Transformed(bodyTrsf);
                return pW.Translated(args.DeltaSum);
            }

            _EnsurePreviewLines();
            _UpdatePreviewQuad(MapWorld(bodyDisplayCorners[0]),
                               MapWorld(bodyDisplayCorners[1]),
                               MapWorld(bodyDisplayCorners[2]),
                               MapWorld(bodyDisplayCorners[3]));

            if (_MovePreview != null)
                _MovePreview.Move(args.DeltaSum);
            else
                _DrawSilhouette(p => p.Translated(args.DeltaSum));
        }

        /// <summary>
        /// Writes the move back, unless the delta is zero within 1e-10; a zero move still refreshes
        /// the snapshot.
        /// </summary>
        private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            var undo = ((Shape)this.Entity)?.Body?.Model?.UndoHandler;
            _IsMoving = false;
            _RemovePreviewLines();
            _RemoveSilhouette();
            _SilhouetteBuilt = false;

            if (Unit != null)
            {
                var dWorld = args.DeltaSum;
                if (!dWorld.IsEqual(TELVIBEX.Occt.Vec.Zero, 1e-10, 1e-10))
                {
                    // When the residual transform or the start adjustment is not identity, the
                    // body-local translation goes into UnitAdjustment through
                    // ApplyOutputUnitGesture instead of the offset fields.
                    if (!Unit.ResidualTransform.IsIdentity || !_StartUnitAdjustment.IsIdentity)
                    {
                        var dWorld2 = args.DeltaSum;
                        var dLocal = dWorld2.Transformed(((Shape)this.Entity).Body.GetTransformation().Inverted());
                        ApplyOutputUnitGesture(Affine2D.Translate(dLocal.X, dLocal.Y));
                        ((Shape)this.Entity).Invalidate();
                        undo?.Commit();
                        _UpdateActions();
                        return;
                    }
                    var dWorld3 = args.DeltaSum;
                    // The world delta is brought into body space with the inverse body
                    // transformation; for a body rotated 90° about Z, a world delta of (0,5)
                    // becomes (5,0) before it is added to the start offsets.
                    var dUnitLocal = dWorld3.Transformed(((Shape)this.Entity).Body.GetTransformation().Inverted());
                    Unit.UnitOffsetX = _StartUnitOffsetX + dUnitLocal.X;
                    Unit.UnitOffsetY = _StartUnitOffsetY + dUnitLocal.Y;
                    ((Shape)this.Entity).Invalidate();
                    undo?.Commit();
                }
            }

            _UpdateActions();
        }

        private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            // Rotation preview draws only the silhouette, rotated about the gesture centre around
            // Z; no quad lines are shown.
            _IsRotating = true;
            SetHintMessage(Tr.T("Array_HintRotateUnit"));

            var rot = new Trsf();
            rot.SetRotation(new Ax1(args.RotationCenter, Dir.DZ), args.DeltaSum);

            if (!_SilhouetteBuilt)
            {
                _BuildSilhouette();
                _SilhouetteBuilt = true;
            }

            _DrawSilhouette(p => p.Transformed(rot));
        }

        /// <summary>
        /// Writes the rotation back unless the angle is within 1e-10 of zero; the snapshot is
        /// refreshed in every case.
        /// </summary>
        private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            var undo = ((Shape)this.Entity)?.Body?.Model?.UndoHandler;
            _IsRotating = false;
            _RemovePreviewLines();
            _RemoveSilhouette();
            _SilhouetteBuilt = false;

            if (Unit != null && Math.Abs(args.DeltaSum) > 1e-10)
            {
                if (!Unit.ResidualTransform.IsIdentity || !_StartUnitAdjustment.IsIdentity)
                {
                    var worldPivot = args.RotationCenter;
                    var localPivot = worldPivot.Transformed(((Shape)this.Entity).Body.GetTransformation().Inverted());
                    // Builds translate(p) · rotate · translate(-p) about the pivot in body space,
                    // so the adjustment path rotates about the same point as the gesture.
                    var gesture = Affine2D.Translate(localPivot.X, localPivot.Y)
                        .Multiply(Affine2D.RotSkewMirror(args.DeltaSum, 0.0, 0.0, false, false))
                        .Multiply(Affine2D.Translate(-localPivot.X, -localPivot.Y));
                    ApplyOutputUnitGesture(gesture);
                    ((Shape)this.Entity).Invalidate();
                    undo?.Commit();
                    _UpdateActions();
                    return;
                }

                // Store native rotation angle
                Unit.UnitRotation = _StartUnitRotation + args.DeltaSum;

                // Compute offset: where the pivot should be after rotation
                var center = args.RotationCenter;
                var boxCenter = new TELVIBEX.Occt.Pnt(
                    (_StartUnitBoxMin.X + _StartUnitBoxMax.X) / 2,
                    (_StartUnitBoxMin.Y + _StartUnitBoxMax.Y) / 2, 0);
                // relVec − R·relVec is how far rotating about the gesture centre moves the box
                // centre. Example: with the centre 10 to the right and 90°, relVec (10,0) becomes
                // (0,10), and the offset is (10,-10).
                var relVec = new Vec(center.X - boxCenter.X, center.Y - boxCenter.Y, 0);

                var rot = new Trsf();
                rot.SetRotation(new Ax1(TELVIBEX.Occt.Pnt.Origin, Dir.DZ), args.DeltaSum);
                var rotatedVec = relVec.Transformed(rot);

                // Offset is direction vector (not absolute point), no +/- needed
                var offsetVec = new Vec(relVec.X - rotatedVec.X, relVec.Y - rotatedVec.Y, 0);
                // The world displacement is brought into body space before being added to the
                // start offsets.
                var localDelta = offsetVec.Transformed(((Shape)this.Entity).Body.GetTransformation().Inverted());
                Unit.UnitOffsetX = _StartUnitOffsetX + localDelta.X;
                Unit.UnitOffsetY = _StartUnitOffsetY + localDelta.Y;

                ((Shape)this.Entity).Invalidate();
                undo?.Commit();
            }

            _UpdateActions();
        }

        private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            _IsSkewing = true;
            SetHintMessage(Tr.T("Array_HintSkewUnit"));

            // Handles 5 and 6 use the opposite angle sign, the same rule the finish handler uses.
            double gestureAngle = args.DeltaSum;
            if (args.HandleIndex == 5 || args.HandleIndex == 6)
                gestureAngle = -gestureAngle;

            double tanSkew = Math.Tan(gestureAngle);
            int handle = args.HandleIndex;

            if (!_SilhouetteBuilt)
            {
                _BuildSilhouette();
                _SilhouetteBuilt = true;
            }

            // The world-space silhouette is sheared against the transformed unit box, with the
            // same handle rules as _ApplyShear.
            _DrawSilhouette(p => _ApplyShear(p, handle, tanSkew, _StartUnitBoxMin, _StartUnitBoxMax));
        }

        /// <summary>
        /// Writes the skew back unless the angle is within 1e-10 of zero; the snapshot is refreshed
        /// in every case.
        /// </summary>
        private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            var undo = ((Shape)this.Entity)?.Body?.Model?.UndoHandler;
            _IsSkewing = false;
            _RemovePreviewLines();
            _RemoveSilhouette();
            _SilhouetteBuilt = false;

            if (Unit != null && Math.Abs(args.DeltaSum) > 1e-10)
            {
                if (!Unit.ResidualTransform.IsIdentity || !_StartUnitAdjustment.IsIdentity)
                {
                    double angle = args.HandleIndex == 5 || args.HandleIndex == 6 ? -args.DeltaSum : args.DeltaSum;
                    // Takes a body-local point to world, shears it like the preview, and brings it
                    // back, so that three sample points can describe the shear in local space.
                    TELVIBEX.Occt.Pnt LocalShear(TELVIBEX.Occt.Pnt local)
                    {
                        var world = local.Transformed(((Shape)this.Entity).Body.GetTransformation());
                        var sheared = _ApplyShear(world, args.HandleIndex, Math.Tan(angle), _StartUnitBoxMin, _StartUnitBoxMax);
                        return sheared.Transformed(((Shape)this.Entity).Body.GetTransformation().Inverted());
                    }

                    var origin = LocalShear(TELVIBEX.Occt.Pnt.Origin);
                    var localX = LocalShear(new TELVIBEX.Occt.Pnt(1, 0, 0));
                    var localY = LocalShear(new TELVIBEX.Occt.Pnt(0, 1, 0));
                    // The image of the origin gives the translation, and the images of (1,0) and
                    // (0,1) minus the origin give the matrix columns; an identity LocalShear would
                    // yield the identity matrix.
                    ApplyOutputUnitGesture(new Affine2D
                    {
                        M11 = localX.X - origin.X,
                        M12 = localY.X - origin.X,
                        M21 = localX.Y - origin.Y,
                        M22 = localY.Y - origin.Y,
                        Tx = origin.X,
                        Ty = origin.Y,
                    });
                    ((Shape)this.Entity).Invalidate();
                    undo?.Commit();
                    _UpdateActions();
                    return;
                }

                int handle = args.HandleIndex;
                // Handles 4 and 6 change the horizontal skew, and handles 5 and 7 the vertical
                // one.
                bool isHorizontalHandle = handle == 4 || handle == 6;

                double tan = Math.Tan(args.DeltaSum);
                if (isHorizontalHandle)
                {
                    // Tangents add, so the new angle is atan(tan(start) - tan(delta)); for example
                    // start 0 and a delta of atan(0.2) give atan(-0.2).
                    Unit.UnitSkewX = Math.Atan(Math.Tan(_StartUnitSkewX) - tan);
                }
                else
                {
                    Unit.UnitSkewY = Math.Atan(Math.Tan(_StartUnitSkewY) + tan);
                }

                double gestureAngle = handle == 5 || handle == 6 ? -args.DeltaSum : args.DeltaSum;
                double vShear = Math.Tan(gestureAngle);

                // The offset moves by the shift that the preview shear gives the box centre.
                // Example: handle 6, tan 0.5 and box Y 0..4 put the centre 2 above min Y, so
                // relVec is (1,0).
                var boxCenter = new TELVIBEX.Occt.Pnt(
                    (_StartUnitBoxMin.X + _StartUnitBoxMax.X) / 2,
                    (_StartUnitBoxMin.Y + _StartUnitBoxMax.Y) / 2, 0);
                var sheared = _ApplyShear(boxCenter, handle, vShear, _StartUnitBoxMin, _StartUnitBoxMax);

                var relVec = new Vec(sheared.X - boxCenter.X, sheared.Y - boxCenter.Y, 0);
                var localDelta = relVec.Transformed(((Shape)this.Entity).Body.GetTransformation().Inverted());
                Unit.UnitOffsetX = _StartUnitOffsetX + localDelta.X;
                Unit.UnitOffsetY = _StartUnitOffsetY + localDelta.Y;

                ((Shape)this.Entity).Invalidate();
                undo?.Commit();
            }

            _UpdateActions();
        }

        /// <summary>
        /// Conjugates the gesture by the residual matrix and puts it in front of the start
        /// adjustment, so residual × new adjustment equals gesture × residual × start adjustment.
        /// Callers check that Unit is not null first.
        /// </summary>
        private void ApplyOutputUnitGesture(Affine2D gesture)
        {
            var output = Unit.ResidualTransform.Matrix;
            var residual = Unit as IUnitArrayShape;
            var adjust = ArrayAffineMath.Inverse(output).Multiply(gesture).Multiply(output);
            residual.UnitAdjustment = ArrayAffine2D.From(adjust.Multiply(_StartUnitAdjustment.Matrix));
        }

        /// <summary>
        /// Rotate mode uses a different box, transformation and hint, so switching mode needs a new
        /// snapshot.
        /// </summary>
        private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode mode)
        {
            _UpdateActions();
        }

        /// <summary>
        /// Abandons the current gesture without writing anything: flags, pending scale and visuals
        /// are reset, and the snapshot is refreshed.
        /// </summary>
        private void _ScaleAction_PreviewCanceled(BoxScaleLiveAction sender)
        {
            _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
            _IsDragInitialized = false;
            _PendingScaleX = _PendingScaleY = 1.0;
            _RemovePreviewLines();
            _RemoveSilhouette();
            _SilhouetteBuilt = false;
            _UpdateActions();
        }

        /// <summary>
        /// A different box type can change the gizmo box, so a new snapshot is taken.
        /// </summary>
        private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType boxType)
        {
            _UpdateActions();
        }

        // Axes of a quad: x along the first edge, y perpendicular to it
        internal static void _RowAxes(TELVIBEX.Occt.Pnt2d p0, TELVIBEX.Occt.Pnt2d p1,
            TELVIBEX.Occt.Pnt2d p3, out Vec x, out Vec y)
        {
            // A degenerate first edge falls back to world X.
            x = new Vec(p1.X - p0.X, p1.Y - p0.Y, 0);
            if (x.Magnitude() < 1e-9) x = new Vec(1, 0, 0); else x = x.Normalized();
            y = new Vec(-x.Y, x.X, 0);
            // orient y towards the fourth point
            var diag = new Vec(p3.X - p0.X, p3.Y - p0.Y, 0);
            // Example: p0 (0,0), p1 (2,0) and p3 (0,-3) give x (1,0) and first y (0,1); the
            // diagonal's dot product is -3, so y becomes (0,-1).
            if (diag.Dot(y) < 0) y = y.Multiplied(-1);
        }
    }
}
