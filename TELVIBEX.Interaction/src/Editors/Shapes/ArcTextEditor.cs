/*
 * Lets the user scale, move, rotate and skew an ArcText through the handles of a
 * BoxScaleLiveAction. Each drag is previewed, and the result is written to the entity only when
 * the drag ends. _UpdateActions captures the entity's start scale, skew, pose and base bounds
 * whenever no drag is running, and lays the handle box out in rotate, AABB or OBB form. Preview
 * handlers derive new corners or a new pose from those start values, store them in the _Preview
 * fields and draw blue outlines. Finished handlers copy those fields to the entity, clear them,
 * commit when the drag moved, then call _UpdateActions to recapture.
 */
using System;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// The handlers below share their drag state through instance fields, so each finished handler
    /// clears the flag and preview fields that its preview handler set before _UpdateActions runs
    /// again.
    /// </summary>
    public sealed class ArcTextEditor : Editor<ArcText>
    {
        /// <summary>
        /// Handle provider for this editor; created once in _ShowActions and set back to null when
        /// the entity has no body or the tools stop.
        /// </summary>
        private BoxScaleLiveAction? _ScaleAction;
        /// <summary>
        /// Non-null only while _IsSurfaceProjectionEditing holds and ProjectedTextSurface.TryCreate
        /// returned a value; while set, the blue preview outlines are not drawn and entity writes
        /// go through the guard in _CommitPreviewTransform.
        /// </summary>
        private ProjectedTextSurface? _SurfaceProjection;

        /// <summary>
        /// Re-entrancy guard for _UpdateActions, which is reached from several event handlers as
        /// well as from direct calls.
        /// </summary>
        private bool _IsUpdatingActions = false;
        /// <summary>
        /// True while _CommitPreviewTransform writes preview values with a surface projection
        /// present; _UpdateActions returns early then, so change events fired by each single write
        /// do not rebuild the handles from a half-written state.
        /// </summary>
        private bool _IsCommittingTransform = false;

        // Data captured at drag initialization
        private Bnd_Box2d _StartLocalBox;
        /// <summary>
        /// Pose of the body when the start state was captured; the scale, move and rotate previews
        /// work relative to it rather than the live body, which does not change until the drag
        /// finishes.
        /// </summary>
        private Pnt _StartPosition;
        private Quaternion _StartRotation;
        private double _StartRadiusX, _StartRadiusY;

        /// <summary>
        /// Start scale and skew, with the skew angles in degrees; _GetStartLocalCorners and the
        /// AABB scale preview rebuild the start shape from them.
        /// </summary>
        private double _StartScaleX, _StartScaleY;
        private double _StartSkewAngle;
        private double _StartSkewAngleY;

        private double _StartGeoWidth;
        private double _StartGeoHeight;
        private double _StartGeoMinX, _StartGeoMinY;

        // AABB Mode special data
        private Bnd_Box _StartBox = null!;
        /// <summary>
        /// World corners and their bounds at the start of a skew drag; captured on the first skew
        /// preview and cleared in _ScaleAction_SkewFinished.
        /// </summary>
        private Pnt[]? _StartCorners;
        /// <summary>
        /// World-axis bounds of the shape, filled by _UpdateActionsForAABB; the AABB scale and move
        /// previews measure size changes and anchors against them.
        /// </summary>
        private double _StartAabbW, _StartAabbH;
        private Pnt _StartAabbMin, _StartAabbMax;

        /// <summary>
        /// While any of these four flags is true, _UpdateActions leaves the start fields alone, so
        /// a drag keeps measuring from the same origin.
        /// </summary>
        private bool _IsScaling;
        private bool _IsMoving;
        private bool _IsRotating;
        private bool _IsSkewing;
        /// <summary>
        /// Reset to false whenever _UpdateActions recaptures; the first scale preview of a drag
        /// then fixes the two inversion flags for the rest of that drag.
        /// </summary>
        private bool _IsDragInitialized = false;
        private bool _IsDragInvertedX = false;
        private bool _IsDragInvertedY = false;

        // Reference to the 4 edges of the initial border used to drag the skew
        private HintLine[]? _SkewObbLines;

        private double _CurrentSkewAngle;
        private int _SkewHandleIndex;

        /// <summary>
        /// Only slot 0 is ever filled; OnToolsStop and the skew finish remove and clear both slots.
        /// </summary>
        private LabelHudElement[] _HudElements = new LabelHudElement[2];

        /// <summary>
        /// World corners of the latest preview; when set, the OBB scale preview rebuilds its handle
        /// box from them instead of from the unchanged entity.
        /// </summary>
        private Pnt[]? _PreviewCorners;
        private HintLine[]? _PreviewObbLines;
        /// <summary>
        /// Pending result of a drag. A null position or rotation, or a zero scale, means there is
        /// nothing to write, and the finished handlers test for this before assigning.
        /// </summary>
        private Pnt? _PreviewBodyPosition;
        private Quaternion? _PreviewBodyRotation;
        private double _PreviewScaleX;
        private double _PreviewScaleY;
        private double _PreviewSkewAngle;
        private double _PreviewSkewAngleY;

        /// <summary>
        /// Drives the workspace frame visibility. <c>true</c> only when this editor has bulk
        /// transform handles genuinely attached — i.e. <c>Active &amp;&amp; ToolsActive</c> and
        /// the <see cref="BoxScaleLiveAction"/> currently reports its handle layout. No-op /
        /// hidden cases (overlay-view-only, selection with no live action) keep this false.
        /// </summary>
        internal bool HasActiveTransformHandles
            => Active && ToolsActive && (_ScaleAction?.HasActiveHandles ?? false);

        /// <summary>True when a near-planar surface was projected for transform handles.</summary>
        internal bool HasSurfaceProjection => _SurfaceProjection != null;

        /// <summary>
        /// True only in normal 3D mode with a view not locked to a plane and a 3D engraving backed
        /// by a CustomBackingModel; it decides whether _RefreshSurfaceProjection keeps a
        /// projection.
        /// </summary>
        private bool _IsSurfaceProjectionEditing =>
            WorkspaceController?.IsNormalThreeDModeActive == true &&
            WorkspaceController.ActiveViewControlller?.LockedToPlane == false &&
            Entity.Engraving is { Enable3D: true } engraving &&
            engraving.Model3D is CustomBackingModel;

        /// <summary>
        /// Creates the four blue outline lines lazily, once per drag, and skips them while a
        /// surface projection is present; _UpdatePreviewLines does nothing until they exist.
        /// </summary>
        private void _EnsurePreviewLines()
        {
            if (_SurfaceProjection != null) return;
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

        /// <summary>
        /// Draws a closed quadrilateral: line i joins corner i to the next, and (i + 1) % 4 closes
        /// the loop from corner 3 back to corner 0. Expects at least four corners.
        /// </summary>
        private void _UpdatePreviewLines(Pnt[] corners)
        {
            if (_PreviewObbLines == null || corners == null) return;
            for (int i = 0; i < 4; i++)
            {
                _PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
            }
        }

        /// <summary>
        /// Removes the outline lines from the editor and forgets the preview corners, so the next
        /// OBB scale preview falls back to _UpdateActionsForOBB until it produces new corners.
        /// </summary>
        private void _RemovePreviewLines()
        {
            if (_PreviewObbLines != null)
            {
                foreach (var line in _PreviewObbLines)
                    if (line != null) Remove(line);
                _PreviewObbLines = null;
            }
            _PreviewCorners = null;
        }

        /// <summary>
        /// Zero stands for unset here, because the finished handlers only write scale and skew when
        /// these fields are non-zero.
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

        [AutoRegister]
        internal static void Register() => RegisterEditor<ArcTextEditor>();

        protected override void OnStart()
        {
            CreatePanel<ArcTextPropertyPanel>(Entity, 0x00020000);
        }

        /// <summary>
        /// The subscriptions made here are undone in OnToolsStop; _ShowActions then builds the live
        /// action and lays out its handles.
        /// </summary>
        protected override void OnToolsStart()
        {
            Shape.ShapeChanged += _Shape_ShapeChanged;
            Entity.PropertyChanged += _Entity_PropertyChanged;
            _ShowActions();
        }

        /// <summary>
        /// Tears down in order: HUD labels, skew and preview lines, drag flags and preview fields,
        /// then the live action's ten event subscriptions before the action is stopped.
        /// </summary>
        protected override void OnToolsStop()
        {
            Shape.ShapeChanged -= _Shape_ShapeChanged;

            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);

            if (_SkewObbLines != null)
            {
                foreach (var line in _SkewObbLines)
                    if (line != null) Remove(line);
                _SkewObbLines = null;
            }

            _RemovePreviewLines();
            // Clearing the flags lets a later _UpdateActions recapture start values, even if a
            // drag was cut off before its finished event.
            _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
            _ResetPreviewState();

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

            // Released before _ScaleAction is cleared, because _ReleaseSurfaceProjection detaches
            // the projection through the action.
            _ReleaseSurfaceProjection();
            _ScaleAction = null;
            WorkspaceController?.RefreshThreeDTextSelectionFrame();
            Entity.PropertyChanged -= _Entity_PropertyChanged;
        }

        /// <summary>
        /// EqualRadius decides whether skew handles are offered, so the handle layout is rebuilt
        /// when it changes.
        /// </summary>
        private void _Entity_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ArcText.EqualRadius))
                _UpdateActions();
        }

        /// <summary>
        /// Rebuilds the handles when the text itself changes, or when the body its 3D engraving is
        /// backed onto changes; that body is matched by Guid against the model's TargetBodyGuid.
        /// </summary>
        private void _Shape_ShapeChanged(Shape shape)
        {
            if (Entity == shape ||
                (Entity.Engraving is { Enable3D: true } engraving &&
                 engraving.Model3D is CustomBackingModel model &&
                 shape?.Body?.Guid == model.TargetBodyGuid))
                _UpdateActions();
        }

        private void _ShowActions()
        {
            // Without a body there is nothing to frame: every action stops, the projection is
            // released and the frame is refreshed, and a later call recreates the action.
            if (Entity.Body == null)
            {
                StopAllActions();
                _ReleaseSurfaceProjection();
                _ScaleAction = null;
                WorkspaceController?.RefreshThreeDTextSelectionFrame();
                return;
            }

            // The action is built once per tool session from the body and wired to every event
            // before it starts; later calls only refresh the layout.
            if (_ScaleAction == null)
            {
                _ScaleAction = new BoxScaleLiveAction(true, Entity.Body);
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

                _UpdateHintMessage();
                StartAction(_ScaleAction);
            }

            _UpdateActions();
        }

        /// <summary>
        /// Keeps the projection in step with the body. It returns early when projecting and the
        /// current projection still matches the body, or when not projecting and none exists.
        /// Otherwise the replacement, which TryCreate may leave null, is handed to the action first
        /// and the old one is disposed afterwards, so the action never holds a disposed projection.
        /// </summary>
        private void _RefreshSurfaceProjection()
        {
            if (_IsSurfaceProjectionEditing && _SurfaceProjection?.IsCurrent(Entity.Body) == true)
                return;
            if (!_IsSurfaceProjectionEditing && _SurfaceProjection == null)
                return;

            var oldProjection = _SurfaceProjection;
            _SurfaceProjection = _IsSurfaceProjectionEditing
                ? ProjectedTextSurface.TryCreate(Entity.Body)
                : null;
            _ScaleAction!.SetSurfaceProjection(_SurfaceProjection, update: false);
            oldProjection?.Dispose();
        }

        private void _ReleaseSurfaceProjection()
        {
            _ScaleAction?.SetSurfaceProjection(null, update: false);
            _SurfaceProjection?.Dispose();
            _SurfaceProjection = null;
        }

        /// <summary>
        /// Without a projection the writes run unguarded; with one, _IsCommittingTransform is held
        /// for the duration and cleared in finally, even if a write throws.
        /// </summary>
        private void _CommitPreviewTransform(Action apply)
        {
            if (_SurfaceProjection == null) { apply(); return; }
            _IsCommittingTransform = true;
            try { apply(); }
            finally { _IsCommittingTransform = false; }
        }

        /// <summary>
        /// Returns the XY extent of the entity's base bounding box, dropping Z. An empty box
        /// becomes the unit square from (0,0) to (1,1), so widths and heights later used as
        /// divisors are never zero.
        /// </summary>
        private Bnd_Box2d _ComputeBaseBox()
        {
            Bnd_Box bnd = Entity.GetBaseBoundingBox();
            if (bnd.IsVoid())
            {
                Bnd_Box2d box = new Bnd_Box2d();
                box.Add(new Pnt2d(0.0, 0.0));
                box.Add(new Pnt2d(1.0, 1.0));
                return box;
            }
            else
            {
                bnd.Get(out double minX, out double minY, out double minZ, out double maxX, out double maxY, out double maxZ);
                Bnd_Box2d box = new Bnd_Box2d();
                box.Add(new Pnt2d(minX, minY));
                box.Add(new Pnt2d(maxX, maxY));
                return box;
            }
        }

        /// <summary>
        /// Maps a point of the base box to body-local space through the entity's scale and skew,
        /// measured from the box's min corner, which therefore stays fixed. Angles arrive in
        /// degrees. Example: min (0,0), point (10,5), scaleX 2, scaleY 1, skew X 45° and skew Y 0°
        /// give bx = 10·2 + 5·tan45° = 25 and by = 5·1 + 10·0 = 5.
        /// </summary>
        private Pnt _TransformToBodyLocal(Pnt2d pt, double scaleX, double scaleY, double skewAngleX, double skewAngleY)
        {
            _StartLocalBox.Get(out double minX, out double minY, out _, out _);

            double tanSkewX = Math.Tan(skewAngleX.ToRad());
            double tanSkewY = Math.Tan(skewAngleY.ToRad());

            double dx = pt.X - minX;
            double dy = pt.Y - minY;

            double bx = minX + dx * scaleX + dy * tanSkewX;
            double by = minY + dy * scaleY + dx * tanSkewY;

            return new Pnt(bx, by, 0.0);
        }

        /// <summary>
        /// Corners of the base box under the entity's current scale and skew, in the order min, +X,
        /// max, +Y; callers read index 0 as the origin, 1 along the baseline and 3 along the
        /// vertical edge.
        /// </summary>
        private Pnt[] _GetLocalCorners()
        {
            _StartLocalBox.Get(out double minX, out double minY, out double maxX, out double maxY);
            var p00 = new Pnt2d(minX, minY);
            var p10 = new Pnt2d(maxX, minY);
            var p11 = new Pnt2d(maxX, maxY);
            var p01 = new Pnt2d(minX, maxY);

            double scaleX = Entity.ScaleX;
            double scaleY = Entity.ScaleY;

            return new[] {
                _TransformToBodyLocal(p00, scaleX, scaleY, Entity.SkewAngle, Entity.SkewAngleY),
                _TransformToBodyLocal(p10, scaleX, scaleY, Entity.SkewAngle, Entity.SkewAngleY),
                _TransformToBodyLocal(p11, scaleX, scaleY, Entity.SkewAngle, Entity.SkewAngleY),
                _TransformToBodyLocal(p01, scaleX, scaleY, Entity.SkewAngle, Entity.SkewAngleY)
            };
        }

        /// <summary>
        /// Same corner order as _GetLocalCorners, but built from the scale and skew captured at
        /// drag start, so previews stay relative to the start while the entity is unchanged.
        /// </summary>
        private Pnt[] _GetStartLocalCorners()
        {
            _StartLocalBox.Get(out double minX, out double minY, out double maxX, out double maxY);
            var p00 = new Pnt2d(minX, minY);
            var p10 = new Pnt2d(maxX, minY);
            var p11 = new Pnt2d(maxX, maxY);
            var p01 = new Pnt2d(minX, maxY);

            double scaleX = _StartScaleX;
            double scaleY = _StartScaleY;

            return new[] {
                _TransformToBodyLocal(p00, scaleX, scaleY, _StartSkewAngle, _StartSkewAngleY),
                _TransformToBodyLocal(p10, scaleX, scaleY, _StartSkewAngle, _StartSkewAngleY),
                _TransformToBodyLocal(p11, scaleX, scaleY, _StartSkewAngle, _StartSkewAngleY),
                _TransformToBodyLocal(p01, scaleX, scaleY, _StartSkewAngle, _StartSkewAngleY)
            };
        }

        /// <summary>
        /// Rebuilds the handle box from the entity. Start values are recaptured only when no drag
        /// is running, so events during a drag do not move that drag's origin. The base box is
        /// computed before _RefreshSurfaceProjection, and the mode decides the layout: rotate uses
        /// the world bounds of the corners, while AABB and OBB delegate.
        /// </summary>
        private void _UpdateActions()
        {
            if (_ScaleAction == null || _IsUpdatingActions || _IsCommittingTransform) return;
            _IsUpdatingActions = true;
            try
            {
                // Skew handles are offered only for unequal radii; _ScaleAction_SkewPreview
                // repeats this check.
                _ScaleAction.SkewEnabled = !Entity.EqualRadius;

                if (!_IsScaling && !_IsMoving && !_IsRotating && !_IsSkewing)
                {
                    _StartRadiusX = Entity.RadiusX;
                    _StartRadiusY = Entity.RadiusY;
                    _StartScaleX = Entity.ScaleX;
                    _StartScaleY = Entity.ScaleY;
                    _StartSkewAngle = Entity.SkewAngle;
                    _StartSkewAngleY = Entity.SkewAngleY;
                    _StartPosition = Entity.Body!.Position;
                    _StartRotation = Entity.Body!.Rotation;
                    _IsDragInitialized = false;

                    _StartLocalBox = _ComputeBaseBox();
                    _StartLocalBox.Get(out double minX, out double minY, out double maxX, out double maxY);
                    _StartGeoWidth = Math.Abs(maxX - minX);
                    _StartGeoHeight = Math.Abs(maxY - minY);
                    _StartGeoMinX = minX;
                    _StartGeoMinY = minY;
                    _RefreshSurfaceProjection();

                    // In rotate mode the box is the world-axis bounds of the four transformed
                    // corners, with an identity placement.
                    if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
                    {
                        Trsf bodyTrsf = Entity.Body!.GetTransformation();
                        Pnt[] localCorners = _GetLocalCorners();
                        Bnd_Box obbWorldBnd = new Bnd_Box();
                        foreach (var pt in localCorners)
                        {
                            obbWorldBnd.Add(pt.Transformed(bodyTrsf));
                        }
                        _ScaleAction.SetBoxState(obbWorldBnd, new Trsf(), 0, 0, true);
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
                // Runs on every exit, including the early returns for rotate and AABB layout, so
                // the guard is always released and the selection frame follows.
                _IsUpdatingActions = false;
                WorkspaceController?.RefreshThreeDTextSelectionFrame();
            }
        }

        /// <summary>
        /// Builds an oriented handle box from the current corners. Its X axis follows the baseline
        /// p00→p10, its height is the vertical edge's component perpendicular to that, and the
        /// remaining along-baseline component becomes skew. Example: baseline (10,0) and vertical
        /// edge (2,5) give width 10, height 5 and a skew of atan(2/5) radians.
        /// </summary>
        private void _UpdateActionsForOBB()
        {
            Pnt[] startPts = _GetLocalCorners();
            Pnt p00 = startPts[0];
            Pnt p10 = startPts[1];
            Pnt p01 = startPts[3];

            Vec baselineDirVec = new Vec(p00, p10);
            Vec verticalDirVec = new Vec(p00, p01);

            double width = baselineDirVec.Magnitude();
            Vec xDir = width > 1e-9 ? baselineDirVec.Multiplied(1.0 / width) : new Vec(1, 0, 0);
            Vec yDir = new Vec(-xDir.Y, xDir.X, 0); // perpendicular

            double rawH = verticalDirVec.Dot(xDir);
            double rawV = verticalDirVec.Dot(yDir);
            // A negative perpendicular component means the text is flipped vertically; the box
            // keeps a positive height, and a mirror in the pose carries the flip.
            bool vNeg = rawV < 0;
            double absV = Math.Abs(rawV);

            // Sizes are floored at 0.001, so the handle box never collapses and the skew division
            // below never divides by zero.
            double bW = Math.Max(width, 0.001);
            double bH = Math.Max(absV, 0.001);

            Bnd_Box localBnd = new Bnd_Box(Pnt.Origin, new Pnt(bW, bH, 0.1));

            var skewX = rawH / bH;

            // Local Pose Trsf
            Trsf localPoseTrsf = new Trsf();
            // Each Multiplied call puts the new step on the left, so the pose applies the mirror
            // across the ZOX plane first, then rotation to the baseline angle, then translation to
            // p00.
            if (vNeg) localPoseTrsf.SetMirror(Ax2.ZOX);
            double angle = Math.Atan2(xDir.Y, xDir.X);
            Trsf localXform = new Trsf();
            localXform.SetRotation(Ax1.OZ, angle);
            localPoseTrsf = localXform.Multiplied(localPoseTrsf);
            Trsf localTrans = new Trsf();
            localTrans.SetTranslation(p00.ToVec());
            localPoseTrsf = localTrans.Multiplied(localPoseTrsf);

            // The box pose is in body-local space, so the body transformation is applied on top of
            // it to place the box in the world.
            Trsf entityTrans = Entity.Body!.GetTransformation();
            Trsf boxEntityTrans = entityTrans.Multiplied(localPoseTrsf);

            _ScaleAction!.SetBoxState(localBnd, boxEntityTrans, Math.Atan(skewX), 0.0, true);
        }

        /// <summary>
        /// Lays out an axis-aligned handle box around the world bounds of the shape and stores
        /// those bounds as the AABB start data; a void result leaves the earlier start data and box
        /// as they were. The box has zero depth and sits at the world min corner.
        /// </summary>
        private void _UpdateActionsForAABB()
        {
            Bnd_Box worldBnd = new Bnd_Box();
            foreach (var lPt in _GetLocalCorners())
                worldBnd.Add(lPt.Transformed(Entity.Body!.GetTransformation()));

            if (worldBnd.IsVoid()) return;

            var min = worldBnd.CornerMin();
            var max = worldBnd.CornerMax();
            _StartAabbMin = min;
            _StartAabbMax = max;
            _StartAabbW = max.X - min.X;
            _StartAabbH = max.Y - min.Y;

            _ScaleAction!.SetBoxState(
                new Bnd_Box(Pnt.Origin, new Pnt(Math.Max(_StartAabbW, 0.001), Math.Max(_StartAabbH, 0.001), 0)),
                new Trsf(min.ToVec()), 0, 0, true
            );
        }

        /// <summary>
        /// Picks the hint for the current mode; rotate mode takes precedence over the box type.
        /// </summary>
        private void _UpdateHintMessage()
        {
            if (_ScaleAction == null) return;

            if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
                SetHintMessage(Strings.Hint_Rotate_Black_Tilt);
            else
            {
                if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
                    SetHintMessage(Strings.Hint_AABB_Scale_Green);
                else
                    SetHintMessage(Strings.Hint_OBB_Scale_Red);
            }
        }

        /// <summary>
        /// Setting _IsScaling first stops _UpdateActions from recapturing start values while this
        /// drag runs.
        /// </summary>
        private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            _IsScaling = true;

            if (_ScaleAction!.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
                _ProcessAABBScale(args);
            else
                _ProcessOBBScale(args);
        }

        /// <summary>
        /// Mode and box type both change the handle layout, so each change rebuilds the box, the
        /// hint and the view.
        /// </summary>
        private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode args)
        {
            _UpdateActions();
            _UpdateHintMessage();
            WorkspaceController.Invalidate(false, false);
        }

        private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType args)
        {
            _UpdateActions();
            _UpdateHintMessage();
            WorkspaceController.Invalidate(false, false);
        }

        /// <summary>
        /// Scales the start shape along its own baseline and vertical edges. The drag becomes a
        /// signed size change, optionally doubled for Shift and snapped for Control, then per-axis
        /// scale factors applied about an anchor on the start corners. The resulting corners are
        /// placed in the world through the start pose and passed to _ApplyWorldCorners, which turns
        /// them into preview scale, skew and position.
        /// </summary>
        private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
        {
            SetHintMessage(Strings.Hint_OBB_Mode_Snap);

            var startPts = _GetStartLocalCorners();
            var p00 = startPts[0];
            var p10 = startPts[1];
            var p01 = startPts[3];

            Vec baselineDirVec = new Vec(p00, p10);
            Vec verticalDirVec = new Vec(p00, p01);
            double startWidth = baselineDirVec.Magnitude();
            double startHeight = verticalDirVec.Magnitude();

            // The first event of a drag records which side the handle is on; flipping that side's
            // sign makes a drag of the same DeltaSum on either side change the size the same way.
            if (!_IsDragInitialized)
            {
                _IsDragInvertedX = args.Direction.X < 0;
                _IsDragInvertedY = args.Direction.Y < 0;
                _IsDragInitialized = true;
            }

            XY dragDelta = new XY(
                args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
                args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1)
            );

            // Proportional mode scales about the centre, so both sides move and the size changes
            // by twice the drag. The doubling comes before the grid snap below.
            bool isProp = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
            if (isProp)
            {
                dragDelta.Multiply(2.0);
            }

            // Control snaps the resulting size rather than the drag, then derives the drag back
            // from it, so the width and height follow the grid step, not the drag distance.
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                double gs = WorkspaceController.Workspace.GridStep;
                if (dragDelta.X != 0)
                {
                    double newW = startWidth + dragDelta.X;
                    newW = Maths.RoundToNearest(newW, gs);
                    dragDelta.X = newW - startWidth;
                }
                if (dragDelta.Y != 0)
                {
                    double newH = startHeight + dragDelta.Y;
                    newH = Maths.RoundToNearest(newH, gs);
                    dragDelta.Y = newH - startHeight;
                }
            }

            double newWidth = startWidth + dragDelta.X;
            double newHeight = startHeight + dragDelta.Y;

            // Sizes closer to zero than 0.001 are pushed to ±0.001, keeping their sign and
            // treating exactly zero as positive, so the shape can flip but never collapse.
            // Example: -0.0005 becomes -0.001.
            if (Math.Abs(newWidth) < 0.001) newWidth = 0.001 * Math.Sign(newWidth == 0 ? 1 : newWidth);
            if (Math.Abs(newHeight) < 0.001) newHeight = 0.001 * Math.Sign(newHeight == 0 ? 1 : newHeight);

            // Scale factors are relative to the start size; a negative value mirrors the shape
            // across the anchor.
            double scaleU = newWidth / startWidth;
            double scaleV = newHeight / startHeight;

            double anchorU = 0.0;
            double anchorV = 0.0;

            // Anchors are fractions along the baseline (U) and the vertical edge (V): 0 keeps the
            // min side fixed, 1 the far side, 0.5 the centre. A handle pulling in +X keeps U at 0;
            // a handle with no X direction scales about the middle.
            if (isProp)
            {
                anchorU = 0.5;
                anchorV = 0.5;
            }
            else
            {
                if (args.Direction.X > 0) anchorU = 0.0;
                else if (args.Direction.X < 0) anchorU = 1.0;
                else anchorU = 0.5;

                if (args.Direction.Y > 0) anchorV = 0.0;
                else if (args.Direction.Y < 0) anchorV = 1.0;
                else anchorV = 0.5;
            }

            // Compute new local corner points
            Pnt subP00 = p00.Translated(baselineDirVec.Multiplied(anchorU).Added(verticalDirVec.Multiplied(anchorV)));
            Pnt[] newPts = new Pnt[4];
            // subP00 is the anchor point on the start shape. The determinant of the two edge
            // vectors in XY is zero when they are parallel, and then the edges cannot serve as a
            // coordinate basis.
            double det = baselineDirVec.X * verticalDirVec.Y - baselineDirVec.Y * verticalDirVec.X;
            if (Math.Abs(det) < 1e-10)
            {
                // Fallback for degenerate directions
                var uDir = baselineDirVec.Normalized();
                var vDir = new Vec(-uDir.Y, uDir.X, 0);
                // In the degenerate case, coordinates are taken in an orthonormal frame built from
                // the baseline instead, so scaling still works along and across it.
                for (int k = 0; k < 4; k++)
                {
                    var diff = new Vec(subP00, startPts[k]);
                    double du = diff.Dot(uDir);
                    double dv = diff.Dot(vDir);
                    double scaledU = du * scaleU;
                    double scaledV = dv * scaleV;
                    newPts[k] = subP00.Translated(uDir.Multiplied(scaledU).Added(vDir.Multiplied(scaledV)));
                }
            }
            else
            {
                for (int k = 0; k < 4; k++)
                {
                    var diff = new Vec(subP00, startPts[k]);
                    // Cramer's rule writes each corner's offset from the anchor as m·baseline +
                    // n·vertical; scaling m and n separately stretches the skewed shape along its
                    // own edges while keeping the skew. Example: with the anchor at p00, corner
                    // p10 has m = 1 and n = 0, so it moves to scaleU·baseline.
                    double m = (diff.X * verticalDirVec.Y - diff.Y * verticalDirVec.X) / det;
                    double n = (baselineDirVec.X * diff.Y - baselineDirVec.Y * diff.X) / det;
                    var scaledDiff = baselineDirVec.Multiplied(m * scaleU).Added(verticalDirVec.Multiplied(n * scaleV));
                    newPts[k] = subP00.Translated(scaledDiff);
                }
            }

            // Apply world transformation
            Trsf externalTransform = new Trsf(_StartRotation, _StartPosition.ToVec());
            // Corners are placed in the world with the start rotation and position, not the live
            // body, since the body changes only when the drag finishes.
            Pnt[] worldPts = new Pnt[4];
            for (int j = 0; j < 4; j++)
            {
                worldPts[j] = newPts[j].Transformed(externalTransform);
            }

            // As a preview, this only fills the _Preview fields and the outline; the entity is
            // untouched until _ScaleAction_Finished.
            _ApplyWorldCorners(worldPts, isPreview: true);

            // Update the OBB actions boundaries dynamically, avoiding inverse rotation math adjustments
            if (_PreviewCorners != null)
                _UpdateActionsForOBBWithPreviewCorners(_PreviewCorners);
            else
                _UpdateActionsForOBB();

            // The HUD shows absolute sizes, so a flipped shape still reads positive.
            _UpdateHudForOBB(Math.Abs(newWidth), Math.Abs(newHeight));
        }

        /// <summary>
        /// World-space twin of _UpdateActionsForOBB, with the same axis, height, mirror and skew
        /// derivation. The corners are already in the world, so no body transformation is added,
        /// and the box is set with SetBoxStateDuringDrag.
        /// </summary>
        private void _UpdateActionsForOBBWithPreviewCorners(Pnt[] worldCorners)
        {
            var p00 = worldCorners[0];
            var p10 = worldCorners[1];
            var p01 = worldCorners[3];

            Vec baselineDirVec = new Vec(p00, p10);
            Vec verticalDirVec = new Vec(p00, p01);

            double width = baselineDirVec.Magnitude();
            Vec xDir = width > 1e-9 ? baselineDirVec.Multiplied(1.0 / width) : new Vec(1, 0, 0);
            Vec yDir = new Vec(-xDir.Y, xDir.X, 0); // perpendicular in XY plane

            double rawH = verticalDirVec.Dot(xDir);
            double rawV = verticalDirVec.Dot(yDir);
            bool vNeg = rawV < 0;
            double absV = Math.Abs(rawV);

            double bW = Math.Max(width, 0.001);
            double bH = Math.Max(absV, 0.001);
            Bnd_Box localBnd = new Bnd_Box(Pnt.Origin, new Pnt(bW, bH, 0.1));

            var skewX = rawH / bH;

            Trsf localPoseTrsf = new Trsf();
            if (vNeg) localPoseTrsf.SetMirror(Ax2.ZOX);
            double angle = Math.Atan2(xDir.Y, xDir.X);
            Trsf localXform = new Trsf();
            localXform.SetRotation(Ax1.OZ, angle);
            localPoseTrsf = localXform.Multiplied(localPoseTrsf);
            Trsf localTrans = new Trsf();
            localTrans.SetTranslation(p00.ToVec());
            localPoseTrsf = localTrans.Multiplied(localPoseTrsf);

            _ScaleAction!.SetBoxStateDuringDrag(localBnd, localPoseTrsf, Math.Atan(skewX), 0.0);
        }

        private void _UpdateHudForOBB(double w, double h)
        {
            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue($"W: {w:F2}, H: {h:F2}");
        }

        /// <summary>
        /// Scales the shape's world bounds along world X and Y, about a fixed side or, with Shift,
        /// the centre. It then derives the new body scale, skew and position from what that scaling
        /// does to the body's axes.
        /// </summary>
        private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
        {
            SetHintMessage(Strings.Hint_AABB_Mode_Flip);
            if (!_IsDragInitialized)
            {
                _IsDragInvertedX = args.Direction.X < 0;
                _IsDragInvertedY = args.Direction.Y < 0;
                _IsDragInitialized = true;
            }

            XY dragDelta = new XY(
                args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
                args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1)
            );

            bool isProp = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
            if (isProp)
            {
                dragDelta.Multiply(2.0);
            }

            // Unlike OBB mode, Control snaps the size as a magnitude and keeps its sign.
            double newWidth = _StartAabbW + dragDelta.X;
            double newHeight = _StartAabbH + dragDelta.Y;

            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                newWidth = _SnapSignedValue(newWidth, WorkspaceController.Workspace.GridStep);
                newHeight = _SnapSignedValue(newHeight, WorkspaceController.Workspace.GridStep);
            }

            if (Math.Abs(newWidth) < 0.001) newWidth = 0.001 * Math.Sign(newWidth == 0 ? 1 : newWidth);
            if (Math.Abs(newHeight) < 0.001) newHeight = 0.001 * Math.Sign(newHeight == 0 ? 1 : newHeight);

            // The start size is floored at 1e-9 to avoid division by zero on a flat shape.
            // Example: a start width of 10 and a new width of 12 give scaleX 1.2.
            double scaleX = newWidth / Math.Max(_StartAabbW, 1e-9);
            double scaleY = newHeight / Math.Max(_StartAabbH, 1e-9);

            // The fixed side is opposite the dragged handle: a handle on the min side keeps the
            // max edge, and otherwise the min edge stays.
            double anchorX = _IsDragInvertedX ? _StartAabbMax.X : _StartAabbMin.X;
            double anchorY = _IsDragInvertedY ? _StartAabbMax.Y : _StartAabbMin.Y;

            if (isProp)
            {
                anchorX = (_StartAabbMin.X + _StartAabbMax.X) / 2.0;
                anchorY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0;
            }

            // The body's scale and skew matrix has the columns (sx, tan skewY) for its X axis and
            // (tan skewX, sy) for its Y axis. These, the body origin and the base min corner are
            // taken into the world with the start pose, scaled there about the anchor, and read
            // back.
            double startSx = _StartScaleX;
            double startSy = _StartScaleY;
            double startSkewX = Math.Tan(_StartSkewAngle.ToRad());
            double startSkewY = Math.Tan(_StartSkewAngleY.ToRad());

            _StartLocalBox.Get(out double minX, out double minY, out _, out _);
            double baseMinX = minX;
            double baseMinY = minY;

            var bodyOriginShift = new Pnt(baseMinX, baseMinY, 0);
            var bodyOriginVal = new Pnt(0, 0, 0);
            var bodySxVal = new Pnt(startSx, startSkewY, 0);
            var bodySkxVal = new Pnt(startSkewX, startSy, 0);

            var pMatrix = new Trsf(_StartRotation, _StartPosition.ToVec());

            Pnt pNewBodyOriginWorld = bodyOriginShift.Transformed(pMatrix);
            bodyOriginVal.Transform(pMatrix);
            bodySxVal.Transform(pMatrix);
            bodySkxVal.Transform(pMatrix);

            void applyScalePoint(ref Pnt p)
            {
                p.X = anchorX + (p.X - anchorX) * scaleX;
                p.Y = anchorY + (p.Y - anchorY) * scaleY;
            }

            applyScalePoint(ref pNewBodyOriginWorld);
            applyScalePoint(ref bodyOriginVal);
            applyScalePoint(ref bodySxVal);
            applyScalePoint(ref bodySkxVal);

            // The new position puts the scaled world image of the base min corner where the
            // rotated min-corner offset expects it: position = scaled corner − rotation·(minX,
            // minY).
            Pnt pOriginWorldBase = bodyOriginShift.Transformed(new Trsf(_StartRotation, Vec.Zero));
            Pnt worldOffset = new Pnt(
                pNewBodyOriginWorld.X - pOriginWorldBase.X,
                pNewBodyOriginWorld.Y - pOriginWorldBase.Y,
                pNewBodyOriginWorld.Z - pOriginWorldBase.Z
            );

            // Differences from the scaled origin remove the translation and leave the scaled axis
            // images; undoing the start rotation returns those images to the body frame.
            Vec vSx = new Vec(bodyOriginVal, bodySxVal);
            Vec vSkx = new Vec(bodyOriginVal, bodySkxVal);

            // Transform back to pure rotation space (inverse of _StartRotation)
            Trsf invRotM = new Trsf(_StartRotation, Vec.Zero).Inverted();
            vSx.Transform(invRotM);
            vSkx.Transform(invRotM);

            // The X-axis image yields scaleX and the skew Y tangent, and the Y-axis image yields
            // scaleY and the skew X tangent; both tangents are converted to degrees, the unit the
            // entity stores.
            _PreviewBodyPosition = worldOffset;
            _PreviewScaleX = vSx.X;
            _PreviewScaleY = vSkx.Y;
            _PreviewSkewAngle = Math.Atan(vSkx.X).ToDeg();
            _PreviewSkewAngleY = Math.Atan(vSx.Y).ToDeg();

            // Generate preview corners (AABB aligned with local bounds)
            Vec totalDragDelta = new Vec(0, 0, 0);
            // The preview box min moves only when the far side or the centre is anchored. Example:
            // start min X 0, width 10, min-side handle dragged to width 12 moves min to -2 and
            // keeps max at 10. With Shift, a drag of 2 doubles to width 14, and the shift of -4 is
            // halved to -2, so the centre at 5 stays.
            if (dragDelta.X != 0 && (_IsDragInvertedX || isProp)) totalDragDelta.X -= newWidth - _StartAabbW;
            if (dragDelta.Y != 0 && (_IsDragInvertedY || isProp)) totalDragDelta.Y -= newHeight - _StartAabbH;
            if (isProp) totalDragDelta.Scale(0.5);

            double absW = Math.Max(Math.Abs(newWidth), 0.001);
            double absH = Math.Max(Math.Abs(newHeight), 0.001);

            Pnt newAabbMin = _StartAabbMin.Translated(totalDragDelta);
            // A negative size means the box was flipped past its anchor; moving min by that size
            // and using absolute sizes keeps the drawn box normalised. Example: width -3 from min
            // 0 gives a box from -3 to 0.
            if (newWidth < 0) newAabbMin.X += newWidth;
            if (newHeight < 0) newAabbMin.Y += newHeight;

            Pnt[] previewPoints = new Pnt[4];
            previewPoints[0] = newAabbMin;
            previewPoints[1] = new Pnt(newAabbMin.X + absW, newAabbMin.Y, 0);
            previewPoints[2] = new Pnt(newAabbMin.X + absW, newAabbMin.Y + absH, 0);
            previewPoints[3] = new Pnt(newAabbMin.X, newAabbMin.Y + absH, 0);
            _PreviewCorners = previewPoints;

            _EnsurePreviewLines();
            _UpdatePreviewLines(previewPoints);

            // Only the handle box moves during the drag; the start data it is measured from stays
            // fixed.
            _ScaleAction!.SetBoxStateDuringDrag(new Bnd_Box(Pnt.Origin, new Pnt(absW, absH, 0)), new Trsf(newAabbMin.ToVec()), 0, 0);

            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue($"Scale: {scaleX:F2} x {scaleY:F2}");
        }

        /// <summary>
        /// Writes the preview to the entity through _CommitPreviewTransform and clears the preview
        /// before committing. The commit happens only when the drag sum is non-zero. _UpdateActions
        /// then recaptures start values from the updated entity, because _IsScaling is already
        /// false.
        /// </summary>
        private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            _IsScaling = false;

            _CommitPreviewTransform(() =>
            {
                if (_PreviewBodyPosition.HasValue)
                {
                    Entity.Body!.Position = _PreviewBodyPosition.Value;
                }
                // Zero in both fields means the preview never produced a scale, so scale and skew
                // are left as they were.
                if (_PreviewScaleX != 0 || _PreviewScaleY != 0)
                {
                    Entity.ScaleX = _PreviewScaleX;
                    Entity.ScaleY = _PreviewScaleY;
                }
                if (_PreviewSkewAngle != 0 || _PreviewSkewAngleY != 0)
                {
                    Entity.SkewAngle = _PreviewSkewAngle;
                    Entity.SkewAngleY = _PreviewSkewAngleY;
                }
            });
            _RemovePreviewLines();
            _ResetPreviewState();

            if (!args.DeltaSum.IsEqual(0, double.Epsilon))
                CommitChanges();

            _UpdateHintMessage();
            _UpdateActions();
        }

        /// <summary>
        /// Previews a translation of the start pose: the start corners are placed at the moved
        /// position. In AABB mode the handle box follows by the same delta, and in OBB mode it is
        /// rebuilt from the moved corners.
        /// </summary>
        private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            _IsMoving = true;
            SetHintMessage(Strings.Hint_DragInsideBBox_Move);

            Vec delta = args.DeltaSum;

            // Control snaps the target position, not the delta. Example: start X 3.2 and delta 5.1
            // give a target of 8.3; if that snaps to 8, the delta becomes 4.8.
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                double startX = _StartPosition.X;
                double startY = _StartPosition.Y;
                double targetX = startX + delta.X;
                double targetY = startY + delta.Y;

                double snappedX = Maths.RoundToNearest(targetX, WorkspaceController.Workspace.GridStep);
                double snappedY = Maths.RoundToNearest(targetY, WorkspaceController.Workspace.GridStep);

                delta = new Vec(snappedX - startX, snappedY - startY, 0);
            }

            // The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
            Vec moveDeltaLocal = delta;

            Pnt newBodyPos = _StartPosition.Translated(moveDeltaLocal);
            _PreviewBodyPosition = newBodyPos;

            // Compute preview corners
            var startPts = _GetStartLocalCorners();
            Trsf rotAndMove = new Trsf(_StartRotation, newBodyPos.ToVec());
            Pnt[] previewPts = new Pnt[4];
            for (int k = 0; k < 4; k++)
            {
                previewPts[k] = startPts[k].Transformed(rotAndMove);
            }
            _PreviewCorners = previewPts;

            _EnsurePreviewLines();
            _UpdatePreviewLines(previewPts);

            if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                Pnt newAabbMin = _StartAabbMin.Translated(moveDeltaLocal);
                _ScaleAction.SetTransformationDuringDrag(new Trsf(newAabbMin.ToVec()));
            }
            else
            {
                // For OBB, update the actions box without modifying Body.Position
                _UpdateActionsForOBBWithPreviewCorners(previewPts);
            }
        }

        /// <summary>
        /// The move is committed only when its sum is not equal to zero within the 1e-10
        /// tolerances; the preview is cleared either way.
        /// </summary>
        private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            _IsMoving = false;

            if (_PreviewBodyPosition.HasValue)
            {
                _CommitPreviewTransform(() => Entity.Body!.Position = _PreviewBodyPosition.Value);
            }
            _RemovePreviewLines();
            _ResetPreviewState();

            const double floateps = 1e-10;
            if (!args.DeltaSum.IsEqual(Vec.Zero, floateps, floateps))
                CommitChanges();

            _UpdateActions();
        }

        /// <summary>
        /// Previews a turn about the Z axis through the action's rotation center. The start
        /// position orbits that center and the start rotation is pre-multiplied by the same turn,
        /// so the shape turns around the center rather than its own origin.
        /// </summary>
        private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            if (!_IsRotating)
            {
                _IsRotating = true;
            }

            double newAngleDelta = args.DeltaSum;

            // Shift snaps to 15° steps. Example: 22° is 1.47 steps, which rounds to 1, giving 15°.
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
            {
                double snapStep = 15.0.ToRad();
                newAngleDelta = Math.Round(newAngleDelta / snapStep) * snapStep;
            }

            Pnt orbitCenter = args.RotationCenter;
            Trsf orbitTrsf = new Trsf();
            orbitTrsf.SetRotation(new Ax1(orbitCenter, Dir.DZ), newAngleDelta);

            Pnt newBodyPos = _StartPosition.Transformed(orbitTrsf);
            Quaternion newBodyRot = new Quaternion(Dir.DZ.ToVec(), newAngleDelta).Multiplied(_StartRotation);

            _PreviewBodyPosition = newBodyPos;
            _PreviewBodyRotation = newBodyRot;

            // Compute preview corners
            var startPts = _GetStartLocalCorners();
            Trsf rotAndMove = new Trsf(newBodyRot, newBodyPos.ToVec());
            Pnt[] previewPts = new Pnt[4];
            for (int k = 0; k < 4; k++)
            {
                previewPts[k] = startPts[k].Transformed(rotAndMove);
            }
            _PreviewCorners = previewPts;

            _EnsurePreviewLines();
            _UpdatePreviewLines(previewPts);

            var localRotatedBox = new Bnd_Box();
            foreach (var p in previewPts)
            {
                localRotatedBox.Add(p);
            }
            // With a projection, the orbit transform also goes to the action through
            // UpdateSurfaceRotationPreview, since no outlines are drawn in that case.
            if (_SurfaceProjection != null) _ScaleAction!.UpdateSurfaceRotationPreview(orbitTrsf);

            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue($"Rotation: {(newAngleDelta * 180.0 / Math.PI):F1}°");
        }

        /// <summary>
        /// Applies the orbited position and rotation, then commits only for a turn beyond 1e-10
        /// radians.
        /// </summary>
        private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            _IsRotating = false;

            _CommitPreviewTransform(() =>
            {
                if (_PreviewBodyPosition.HasValue)
                {
                    Entity.Body!.Position = _PreviewBodyPosition.Value;
                }
                if (_PreviewBodyRotation.HasValue)
                {
                    Entity.Body!.Rotation = _PreviewBodyRotation.Value;
                }
            });

            _RemovePreviewLines();
            _ResetPreviewState();

            if (!args.DeltaSum.IsEqual(0.0, 1e-10))
                CommitChanges();

            _UpdateActions();
        }

        /// <summary>
        /// Shears the world corners captured at skew start about an edge of their bounds. It
        /// returns while the radii are equal, matching the disabled skew handles.
        /// </summary>
        private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            if (Entity.EqualRadius) return;

            // The first event of a skew drag records the handle, the world corners and their
            // bounds, and refreshes the start pose and skew from the entity, because
            // _ApplyWorldCorners measures against them.
            if (!_IsSkewing)
            {
                _IsSkewing = true;
                _SkewHandleIndex = args.HandleIndex;

                if (_StartCorners == null || _StartCorners.Length == 0)
                {
                    var bodyTrsf = Entity.Body!.GetTransformation();
                    var localPts = _GetLocalCorners();
                    _StartCorners = new Pnt[localPts.Length];
                    _StartBox = new Bnd_Box();
                    for (int i = 0; i < localPts.Length; i++)
                    {
                        _StartCorners[i] = localPts[i].Transformed(bodyTrsf);
                        _StartBox.Add(_StartCorners[i]);
                    }
                    _StartPosition = Entity.Body!.Position;
                    _StartRotation = Entity.Body!.Rotation;
                    _StartSkewAngle = Entity.SkewAngle;
                    _StartSkewAngleY = Entity.SkewAngleY;
                }

                // Edge lines for the skewed outline are created only when there is no projection,
                // so _SkewObbLines may stay null below.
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

            if (_StartCorners == null || _StartCorners.Length == 0) return;

            double angle = args.DeltaSum;
            // Shift snaps the angle to 5° steps; the angle is in radians.
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
            {
                double snapStep = 5.0.ToRad();
                angle = Math.Round(angle / snapStep) * snapStep;
            }

            if (args.HandleIndex == 5 || args.HandleIndex == 6)
            {
                angle = -angle;
            }

            _CurrentSkewAngle = angle;

            // Calculate new corners
            var p00 = _StartBox.CornerMin();
            var p11 = _StartBox.CornerMax();

            // Each handle keeps one side of the start bounds fixed and shifts points by their
            // distance from it times tan(angle). Example for handle 4: points on the max-Y line
            // stay put, and with a height of 10 and an angle of 0.1 rad the min-Y corners move
            // about 1.003 in X. Handles 5 and 7 shift Y by distance in X instead, other indices
            // leave the corners unchanged, and Z is dropped to 0.
            double t = Math.Tan(angle);
            var newPts = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                var pt = _StartCorners[i];
                double x = pt.X;
                double y = pt.Y;

                switch (args.HandleIndex)
                {
                    case 4: // North Midpoint (Top Edge)
                        x = pt.X + (p11.Y - pt.Y) * t;
                        break;
                    case 5: // East Midpoint (Right Edge)
                        y = pt.Y + (p11.X - pt.X) * t;
                        break;
                    case 6: // South Midpoint (Bottom Edge)
                        x = pt.X + (pt.Y - p00.Y) * t;
                        break;
                    case 7: // West Midpoint (Left Edge)
                        y = pt.Y + (pt.X - p00.X) * t;
                        break;
                }
                newPts[i] = new Pnt(x, y, 0);
            }

            // Update the 4 edge lines
            if (_SkewObbLines != null)
            {
                _SkewObbLines[0].Set(newPts[0], newPts[1]);
                _SkewObbLines[1].Set(newPts[1], newPts[2]);
                _SkewObbLines[2].Set(newPts[2], newPts[3]);
                _SkewObbLines[3].Set(newPts[3], newPts[0]);
            }

            // The sheared world corners become the preview scale, skew and position; the handle
            // box is then reset to their world bounds.
            _ApplyWorldCorners(newPts, isPreview: true);

            var bounds = new Bnd_Box();
            foreach (var p in newPts)
            {
                bounds.Add(p);
            }
            _ScaleAction!.SetBoxState(bounds, new Trsf(), 0, 0, true);

            double deg = angle * 180.0 / Math.PI;

            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue($"Skew: {deg:F1}°");
        }

        /// <summary>
        /// Writes the preview like _ScaleAction_Finished, but skew is written whenever scale is, so
        /// a skew dragged back to zero still reaches the entity. It then clears all skew state,
        /// including the captured corners, so the next skew drag recaptures them.
        /// </summary>
        private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            if (_SkewObbLines != null)
            {
                foreach (var line in _SkewObbLines)
                    if (line != null) Remove(line);
                _SkewObbLines = null;
            }

            _CommitPreviewTransform(() =>
            {
                if (_PreviewBodyPosition.HasValue)
                {
                    Entity.Body!.Position = _PreviewBodyPosition.Value;
                }
                if (_PreviewScaleX != 0 || _PreviewScaleY != 0)
                {
                    Entity.ScaleX = _PreviewScaleX;
                    Entity.ScaleY = _PreviewScaleY;
                }
                if (_PreviewSkewAngle != 0 || _PreviewSkewAngleY != 0 || _PreviewScaleX != 0 || _PreviewScaleY != 0)
                {
                    Entity.SkewAngle = _PreviewSkewAngle;
                    Entity.SkewAngleY = _PreviewSkewAngleY;
                }
            });
            _RemovePreviewLines();
            _ResetPreviewState();

            if (!args.DeltaSum.IsEqual(0, 1e-10))
                CommitChanges();

            _IsSkewing = false;
            _CurrentSkewAngle = 0.0;
            _SkewHandleIndex = -1;
            _StartCorners = null;
            _StartBox = null!;
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);
            RemoveHintMessage();
            _UpdateHintMessage();
            _UpdateActions();
        }

        /// <summary>
        /// Inverts the start pose on four world corners and reads scale and skew from the edges 0→1
        /// and 0→3, undoing _TransformToBodyLocal. Example: a 10×5 base with edges (20,0) and (5,5)
        /// gives scaleX 2, scaleY 1, SkewAngle 45° and SkewAngleY 0°.
        /// </summary>
        private void _ApplyWorldCorners(Pnt[] worldCorners, bool isPreview = false)
        {
            // 1. Convert World coordinates back to local axis-aligned frame
            var externalTransform = new Trsf(_StartRotation, Vec.Zero).Inverted();
            var newPts = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                // Translation is undone before rotation, the reverse of the order in which the
                // start pose applies them.
                newPts[i] = worldCorners[i]
                            .Translated(_StartPosition.ToVec().Reversed())
                            .Transformed(externalTransform);
            }

            Vec vX = new Vec(newPts[0], newPts[1]);
            Vec vY = new Vec(newPts[0], newPts[3]);

            // 2. Compute new scale and skew
            _StartLocalBox.Get(out double minX, out double minY, out double maxX, out double maxY);
            // Floored at 1e-9, so a flat base box does not cause a division by zero.
            double baseW = Math.Max(maxX - minX, 1e-9);
            double baseH = Math.Max(maxY - minY, 1e-9);

            // The baseline edge's Y slope is the Y skew tangent and the vertical edge's X slope is
            // the X skew tangent, which is why the names cross over when they are assigned below.
            double newSx = vX.X / baseW;
            double newSy = vY.Y / baseH;
            double newSkewX = vX.Y / baseW;
            double newSkewY = vY.X / baseH;

            // 3. Compute new body world position
            var bodyOriginShift = new Pnt(minX, minY, 0);
            // Corner 0 is the image of the base min corner, which _TransformToBodyLocal never
            // scales or skews, so the body position is corner 0 minus the rotated (minX, minY).
            var bodyBoxWorldOrigin = bodyOriginShift.Transformed(new Trsf(_StartRotation, Vec.Zero));
            var p = worldCorners[0].Translated(bodyBoxWorldOrigin.ToVec().Reversed());

            // Preview mode only fills the pending fields and outlines; the other branch writes to
            // the entity directly.
            if (isPreview)
            {
                _PreviewBodyPosition = p;
                _PreviewScaleX = newSx;
                _PreviewScaleY = newSy;
                _PreviewSkewAngle = Math.Atan(newSkewY).ToDeg();
                _PreviewSkewAngleY = Math.Atan(newSkewX).ToDeg();
                _PreviewCorners = worldCorners;

                _EnsurePreviewLines();
                _UpdatePreviewLines(worldCorners);
            }
            else
            {
                Entity.Body!.Position = p;
                Entity.ScaleX = newSx;
                Entity.ScaleY = newSy;
                Entity.SkewAngle = Math.Atan(newSkewY).ToDeg();
                Entity.SkewAngleY = Math.Atan(newSkewX).ToDeg();
            }
        }

        /// <summary>
        /// Snaps the magnitude and restores the sign, so a flipped size snaps like its mirror
        /// image: -3.3 and 3.3 give results of equal size and opposite sign.
        /// </summary>
        private double _SnapSignedValue(double value, double gridStep)
        {
            double snappedAbs = Maths.RoundToNearest(Math.Abs(value), gridStep);
            return snappedAbs * (value < 0 ? -1.0 : 1.0);
        }
    }
}
