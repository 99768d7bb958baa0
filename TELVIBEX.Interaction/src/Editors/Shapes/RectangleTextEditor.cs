/*
 * Edits a RectangleText entity through one BoxScaleLiveAction that offers scale, move, rotate and
 * skew handles, with the box shown as a rotate box, a world-aligned AABB or an oriented OBB. While
 * tools are active, the editor listens to shape changes and to the action's preview and finished
 * events. Preview handlers compute a pending position, rotation, scale and skew from a start
 * snapshot and draw blue hint lines, but do not write to the entity. Finished handlers write the
 * pending values, commit, clear the HUD and hints, and then call _UpdateActions, which takes a new
 * snapshot and rebuilds the handle box. Guard flags stop the rebuild from running again while it
 * is already running, during a gesture, or during a commit made with a surface projection.
 */
using System;
using System.Windows.Input;

using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Visual;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// Редактор прямоугольного текста с интерактивными маркерами трансформации.
    /// </summary>
    public sealed class RectangleTextEditor : Editor<RectangleText>
    {
        /// <summary>
        /// Created once in _ShowActions when the entity has a body, and set to null again when
        /// tools stop or the body is missing; most handlers below dereference it without a check.
        /// </summary>
        private BoxScaleLiveAction? _ScaleAction;
        /// <summary>
        /// Non-null only while _IsSurfaceProjectionEditing holds and TryCreate returned a
        /// projection; while it is set, no flat preview or skew outline lines are created and
        /// commits run under the _IsCommittingTransform guard.
        /// </summary>
        private ProjectedTextSurface? _SurfaceProjection;

        /// <summary>
        /// Set for the whole of _UpdateActions, so a nested call, for example from a ShapeChanged
        /// raised while the snapshot is rebuilt, returns at once.
        /// </summary>
        private bool _IsUpdatingActions = false;
        /// <summary>
        /// True only while _CommitPreviewTransform writes pending values with a surface projection
        /// present; ShapeChanged events raised by those setters then skip _UpdateActions, and the
        /// finished handler calls it itself afterwards.
        /// </summary>
        private bool _IsCommittingTransform = false;

        // --- START STATE ---
        private Bnd_Box2d _StartLocalBox;
        /// <summary>
        /// Start snapshot of scale and skew angles (degrees), taken in _UpdateActions only when no
        /// gesture runs; drag math reads these rather than the live entity so repeated preview
        /// events do not compound.
        /// </summary>
        private double _StartScaleX;
        private double _StartScaleY;
        private double _StartSkewAngle;
        private double _StartSkewAngleY;
        private Pnt _StartPosition;
        private Quaternion _StartRotation;
        /// <summary>
        /// World-space extent of the four transformed corners, filled only by
        /// _UpdateActionsForAABB; _ProcessAABBScale measures sizes and anchors against these
        /// values.
        /// </summary>
        private double _StartAabbW;
        private double _StartAabbH;
        private Pnt _StartAabbMin;
        private Pnt _StartAabbMax;

        // Состояния для жестов
        private Bnd_Box? _StartBox;
        /// <summary>
        /// World-space corners captured on the first skew preview of a gesture, cleared in
        /// _ScaleAction_SkewFinished so the next skew recaptures them.
        /// </summary>
        private Pnt[]? _StartCorners;

        /// <summary>
        /// While any of the four gesture flags is true, _UpdateActions leaves the start snapshot
        /// alone, which keeps it fixed for the whole drag.
        /// </summary>
        private bool _IsScaling = false;
        private bool _IsMoving = false;
        private bool _IsRotating = false;
        private bool _IsSkewing = false;
        /// <summary>
        /// Reset by every snapshot in _UpdateActions; the first scale preview of a drag then
        /// records the sign of the handle direction on each axis.
        /// </summary>
        private bool _IsDragInitialized = false;
        /// <summary>
        /// Multiplied into the delta so each component becomes DeltaSum times the absolute
        /// direction component fixed at drag start.
        /// </summary>
        private bool _IsDragInvertedX = false;
        private bool _IsDragInvertedY = false;
        /// <summary>
        /// Last skew angle in radians after snapping and the sign flip for handles 5 and 6; reset
        /// to zero when skewing finishes.
        /// </summary>
        private double _CurrentSkewAngle = 0.0;
        /// <summary>
        /// Handle index recorded at skew start, -1 when no skew gesture runs.
        /// </summary>
        private int _SkewHandleIndex = -1;
        /// <summary>
        /// Four lines outlining the skewed quad during a skew drag, created only when no surface
        /// projection exists.
        /// </summary>
        private HintLine[]? _SkewObbLines;

        // --- PREVIEW RECTANGLE STATE ---
        private Pnt[]? _PreviewCorners;
        /// <summary>
        /// Outline of the previewed rectangle, drawn 0-1-2-3-0 through _PreviewCorners.
        /// </summary>
        private HintLine[]? _PreviewObbLines;

        // --- PREVIEW TRANSFORM STATE (used during drag) ---
        private Pnt? _PreviewBodyPosition;
        /// <summary>
        /// Pending transform written to the entity on release; _PreviewBodyPosition.HasValue is
        /// what finished handlers test to know a preview ran.
        /// </summary>
        private Quaternion? _PreviewBodyRotation;
        private double _PreviewScaleX;
        private double _PreviewScaleY;
        private double _PreviewSkewAngle;
        private double _PreviewSkewAngleY;

        /// <summary>
        /// Two slots, of which only index 0 is filled here; it is created lazily during a drag and
        /// removed and nulled after each gesture.
        /// </summary>
        private readonly LabelHudElement[] _HudElements = new LabelHudElement[2];

        // True only when the actions are both active and hit-testable.
        internal bool HasActiveTransformHandles => Active && ToolsActive && _ScaleAction?.HasActiveHandles == true;

        // Surface projection presence for cross-class checks.
        internal bool HasSurfaceProjection => _SurfaceProjection != null;

        /// <summary>
        /// True in normal 3D mode when the view is not locked to a plane and the engraving has 3D
        /// enabled on a CustomBackingModel.
        /// </summary>
        private bool _IsSurfaceProjectionEditing =>
            WorkspaceController?.IsNormalThreeDModeActive == true &&
            WorkspaceController.ActiveViewControlller?.LockedToPlane == false &&
            Entity?.Engraving is { Enable3D: true, Model3D: CustomBackingModel };

        // --- ЛОГИКА ОТРИСОВКИ ЛИНИЙ ---
        private void _EnsurePreviewLines()
        {
            // With a surface projection active no flat outline is drawn.
            if (_SurfaceProjection != null) { return; }

            // Lines are created once and reused by later preview events until _RemovePreviewLines
            // sets the array back to null.
            if (_PreviewObbLines == null)
            {
                _PreviewObbLines = new HintLine[4];
                for (int i = 0; i < 4; i++)
                {
                    _PreviewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
                    {
                        Color = Core.Colors.ActionBlue
                    };
                    Add(_PreviewObbLines[i]);
                }
            }
        }

        private void _UpdatePreviewLines(Pnt[]? corners)
        {
            // Expects at least four corners; nothing is drawn until both the lines and the corners
            // exist.
            if (_PreviewObbLines == null || corners == null) { return; }
            for (int i = 0; i < 4; i++)
            {
                // The modulo closes the loop, so i = 3 joins corners[3] back to corners[0].
                _PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
            }
        }

        private void _RemovePreviewLines()
        {
            if (_PreviewObbLines != null)
            {
                foreach (HintLine line in _PreviewObbLines) { if (line != null) { Remove(line); } }
                _PreviewObbLines = null;
            }
            // Corners are cleared too, so the next preview starts without a stale rectangle.
            _PreviewCorners = null;
        }

        /// <summary>
        /// Clears the pending transform; the finished handlers call this only after the commit has
        /// read the values.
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

        protected override void OnStart()
        {
            CreatePanel<RectangleTextPropertyPanel>(Entity, Panels.PropertyPanelSortingKey.Shapes);
        }

        protected override void OnToolsStart()
        {
            // Subscribed here and removed in OnToolsStop, so shape changes only rebuild handles
            // while tools are active.
            Shape.ShapeChanged += _Shape_ShapeChanged;
            _ShowActions();
        }

        protected override void OnToolsStop()
        {
            Shape.ShapeChanged -= _Shape_ShapeChanged;

            // Clear HUD references
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);

            if (_SkewObbLines != null)
            {
                foreach (HintLine line in _SkewObbLines)
                {
                    if (line != null) { Remove(line); }
                }
                _SkewObbLines = null;
            }
            _RemovePreviewLines();
            // Clearing the gesture flags lets the next _UpdateActions take a new snapshot.
            _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
            _ResetPreviewState();

            // Every one of the ten handlers attached in _ShowActions is detached before the action
            // is stopped.
            if (_ScaleAction != null)
            {
                _ScaleAction.Preview -= _ScaleAction_Preview;
                _ScaleAction.MovePreview -= _ScaleAction_MovePreview;
                _ScaleAction.RotatePreview -= _ScaleAction_RotatePreview;
                _ScaleAction.SkewPreview -= _ScaleAction_SkewPreview;
                _ScaleAction.Finished -= _ScaleAction_Finished;
                _ScaleAction.MoveFinished -= _ScaleAction_MoveFinished;
                _ScaleAction.RotateFinished -= _ScaleAction_RotateFinished;
                _ScaleAction.SkewFinished -= _ScaleAction_SkewFinished;
                _ScaleAction.ModeChanged -= _ScaleAction_ModeChanged;
                _ScaleAction.BoxTypeChanged -= _ScaleAction_BoxTypeChanged;
                StopAction(_ScaleAction);
            }

            // Released before _ScaleAction is nulled, because the release also clears the
            // projection on the action.
            _ReleaseSurfaceProjection();
            _ScaleAction = null;
            WorkspaceController?.RefreshThreeDTextSelectionFrame();
        }

        private void _Shape_ShapeChanged(Shape shape)
        {
            // A change to the body the text is projected onto, matched by its Guid, rebuilds the
            // handles just like a change to the text itself.
            bool isBackingModelChanged = Entity?.Engraving is { Enable3D: true, Model3D: CustomBackingModel backingModel } &&
                shape?.Body?.Guid == backingModel.TargetBodyGuid;

            if (shape == Entity || isBackingModelChanged)
            {
                _UpdateActions();
            }
        }

        private void _ShowActions()
        {
            // Without a body there is nothing to frame, so all actions stop and the projection is
            // dropped.
            if (Entity?.Body == null)
            {
                StopAllActions();
                _ReleaseSurfaceProjection();
                _ScaleAction = null;
                WorkspaceController?.RefreshThreeDTextSelectionFrame();
                return;
            }

            // The action is built only once; later calls only resync its box through
            // _UpdateActions.
            if (_ScaleAction == null)
            {
                _ScaleAction = new BoxScaleLiveAction(true, Entity.Body)
                {
                    SkewEnabled = true,
                };

                _ScaleAction.Preview += _ScaleAction_Preview;
                _ScaleAction.MovePreview += _ScaleAction_MovePreview;
                _ScaleAction.RotatePreview += _ScaleAction_RotatePreview;
                _ScaleAction.SkewPreview += _ScaleAction_SkewPreview;
                _ScaleAction.Finished += _ScaleAction_Finished;
                _ScaleAction.MoveFinished += _ScaleAction_MoveFinished;
                _ScaleAction.RotateFinished += _ScaleAction_RotateFinished;
                _ScaleAction.SkewFinished += _ScaleAction_SkewFinished;
                _ScaleAction.ModeChanged += _ScaleAction_ModeChanged;
                _ScaleAction.BoxTypeChanged += _ScaleAction_BoxTypeChanged;

                // The hint is set before the action starts, matching its initial mode and box
                // type.
                _UpdateHintMessage();
                StartAction(_ScaleAction);
            }

            _UpdateActions();
        }

        private void _RefreshSurfaceProjection()
        {
            // The projection is kept when editing still applies and it is still current for this
            // body.
            if (_IsSurfaceProjectionEditing &&
                (_SurfaceProjection?.IsCurrent(Entity.Body) ?? false))
            {
                return;
            }

            // Editing does not apply and there is no projection to release, so there is nothing to
            // do.
            if (_IsSurfaceProjectionEditing == false && _SurfaceProjection == null)
            {
                return;
            }

            // The action is switched to the new projection, which may be null, before the old one
            // is disposed.
            ProjectedTextSurface? oldProjection = _SurfaceProjection;
            _SurfaceProjection = _IsSurfaceProjectionEditing
                ? ProjectedTextSurface.TryCreate(Entity.Body)
                : null;
            // Reached only from _UpdateActions, which has already checked _ScaleAction for null.
            _ScaleAction.SetSurfaceProjection(_SurfaceProjection, false);
            oldProjection?.Dispose();
        }

        private void _ReleaseSurfaceProjection()
        {
            _ScaleAction?.SetSurfaceProjection(null, false);
            _SurfaceProjection?.Dispose();
            _SurfaceProjection = null;
        }

        /// <summary>
        /// With no projection the writes run directly; with one, the flag makes ShapeChanged skip
        /// _UpdateActions, and finally clears it even if apply throws.
        /// </summary>
        private void _CommitPreviewTransform(Action apply)
        {
            if (_SurfaceProjection == null)
            {
                apply();
                return;
            }

            _IsCommittingTransform = true;
            try
            {
                apply();
            }
            finally
            {
                _IsCommittingTransform = false;
            }
        }

        /// <summary>
        /// Helper: Computes base 2D box (local coordinates) in body space.
        /// </summary>
        private Bnd_Box2d _ComputeBaseBox()
        {
            // An empty base box falls back to the rectangle from (0,0) to (BoxWidth, BoxHeight).
            Bnd_Box localBox = Entity.GetBaseBoundingBox();
            if (localBox.IsVoid())
            {
                Bnd_Box2d defaultBox = new Bnd_Box2d();
                defaultBox.Add(new Pnt2d(0, 0));
                defaultBox.Add(new Pnt2d(Entity.BoxWidth, Entity.BoxHeight));
                return defaultBox;
            }

            // Get fills all six bounds; the Z range is dropped to give a 2D box.
            double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
            localBox.Get(ref xMin, ref yMin, ref zMin,
                         ref xMax, ref yMax, ref zMax);
            Bnd_Box2d box2d = new Bnd_Box2d();
            box2d.Add(new Pnt2d(xMin, yMin));
            box2d.Add(new Pnt2d(xMax, yMax));
            return box2d;
        }

        /// <summary>
        /// Helper: Transforms a 2D point from rectangle-local space to rectangle-body local space instantly
        /// using the provided scale factors and skew angles.
        /// </summary>
        private Pnt _TransformToBodyLocal(Pnt2d pt, double scaleX, double scaleY, double skewAngleX, double skewAngleY)
        {
            // Offsets the point from the start box minimum, applies the matrix [scaleX tanX; tanY
            // scaleY], and adds the minimum back. With min (0,0), point (10,5), scaleX 2, scaleY 1
            // and skew 45° on X (tan 1): du = 10·2 + 5·1 = 25, dv = 5, giving (25,5,0).
            double minU = 0, minV = 0, maxU = 0, maxV = 0;
            _StartLocalBox.Get(ref minU, ref minV, ref maxU, ref maxV);
            // Skew angles arrive in degrees and are converted to radians before the tangent.
            double tanX = Math.Tan(DoubleExtensions.ToRad(skewAngleX));
            double tanY = Math.Tan(DoubleExtensions.ToRad(skewAngleY));
            double px = pt.X - minU;
            double py = pt.Y - minV;
            double du = px * scaleX + py * tanX;
            double dv = py * scaleY + px * tanY;
            return new Pnt(
                minU + du,
                minV + dv,
                0
            );
        }

        /// <summary>
        /// Corners in order min-min, max-min, max-max, min-max of _StartLocalBox, mapped with the
        /// live entity scale and skew; _StartLocalBox must already be set by _UpdateActions.
        /// </summary>
        private Pnt[] _GetLocalCorners()
        {
            double minX = 0, minY = 0, maxX = 0, maxY = 0;
            _StartLocalBox.Get(ref minX, ref minY, ref maxX, ref maxY);
            Pnt2d v0 = new Pnt2d(minX, minY);
            Pnt2d v1 = new Pnt2d(maxX, minY);
            Pnt2d v2 = new Pnt2d(maxX, maxY);
            Pnt2d v3 = new Pnt2d(minX, maxY);

            double sx = Entity.ScaleX;
            double sy = Entity.ScaleY;
            return new Pnt[]
            {
                _TransformToBodyLocal(v0, sx, sy, Entity.SkewAngle, Entity.SkewAngleY),
                _TransformToBodyLocal(v1, sx, sy, Entity.SkewAngle, Entity.SkewAngleY),
                _TransformToBodyLocal(v2, sx, sy, Entity.SkewAngle, Entity.SkewAngleY),
                _TransformToBodyLocal(v3, sx, sy, Entity.SkewAngle, Entity.SkewAngleY)
            };
        }

        /// <summary>
        /// Returns local corners using the START state (before any drag operations).
        /// Used by drag operations (Move, Rotate, Skew) to avoid corner drift during mid-drag transforms.
        /// </summary>
        private Pnt[] _GetStartLocalCorners()
        {
            // Same corner order as _GetLocalCorners, but built from the start snapshot.
            double minX = 0, minY = 0, maxX = 0, maxY = 0;
            _StartLocalBox.Get(ref minX, ref minY, ref maxX, ref maxY);
            Pnt2d v0 = new Pnt2d(minX, minY);
            Pnt2d v1 = new Pnt2d(maxX, minY);
            Pnt2d v2 = new Pnt2d(maxX, maxY);
            Pnt2d v3 = new Pnt2d(minX, maxY);

            double sx = _StartScaleX;
            double sy = _StartScaleY;
            return new Pnt[]
            {
                _TransformToBodyLocal(v0, sx, sy, _StartSkewAngle, _StartSkewAngleY),
                _TransformToBodyLocal(v1, sx, sy, _StartSkewAngle, _StartSkewAngleY),
                _TransformToBodyLocal(v2, sx, sy, _StartSkewAngle, _StartSkewAngleY),
                _TransformToBodyLocal(v3, sx, sy, _StartSkewAngle, _StartSkewAngleY)
            };
        }

        private void _UpdateActions()
        {
            // Skipped while a rebuild or a guarded commit is in progress, or when there is no
            // action.
            if (_ScaleAction == null || _IsUpdatingActions || _IsCommittingTransform)
            {
                return;
            }

            _IsUpdatingActions = true;
            try
            {
                // During a drag only the finally block runs, so the snapshot and the box stay as
                // the preview handlers left them.
                if (!_IsScaling && !_IsMoving && !_IsRotating && !_IsSkewing)
                {
                    _StartScaleX = Entity.ScaleX;
                    _StartScaleY = Entity.ScaleY;
                    _StartSkewAngle = Entity.SkewAngle;
                    _StartSkewAngleY = Entity.SkewAngleY;
                    _StartPosition = Entity.Body.Position;
                    _StartRotation = Entity.Body.Rotation;
                    // Lets the next scale drag record its handle direction afresh.
                    _IsDragInitialized = false;

                    // Computed before any corners are built, because every corner helper reads
                    // _StartLocalBox.
                    _StartLocalBox = _ComputeBaseBox();
                    _RefreshSurfaceProjection();

                    // Rotate mode takes precedence over the box type.
                    if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
                    {
                        _UpdateActionsForRotate();
                        return;
                    }

                    if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
                    {
                        _UpdateActionsForAABB();
                        return;
                    }

                    _UpdateActionsForOBB();
                }
            }
            finally
            {
                // Runs on every early return as well, so the flag is always cleared and the
                // selection frame refreshed.
                _IsUpdatingActions = false;
                WorkspaceController?.RefreshThreeDTextSelectionFrame();
            }
        }

        private void _UpdateActionsForRotate()
        {
            // The rotate box is the world AABB of the four transformed corners.
            Trsf bodyTransform = Entity.Body.GetTransformation();
            Pnt[] localCorners = _GetLocalCorners();

            Bnd_Box rotateAnchorBox = new Bnd_Box();
            foreach (Pnt c in localCorners)
            {
                rotateAnchorBox.Add(c.Transformed(bodyTransform));
            }

            // The box is already in world coordinates, so an identity transform and zero skew are
            // passed.
            _ScaleAction.SetBoxState(rotateAnchorBox, new Trsf(), 0, 0, resetRotationCenter: true);
        }

        /// <summary>
        /// Builds a frame with u along edge 0→1 and v as u turned 90° in the XY plane. With corners
        /// v0 (0,0), v1 (10,0), v3 (2,5): u = (1,0), v = (0,1), hDist 2, hDistV 5, skV 0.4, and the
        /// skew passed is atan(0.4) ≈ 0.381 rad.
        /// </summary>
        private void _UpdateActionsForOBB()
        {
            // Build OBB directly from local corners transformed by the body transformation.
            Pnt[] localCorners = _GetLocalCorners();
            Pnt v0 = localCorners[0];
            Pnt v1 = localCorners[1];
            Pnt v3 = localCorners[3];

            Vec wVec = new Vec(v0, v1);
            Vec hVec = new Vec(v0, v3);
            double wDist = wVec.Magnitude();
            // A zero-length width edge falls back to the X axis so the frame stays defined.
            Vec uVec = wDist > 1e-9 ? wVec.Multiplied(1.0 / wDist) : new Vec(1.0, 0, 0);
            Vec vVec = new Vec(-uVec.Y, uVec.X, 0);

            double hDist = hVec.Dot(uVec);
            double hDistV = hVec.Dot(vVec);
            // A negative height along v means corner 3 lies on the clockwise side; the mirror
            // below handles that and the box keeps a positive height.
            bool flipY = hDistV < 0;
            hDistV = Math.Abs(hDistV);

            // Sizes are clamped to 1e-3 so the handle box never collapses.
            wDist = Math.Max(wDist, 1e-3);
            hDistV = Math.Max(hDistV, 1e-3);

            Bnd_Box localOb = new Bnd_Box(Pnt.Origin, new Pnt(wDist, hDistV, 0.1));

            // Skew between local U-axis and local V-axis
            double skV = hDist / hDistV;

            // Build overlap transformation (translation + optional Y flip + rotation)
            Trsf obTrsf = new Trsf();
            // Multiplied puts its argument first, so the mirror is applied first, then the
            // rotation to u, then the translation to v0.
            if (flipY) { obTrsf.SetMirror(Ax2.ZOX); }
            double localRotationAngle = Math.Atan2(uVec.Y, uVec.X);
            Trsf localRotation = new Trsf();
            localRotation.SetRotation(Ax1.OZ, localRotationAngle);
            obTrsf = localRotation.Multiplied(obTrsf);
            Trsf t1 = new Trsf();
            t1.SetTranslation(v0.ToVec());
            obTrsf = t1.Multiplied(obTrsf);

            Trsf bodyTransform = Entity.Body.GetTransformation();
            // The frame is body-local, so it is composed with the body transformation before being
            // handed to the action.
            _ScaleAction.SetBoxState(localOb, bodyTransform.Multiplied(obTrsf), Math.Atan(skV), 0, resetRotationCenter: true);
        }

        private void _UpdateActionsForAABB()
        {
            // Compute AABB from all 4 symbol corners.
            Bnd_Box worldSymbolBox = new Bnd_Box();
            foreach (Pnt localCorner in _GetLocalCorners())
            {
                worldSymbolBox.Add(localCorner.Transformed(Entity.Body.GetTransformation()));
            }

            // Leaves the action unchanged when no corner could be added.
            if (worldSymbolBox.IsVoid()) { return; }

            _StartAabbMin = worldSymbolBox.CornerMin();
            _StartAabbMax = worldSymbolBox.CornerMax();
            _StartAabbW = _StartAabbMax.X - _StartAabbMin.X;
            _StartAabbH = _StartAabbMax.Y - _StartAabbMin.Y;

            // Box from the origin to the clamped size, placed by translating to the AABB minimum.
            Bnd_Box localAb = new Bnd_Box(Pnt.Origin, new Pnt(Math.Max(_StartAabbW, 1e-3), Math.Max(_StartAabbH, 1e-3), 0));
            _ScaleAction.SetBoxState(localAb, new Trsf(_StartAabbMin.ToVec()), 0, 0, resetRotationCenter: true);
        }

        private void _UpdateHintMessage()
        {
            if (_ScaleAction == null) { return; }
            // Chooses the hint in the same order _UpdateActions uses: rotate, then AABB, then OBB.
            if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
            {
                SetHintMessage(Strings.Hint_Rotate_Black_Tilt);
            }
            else if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                SetHintMessage(Strings.Hint_AABB_Scale_FlipSwitch);
            }
            else
            {
                SetHintMessage(Strings.Hint_OBB_Scale_Flip);
            }
        }

        // --- PREVIEW-BASED DRAG HANDLERS ---

        private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            // Set before processing, and kept until Finished, so any _UpdateActions triggered
            // meanwhile keeps the snapshot.
            _IsScaling = true;

            bool isAabb = _ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB;
            if (isAabb)
            {
                _ProcessAABBScale(args);
            }
            else
            {
                _ProcessOBBScale(args);
            }
        }

        private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
        {
            SetHintMessage(Strings.Hint_OBB_Mode_OverFlip);

            if (!_IsDragInitialized)
            {
                // Direction signs are captured on the first preview only and reused for the rest
                // of the drag.
                _IsDragInvertedX = args.Direction.X < 0;
                _IsDragInvertedY = args.Direction.Y < 0;
                _IsDragInitialized = true;
            }

            // Use drag-start snapshot corners instead of live Entity corners to avoid drift during drag.
            Pnt[] localCorners = _GetStartLocalCorners();
            Pnt v0 = localCorners[0];
            Pnt v1 = localCorners[1];
            Pnt v3 = localCorners[3];

            Vec wVec = new Vec(v0, v1);
            Vec hVec = new Vec(v0, v3);
            // startH is the full length of the possibly skewed edge 0→3, not the perpendicular
            // height.
            double startW = wVec.Magnitude();
            double startH = hVec.Magnitude();

            // DeltaSum is cumulative, so each event recomputes the result from the start state.
            XY inputDelta = new XY(
                args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
                args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1)
            );

            // Shift doubles the delta and moves the anchor to the centre; with startW 10 and delta
            // 3, targetW is 16 and each side moves by 3.
            bool isShiftPressed = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
            if (isShiftPressed)
            {
                inputDelta.Multiply(2.0);
            }

            // Ctrl snaps the resulting length rather than the mouse delta, then converts it back
            // into a delta.
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                double snapStep = WorkspaceController.Workspace.GridStep;
                // An axis with zero delta is left unsnapped.
                if (inputDelta.X != 0)
                {
                    double snappedW = startW + inputDelta.X;
                    snappedW = _SnapSignedValue(snappedW, snapStep);
                    inputDelta.X = snappedW - startW;
                }
                if (inputDelta.Y != 0)
                {
                    double snappedH = startH + inputDelta.Y;
                    snappedH = _SnapSignedValue(snappedH, snapStep);
                    inputDelta.Y = snappedH - startH;
                }
            }

            double targetW = startW + inputDelta.X;
            double targetH = startH + inputDelta.Y;

            // Near-zero targets are clamped to ±1e-3 with their sign kept (−0.0005 becomes −0.001,
            // exactly 0 becomes +0.001); negative targets remain and flip the box.
            if (Math.Abs(targetW) < 1e-3) { targetW = 1e-3 * Math.Sign(targetW == 0 ? 1.0 : targetW); }
            if (Math.Abs(targetH) < 1e-3) { targetH = 1e-3 * Math.Sign(targetH == 0 ? 1.0 : targetH); }

            double uScaleFactor = targetW / startW;
            double vScaleFactor = targetH / startH;

            // 0 keeps the v0 side fixed, 1 the opposite side and 0.5 the centre; a positive handle
            // direction therefore anchors the minimum edge.
            double alignX = isShiftPressed ? 0.5 : (args.Direction.X > 0 ? 0.0 : (args.Direction.X < 0 ? 1.0 : 0.5));
            double alignY = isShiftPressed ? 0.5 : (args.Direction.Y > 0 ? 0.0 : (args.Direction.Y < 0 ? 1.0 : 0.5));

            Vec uVec = wVec;
            Vec vVec = hVec;
            // The 2D cross product of the edge vectors is the parallelogram area; near zero means
            // the edges are parallel or zero.
            double det = uVec.X * vVec.Y - uVec.Y * vVec.X;
            // Anchor point in body-local space: v0 + alignX·wVec + alignY·hVec.
            Pnt guardCenter = v0.Translated(uVec.Multiplied(alignX).Added(vVec.Multiplied(alignY)));
            Pnt[] previewWorldCorners = new Pnt[4];

            if (Math.Abs(det) < 1e-10)
            {
                // Degenerate (zero width or height) — fall back to axis-aligned projection
                Vec uN = uVec.Magnitude() > 1e-10 ? uVec.Normalized() : new Vec(1.0, 0, 0);
                Vec vP = new Vec(-uN.Y, uN.X, 0);
                for (int i = 0; i < 4; i++)
                {
                    Vec c = new Vec(guardCenter, localCorners[i]);
                    // Projects onto an orthonormal pair, so this fallback does not carry any skew
                    // through.
                    double su = c.Dot(uN) * uScaleFactor;
                    double sv = c.Dot(vP) * vScaleFactor;
                    previewWorldCorners[i] = guardCenter.Translated(uN.Multiplied(su).Added(vP.Multiplied(sv)));
                }
            }
            else
            {
                // Express each symbol corner in the drag-start basis (u=corner1, v=corner3),
                // scale the coordinates, then reconstruct. This preserves skew by adding the
                // corner1 component to the corner3 axis — the exact inverse decomposition.
                for (int i = 0; i < 4; i++)
                {
                    Vec c = new Vec(guardCenter, localCorners[i]);
                    // Cramer's rule solves c = ui·u + vi·v. With u (10,0), v (2,5), det 50 and c
                    // (12,5): ui = (60 − 10)/50 = 1, vi = (50 − 0)/50 = 1.
                    double ui = (c.X * vVec.Y - c.Y * vVec.X) / det;
                    double vi = (uVec.X * c.Y - uVec.Y * c.X) / det;
                    // Scaling each coordinate along its own edge keeps the anchor fixed, since its
                    // coordinates are zero.
                    Vec scaled = uVec.Multiplied(ui * uScaleFactor).Added(vVec.Multiplied(vi * vScaleFactor));
                    previewWorldCorners[i] = guardCenter.Translated(scaled);
                }
            }

            // Uses the start rotation and position, matching the start corners used above.
            Trsf localToWorld = new Trsf(_StartRotation, _StartPosition.ToVec());
            Pnt[] worldCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                worldCorners[i] = previewWorldCorners[i].Transformed(localToWorld);
            }

            // Stores the pending transform and sets _PreviewCorners, so the first branch below is
            // the one normally taken.
            _ApplyWorldCorners(worldCorners, isPreview: true);
            if (_PreviewCorners != null)
            {
                _UpdateActionsForOBBWithPreviewCorners(_PreviewCorners, rebuildGeometry: true);
            }
            else
            {
                _UpdateActionsForOBB();
            }
            // Absolute values keep the HUD positive while the box is flipped.
            _UpdateHudForOBB(Math.Abs(targetW), Math.Abs(targetH));
        }

        /// <summary>
        /// Mid-drag visual sync of the action box using world-space preview corners.
        /// </summary>
        private void _UpdateActionsForOBBWithPreviewCorners(Pnt[] worldCorners, bool rebuildGeometry = false)
        {
            // Same frame construction as _UpdateActionsForOBB, but the corners are already in
            // world space, so no body transform is applied.
            Pnt v0 = worldCorners[0];
            Pnt v1 = worldCorners[1];
            Pnt v3 = worldCorners[3];

            Vec wVec = new Vec(v0, v1);
            Vec hVec = new Vec(v0, v3);
            double wDist = wVec.Magnitude();
            Vec uVec = wDist > 1e-9 ? wVec.Multiplied(1.0 / wDist) : new Vec(1.0, 0, 0);
            Vec vVec = new Vec(-uVec.Y, uVec.X, 0);

            double hDist = hVec.Dot(uVec);
            double hDistV = hVec.Dot(vVec);
            bool flipY = hDistV < 0;
            hDistV = Math.Abs(hDistV);

            wDist = Math.Max(wDist, 1e-3);
            hDistV = Math.Max(hDistV, 1e-3);

            Bnd_Box localOb = new Bnd_Box(Pnt.Origin, new Pnt(wDist, hDistV, 0.1));

            double skV = hDist / hDistV;

            Trsf obTrsf = new Trsf();
            if (flipY) { obTrsf.SetMirror(Ax2.ZOX); }
            double localRotationAngle = Math.Atan2(uVec.Y, uVec.X);
            Trsf localRotation = new Trsf();
            localRotation.SetRotation(Ax1.OZ, localRotationAngle);
            obTrsf = localRotation.Multiplied(obTrsf);
            Trsf t1 = new Trsf();
            t1.SetTranslation(v0.ToVec());
            obTrsf = t1.Multiplied(obTrsf);

            // rebuildGeometry picks SetBoxState without resetting the rotation centre; otherwise
            // the lighter SetBoxStateDuringDrag is used.
            if (rebuildGeometry)
            {
                _ScaleAction.SetBoxState(localOb, obTrsf, Math.Atan(skV), 0, resetRotationCenter: false);
            }
            else
            {
                _ScaleAction.SetBoxStateDuringDrag(localOb, obTrsf, Math.Atan(skV), 0);
            }
        }

        private void _UpdateHudForOBB(double w, double h)
        {
            // HUD slot 0 is created on first use within a gesture.
            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue($"W: {w:F2}, H: {h:F2}");
        }

        private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
        {
            SetHintMessage(Strings.Hint_AABB_Mode_FlipNoSwitch);

            if (!_IsDragInitialized)
            {
                _IsDragInvertedX = args.Direction.X < 0;
                _IsDragInvertedY = args.Direction.Y < 0;
                _IsDragInitialized = true;
            }

            // The delta is measured against the start AABB size, which is in world units.
            XY delta = new XY(
                args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
                args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1)
            );

            bool isShiftPressed = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
            if (isShiftPressed)
            {
                delta.Multiply(2.0);
            }

            // Unlike the OBB path, Ctrl below snaps both final sizes directly, whether or not that
            // axis changed.
            double targetW = _StartAabbW + delta.X;
            double targetH = _StartAabbH + delta.Y;

            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                targetW = _SnapSignedValue(targetW, WorkspaceController.Workspace.GridStep);
                targetH = _SnapSignedValue(targetH, WorkspaceController.Workspace.GridStep);
            }

            if (Math.Abs(targetW) < 1e-3) targetW = 1e-3 * Math.Sign(targetW == 0 ? 1.0 : targetW);
            if (Math.Abs(targetH) < 1e-3) targetH = 1e-3 * Math.Sign(targetH == 0 ? 1.0 : targetH);

            // The divisor is guarded so a flat start AABB gives a finite factor.
            double scaleX = targetW / Math.Max(_StartAabbW, 1e-9);
            double scaleY = targetH / Math.Max(_StartAabbH, 1e-9);

            // Shift anchors at the centre; otherwise the edge opposite the grabbed handle stays
            // fixed (the maximum when the handle direction was negative).
            double anchorX = isShiftPressed ? (_StartAabbMin.X + _StartAabbMax.X) * 0.5 :
                (_IsDragInvertedX ? _StartAabbMax.X : _StartAabbMin.X);
            double anchorY = isShiftPressed ? (_StartAabbMin.Y + _StartAabbMax.Y) * 0.5 :
                (_IsDragInvertedY ? _StartAabbMax.Y : _StartAabbMin.Y);

            // Apply to symbol axes using the start scale and skew
            double currentSkewXaw = _StartScaleX;
            double currentSkewYaw = _StartScaleY;
            double currentSkewShearX = Math.Tan(DoubleExtensions.ToRad(_StartSkewAngle));
            double currentSkewShearY = Math.Tan(DoubleExtensions.ToRad(_StartSkewAngleY));

            double minX = 0, minY = 0, maxX = 0, maxY = 0;
            _StartLocalBox.Get(ref minX, ref minY, ref maxX, ref maxY);
            double baseLocalX = minX;
            double baseLocalY = minY;

            Pnt startCornerLocal = new Pnt(baseLocalX, baseLocalY, 0.0);
            Pnt localO = new Pnt(0, 0, 0);
            Pnt localS = new Pnt(currentSkewXaw, currentSkewShearY, 0.0);
            Pnt localK = new Pnt(currentSkewShearX, currentSkewYaw, 0.0);

            // The base corner and the axis tips go to world space with the start rotation and
            // position, are scaled there about the anchor, and are then brought back.
            Trsf bodyRot = new Trsf(_StartRotation, _StartPosition.ToVec());
            Pnt worldO = startCornerLocal.Transformed(bodyRot);
            localO.Transform(bodyRot);
            localS.Transform(bodyRot);
            localK.Transform(bodyRot);

            // Non-uniform scaling in world X and Y about the anchor, with Z unchanged; with anchor
            // x 0 and scaleX 2, x 3 becomes 6.
            void ScaleAround(ref Pnt p)
            {
                p.X = anchorX + (p.X - anchorX) * scaleX;
                p.Y = anchorY + (p.Y - anchorY) * scaleY;
            }
            ScaleAround(ref worldO);
            ScaleAround(ref localO);
            ScaleAround(ref localS);
            ScaleAround(ref localK);

            // The new position is the scaled world base corner minus the rotated base offset, the
            // same relation _ApplyWorldCorners uses.
            Pnt translatedCornerLocal = startCornerLocal.Transformed(new Trsf(_StartRotation, Vec.Zero));
            Pnt newPosInLocalFrame = new Pnt(worldO.X - translatedCornerLocal.X, worldO.Y - translatedCornerLocal.Y, worldO.Z - translatedCornerLocal.Z);

            // Axes are taken as differences from the scaled origin so translation cancels, then
            // unrotated back to body-local.
            Vec sAxis = new Vec(localO, localS);
            Vec kAxis = new Vec(localO, localK);
            Trsf inverseRotation = new Trsf(_StartRotation, Vec.Zero).Inverted();
            sAxis.Transform(inverseRotation);
            kAxis.Transform(inverseRotation);

            _PreviewBodyPosition = newPosInLocalFrame;
            // Diagonal terms give scale and off-diagonal terms give skew: sAxis (2,0) and kAxis
            // (1,1) give ScaleX 2, ScaleY 1, SkewAngle 45°, SkewAngleY 0°.
            _PreviewScaleX = sAxis.X;
            _PreviewScaleY = kAxis.Y;
            _PreviewSkewAngle = DoubleExtensions.ToDeg(Math.Atan(kAxis.X));
            _PreviewSkewAngleY = DoubleExtensions.ToDeg(Math.Atan(sAxis.Y));

            // --- PREVIEW RECTANGLE COMPUTATION ---
            Vec startAnchorOffset = new Vec();
            // When the minimum edge moves (inverted handle or Shift), the rectangle minimum shifts
            // by the size change: start W 10 and target 14 gives −4; with Shift, target 16 gives
            // −6, halved to −3.
            if (delta.X != 0 && (_IsDragInvertedX || isShiftPressed)) { startAnchorOffset.X -= targetW - _StartAabbW; }
            if (delta.Y != 0 && (_IsDragInvertedY || isShiftPressed)) { startAnchorOffset.Y -= targetH - _StartAabbH; }
            if (isShiftPressed) { startAnchorOffset.Scale(0.5); }

            double safeW = Math.Max(Math.Abs(targetW), 1e-3);
            double safeH = Math.Max(Math.Abs(targetH), 1e-3);

            Pnt rectangleMin = _StartAabbMin.Translated(startAnchorOffset);
            // A negative target means the box has passed its anchor, so the minimum moves by that
            // amount and the width is taken as positive.
            if (targetW < 0) rectangleMin.X += targetW;
            if (targetH < 0) rectangleMin.Y += targetH;

            // Corners run counter-clockwise from the minimum, in the same order as the local
            // corners.
            _PreviewCorners = new Pnt[4];
            _PreviewCorners[0] = rectangleMin;
            _PreviewCorners[1] = new Pnt(rectangleMin.X + safeW, rectangleMin.Y, 0);
            _PreviewCorners[2] = new Pnt(rectangleMin.X + safeW, rectangleMin.Y + safeH, 0);
            _PreviewCorners[3] = new Pnt(rectangleMin.X, rectangleMin.Y + safeH, 0);

            _EnsurePreviewLines();
            _UpdatePreviewLines(_PreviewCorners);

            // Preview geometry box (local space around world-space rectangle)
            Bnd_Box localBoxForPreview = new Bnd_Box(Pnt.Origin, new Pnt(safeW, safeH, 0));
            // The action box follows the preview rectangle in world space with no rotation, and
            // the rotation centre is kept.
            _ScaleAction.SetBoxState(localBoxForPreview, new Trsf(rectangleMin.ToVec()), 0, 0, resetRotationCenter: false);

            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            // The HUD shows signed factors, so a flip appears as a negative scale.
            _HudElements[0].SetValue($"Scale: {scaleX:F2} x {scaleY:F2}");
        }

        /// <summary>
        /// Converts rectangle corners (in document world space) to symbol local space.
        /// In preview mode the result is stored as a pending transform (Entity not touched until finish),
        /// otherwise it is applied to the Entity.
        /// </summary>
        private void _ApplyWorldCorners(Pnt[] worldCorners, bool isPreview = false)
        {
            // Inverts _TransformToBodyLocal together with the start body transform. Subtracting
            // the start position and unrotating yields local corners; the edge vectors divided by
            // the base box size give the matrix columns.
            Trsf worldToLocal = new Trsf(_StartRotation, Vec.Zero).Inverted();
            Pnt[] localCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                // Start position removed first, then the inverse start rotation applied.
                localCorners[i] = worldCorners[i].Translated(_StartPosition.ToVec().Reversed()).Transformed(worldToLocal);
            }

            Vec uVec = new Vec(localCorners[0], localCorners[1]);
            Vec vVec = new Vec(localCorners[0], localCorners[3]);
            double minU = 0, minV = 0, maxU = 0, maxV = 0;
            _StartLocalBox.Get(ref minU, ref minV, ref maxU, ref maxV);
            double width = Math.Max(maxU - minU, 1e-9);
            double height = Math.Max(maxV - minV, 1e-9);
            // With base box 0..10 × 0..5 and local edges u (20,0) and v (5,5): scX 2, shX 0, scY
            // 1, shY 1, so SkewAngle is 45° and SkewAngleY 0°.
            double scX = uVec.X / width;
            double scY = vVec.Y / height;
            double shX = uVec.Y / width;
            double shY = vVec.X / height;

            Pnt baseLocal = new Pnt(minU, minV, 0);
            Trsf baseTransform = new Trsf(_StartRotation, Vec.Zero);
            // The position puts the rotated base minimum onto world corner 0.
            Pnt newPos = worldCorners[0].Translated(baseLocal.Transformed(baseTransform).ToVec().Reversed());

            // A preview only stores the values; otherwise they are written to the entity at once.
            if (isPreview)
            {
                _PreviewBodyPosition = newPos;
                _PreviewScaleX = scX;
                _PreviewScaleY = scY;
                _PreviewSkewAngle = DoubleExtensions.ToDeg(Math.Atan(shY));
                _PreviewSkewAngleY = DoubleExtensions.ToDeg(Math.Atan(shX));
                // Keeps the caller's array itself, not a copy.
                _PreviewCorners = worldCorners;
                _EnsurePreviewLines();
                _UpdatePreviewLines(worldCorners);
            }
            else
            {
                Entity.Body.Position = newPos;
                Entity.ScaleX = scX;
                Entity.ScaleY = scY;
                Entity.SkewAngle = DoubleExtensions.ToDeg(Math.Atan(shY));
                Entity.SkewAngleY = DoubleExtensions.ToDeg(Math.Atan(shX));
            }
        }

        /// <summary>
        /// Snaps the magnitude and restores the sign, so flipped (negative) sizes snap like
        /// positive ones; zero comes back with a positive sign.
        /// </summary>
        private double _SnapSignedValue(double value, double gridStep)
        {
            double magnitude = Math.Abs(value);
            double snapped = Maths.RoundToNearest(magnitude, gridStep);
            return snapped * (value < 0 ? -1.0 : 1.0);
        }

        private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            // Cleared before the commit, so a ShapeChanged raised by the unguarded writes can
            // rebuild the handles.
            _IsScaling = false;
            // HasValue shows that at least one scale preview computed a transform.
            if (_PreviewBodyPosition.HasValue)
            {
                _CommitPreviewTransform(() =>
                {
                    Entity.Body.Position = _PreviewBodyPosition.Value;
                    Entity.ScaleX = _PreviewScaleX;
                    Entity.ScaleY = _PreviewScaleY;
                    Entity.SkewAngle = _PreviewSkewAngle;
                    Entity.SkewAngleY = _PreviewSkewAngleY;
                });
            }
            _RemovePreviewLines();
            _ResetPreviewState();
            // double.Epsilon as tolerance means only an exactly zero drag skips CommitChanges.
            if (!DoubleExtensions.IsEqual(args.DeltaSum, 0, double.Epsilon))
            {
                CommitChanges();
            }
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);
            RemoveHintMessage();
            _UpdateHintMessage();
            // Takes a new snapshot from the committed entity and rebuilds the handle box.
            _UpdateActions();
        }

        private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            _IsMoving = true;
            SetHintMessage(Strings.Hint_DragInsideBBox_Move);

            Vec delta = args.DeltaSum;

            // Ctrl snaps the resulting X and Y position to the grid, not the delta; Z is dropped
            // from the delta.
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                double snappedX = Maths.RoundToNearest(_StartPosition.X + delta.X, WorkspaceController.Workspace.GridStep);
                double snappedY = Maths.RoundToNearest(_StartPosition.Y + delta.Y, WorkspaceController.Workspace.GridStep);
                delta = new Vec(snappedX - _StartPosition.X, snappedY - _StartPosition.Y, 0);
            }

            // The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
            Vec worldSpaceDelta = delta;

            // The preview position is the start position plus the delta, so events never
            // accumulate.
            Pnt newPos = _StartPosition.Translated(worldSpaceDelta);

            _PreviewBodyPosition = newPos;

            // Preview rectangle corners using the start symbol local corners so the preview position
            // matches the symbol logic exactly.
            Pnt[] startLocalCorners = _GetStartLocalCorners();
            // The preview outline is the start corners under the start rotation and the new
            // position.
            Trsf previewTransform = new Trsf(_StartRotation, newPos.ToVec());
            Pnt[] previewWorldCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                previewWorldCorners[i] = startLocalCorners[i].Transformed(previewTransform);
            }

            _PreviewCorners = previewWorldCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(previewWorldCorners);

            // In AABB mode the existing box is only translated during the drag; in OBB mode it is
            // rebuilt from the moved corners.
            if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                _ScaleAction.SetTransformationDuringDrag(new Trsf(_StartAabbMin.Translated(worldSpaceDelta).ToVec()));
            }
            else
            {
                _UpdateActionsForOBBWithPreviewCorners(previewWorldCorners, rebuildGeometry: false);
            }
        }

        private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            // A move commits only the body position; CommitChanges is skipped when the total delta
            // is within 1e-10.
            _IsMoving = false;
            if (_PreviewBodyPosition.HasValue)
            {
                _CommitPreviewTransform(() =>
                {
                    Entity.Body.Position = _PreviewBodyPosition.Value;
                });
            }
            _RemovePreviewLines();
            _ResetPreviewState();
            if (!args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10))
            {
                CommitChanges();
            }
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);
            RemoveHintMessage();
            _UpdateHintMessage();
            _UpdateActions();
        }

        private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            if (!_IsRotating)
            {
                _IsRotating = true;
            }
            SetHintMessage(Strings.Hint_DragCorners_Rotate15);

            // DeltaSum is the cumulative angle in radians; Shift snaps it to 15°, so 0.3 rad
            // (≈17.2°) gives 0.3 / 0.2618 ≈ 1.15, rounded to 1, which is 15°.
            double totalRadians = args.DeltaSum;
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
            {
                double snapStep = 15.0 * (Math.PI / 180.0);
                totalRadians = Math.Round(totalRadians / snapStep) * snapStep;
            }

            Trsf localRotation = new Trsf();
            localRotation.SetRotation(new Ax1(args.RotationCenter, Dir.DZ), totalRadians);
            // The body position orbits the rotation centre about the world Z direction.
            Pnt newPos = _StartPosition.Transformed(localRotation);
            // Premultiplying applies the Z rotation after the start rotation, in world terms.
            Quaternion newRot = new Quaternion(Dir.DZ.ToVec(), totalRadians).Multiplied(_StartRotation);

            _PreviewBodyPosition = newPos;
            _PreviewBodyRotation = newRot;

            // Preview rotated rectangle corners using the start symbol local corners to preserve skew.
            Pnt[] startLocalCorners = _GetStartLocalCorners();
            Trsf previewTransform = new Trsf(newRot, newPos.ToVec());
            Pnt[] previewWorldCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                previewWorldCorners[i] = startLocalCorners[i].Transformed(previewTransform);
            }

            _PreviewCorners = previewWorldCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(previewWorldCorners);

            // With a projection, the action is given the rotation for its own surface preview.
            if (_SurfaceProjection != null)
            {
                _ScaleAction.UpdateSurfaceRotationPreview(localRotation);
            }

            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            // Invariant formatting with one decimal, converted from radians to degrees.
            _HudElements[0].SetValue("Rotation: " + (totalRadians * 180.0 / Math.PI).ToInvariantString("F1") + "°");
        }

        private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            _IsRotating = false;
            // Each pending value is checked inside the guarded commit, so an empty preview writes
            // nothing.
            _CommitPreviewTransform(() =>
            {
                if (_PreviewBodyPosition.HasValue)
                {
                    Entity.Body.Position = _PreviewBodyPosition.Value;
                }
                if (_PreviewBodyRotation.HasValue)
                {
                    Entity.Body.Rotation = _PreviewBodyRotation.Value;
                }
            });
            _RemovePreviewLines();
            _ResetPreviewState();
            if (!DoubleExtensions.IsEqual(args.DeltaSum, 0.0, 1e-10))
            {
                CommitChanges();
            }
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);
            RemoveHintMessage();
            _UpdateHintMessage();
            _UpdateActions();
        }

        private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            // The first event of a skew gesture records the handle, captures start corners and
            // draws the outline.
            if (!_IsSkewing)
            {
                _IsSkewing = true;
                _SkewHandleIndex = args.HandleIndex;

                // Captured only when absent; it is cleared on finish, so each gesture captures new
                // corners.
                if (_StartCorners == null || _StartCorners.Length == 0)
                {
                    Trsf transform = Entity.Body.GetTransformation();
                    Pnt[] localCorners = _GetLocalCorners();
                    _StartCorners = new Pnt[localCorners.Length];
                    _StartBox = new Bnd_Box();
                    for (int i = 0; i < localCorners.Length; i++)
                    {
                        _StartCorners[i] = localCorners[i].Transformed(transform);
                        _StartBox.Add(_StartCorners[i]);
                    }

                    // Replaces the start position, rotation and skew with live values;
                    // _StartScaleX/Y and _StartLocalBox keep their values from the last
                    // _UpdateActions.
                    _StartPosition = Entity.Body.Position;
                    _StartRotation = Entity.Body.Rotation;
                    _StartSkewAngle = Entity.SkewAngle;
                    _StartSkewAngleY = Entity.SkewAngleY;
                }

                if (_SurfaceProjection == null)
                {
                    _SkewObbLines = new HintLine[4];
                    for (int i = 0; i < 4; i++)
                    {
                        _SkewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
                        {
                            Color = Core.Colors.ActionBlue
                        };
                        Add(_SkewObbLines[i]);
                    }
                }
            }

            SetHintMessage(Strings.Hint_DragMidpoints_Skew);

            if (_StartCorners == null || _StartCorners.Length == 0)
            {
                return;
            }

            // DeltaSum is in radians; Shift snaps it to 5° steps.
            double currentSkewRadians = args.DeltaSum;
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
            {
                double snapStep = 5.0 * (Math.PI / 180.0);
                currentSkewRadians = Math.Round(currentSkewRadians / snapStep) * snapStep;
            }

            // Handles 5 and 6 have their sign inverted before the shear is applied.
            if (args.HandleIndex == 5 || args.HandleIndex == 6)
            {
                currentSkewRadians = -currentSkewRadians;
            }

            _CurrentSkewAngle = currentSkewRadians;

            Pnt minPoint = _StartBox.CornerMin();
            Pnt maxPoint = _StartBox.CornerMax();
            double skewTanInVisual = Math.Tan(currentSkewRadians);

            Pnt[] skewedCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                Pnt startCorner = _StartCorners[i];
                double finalX = startCorner.X;
                double finalY = startCorner.Y;

                // Handles 4 and 6 shift X in proportion to the distance from the top or bottom
                // edge, and 5 and 7 shift Y in proportion to the distance from the right or left
                // edge. With handle 4 at 45°, a corner 5 below the top moves 5 in X. Any other
                // index leaves the corners unchanged.
                switch (args.HandleIndex)
                {
                    case 4: finalX = startCorner.X + (maxPoint.Y - startCorner.Y) * skewTanInVisual; break;
                    case 5: finalY = startCorner.Y + (maxPoint.X - startCorner.X) * skewTanInVisual; break;
                    case 6: finalX = startCorner.X + (startCorner.Y - minPoint.Y) * skewTanInVisual; break;
                    case 7: finalY = startCorner.Y + (startCorner.X - minPoint.X) * skewTanInVisual; break;
                }
                // The shear acts in world X/Y, and each corner keeps its Z.
                skewedCorners[i] = new Pnt(finalX, finalY, startCorner.Z);
            }

            // Refresh the visual hint lines during drag preview.
            if (_SkewObbLines != null)
            {
                _SkewObbLines[0].Set(skewedCorners[0], skewedCorners[1]);
                _SkewObbLines[1].Set(skewedCorners[1], skewedCorners[2]);
                _SkewObbLines[2].Set(skewedCorners[2], skewedCorners[3]);
                _SkewObbLines[3].Set(skewedCorners[3], skewedCorners[0]);
            }

            // Apply the skewed corners as a preview so the document body is finalized only on release.
            _ApplyWorldCorners(skewedCorners, isPreview: true);

            // The action box becomes the world AABB of the skewed quad, with an identity
            // transform.
            Bnd_Box previewBox = new Bnd_Box();
            foreach (Pnt pt in skewedCorners)
            {
                previewBox.Add(pt);
            }
            _ScaleAction.SetBoxState(previewBox, new Trsf(), 0, 0, resetRotationCenter: false);

            double angleDegrees = currentSkewRadians * 180.0 / Math.PI;
            if (_HudElements[0] == null) { _HudElements[0] = new LabelHudElement(); Add(_HudElements[0]); }
            _HudElements[0].SetValue($"Skew: {angleDegrees:F1}°");
        }

        private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            // The skew outline is removed before the commit.
            if (_SkewObbLines != null)
            {
                foreach (HintLine line in _SkewObbLines) { if (line != null) Remove(line); }
                _SkewObbLines = null;
            }
            // Unlike scale and move, _IsSkewing stays true through this commit, so any
            // _UpdateActions it triggers keeps the snapshot.
            if (_PreviewBodyPosition.HasValue)
            {
                _CommitPreviewTransform(() =>
                {
                    Entity.Body.Position = _PreviewBodyPosition.Value;
                    Entity.ScaleX = _PreviewScaleX;
                    Entity.ScaleY = _PreviewScaleY;
                    Entity.SkewAngle = _PreviewSkewAngle;
                    Entity.SkewAngleY = _PreviewSkewAngleY;
                });
            }
            _RemovePreviewLines();
            _ResetPreviewState();
            if (!DoubleExtensions.IsEqual(args.DeltaSum, 0, 1e-10))
            {
                CommitChanges();
            }
            // Skew state is cleared only after the commit and CommitChanges.
            _IsSkewing = false;
            _CurrentSkewAngle = 0.0;
            _SkewHandleIndex = -1;
            // Clearing the start corners makes the next skew gesture capture them anew.
            _StartCorners = null;
            _StartBox = null;
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);
            RemoveHintMessage();
            _UpdateHintMessage();
            _UpdateActions();
        }

        private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode mode)
        {
            // A mode change or box type change rebuilds the box in the new form and updates the
            // hint.
            _UpdateHintMessage();
            _UpdateActions();
        }

        private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType boxType)
        {
            _UpdateHintMessage();
            _UpdateActions();
        }

        [AutoRegisterAttribute]
        internal static void Register()
        {
            // Registers this editor type through RegisterEditor; the method carries
            // AutoRegisterAttribute.
            RegisterEditor<RectangleTextEditor>();
        }
    }
}
