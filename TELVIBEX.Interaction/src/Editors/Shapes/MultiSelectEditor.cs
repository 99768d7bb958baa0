/*
 * Edits a selection of 2D bodies as one group through a single box gizmo that moves, scales,
 * rotates and skews them together. Unless HandlesOnly is set, it also opens shared engraving,
 * delay and 3D property panels for the engravable shapes. OnStart collects the bodies,
 * OnToolsStart wires the BoxScaleLiveAction events and OnToolsStop unwires them. Each drag runs
 * the same cycle: the first preview sets a busy flag and snapshots every body's position and
 * rotation plus the group's world bounds. Later previews draw outlines and resize the gizmo from
 * that snapshot, and the finished event writes all bodies, commits one undo step, clears the flag
 * and re-snapshots.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// Editor dealing with multi-selections.
    /// Displays a single global bounding box to move, scale, rotate and skew all selected shapes together,
    /// and shows the engraving property panels for all selected shapes at once.
    /// </summary>
    public sealed class MultiSelectEditor : Editor
    {
        /// <summary>
        /// The live gizmo action, created in OnToolsStart and set back to null in OnToolsStop, so
        /// _UpdateGizmo and OnToolsStop treat null as no active tools.
        /// </summary>
        private BoxScaleLiveAction? _ScaleAction;
        /// <summary>
        /// Four blue outline segments shared by the move, rotate and scale previews; created lazily
        /// by _EnsurePreviewLines and removed when a drag finishes.
        /// </summary>
        private HintLine[]? _PreviewLines;
        /// <summary>
        /// Only bodies whose shape is a Shape2D; every per-body start array below is indexed in the
        /// same order as this list.
        /// </summary>
        private List<TELVIBEX.Core.Topology.Body> _Bodies = new();
        /// <summary>
        /// Single slot for the live angle or size label; handlers create it on demand, and every
        /// finish handler and OnToolsStop removes it and resets the slot to null.
        /// </summary>
        private LabelHudElement?[] _HudElements = new LabelHudElement?[1];
        /// <summary>
        /// Snapshot of each body's position and rotation taken by _CaptureStartState; finish
        /// handlers compute new values from these, not from the bodies' current state.
        /// </summary>
        private Pnt[] _StartPositions = Array.Empty<Pnt>();
        private Quaternion[] _StartRotations = Array.Empty<Quaternion>();
        /// <summary>
        /// World-space axis-aligned bounds of the whole selection at the last snapshot; every gizmo
        /// box and preview outline is derived from these two corners.
        /// </summary>
        private Pnt _StartAabbMin;
        private Pnt _StartAabbMax;
        /// <summary>
        /// Busy flags, one per drag kind; while any is set, _Shape_ShapeChanged and
        /// _Body_PropertyChanged ignore changes, so the snapshot stays fixed for the whole drag.
        /// </summary>
        private bool _IsMoving = false;
        private bool _IsRotating = false;
        private bool _IsScaling = false;
        private bool _IsSkewing = false;
        /// <summary>
        /// Rotation pivot in world space, fixed at the first rotate preview so every later preview
        /// and the final apply turn about the same point.
        /// </summary>
        private Pnt _StartWorldRotationCenter;
        /// <summary>
        /// Angle of the last rotate preview after Shift snapping; RotateFinished applies this
        /// instead of the raw event angle.
        /// </summary>
        private double _LastRotateAngle;
        // Diagnostic counters for per-instance micro-timing of _CaptureStartState
        private static int _CaptureCallCount;
        private long _DbgBrepMs, _DbgSampleMs;
        /// <summary>
        /// Signed width and height of the last scale preview after the minimum-size clamp;
        /// _ScaleAction_Finished derives its scale factors from them.
        /// </summary>
        private double _LastPreviewNewW, _LastPreviewNewH;
        /// <summary>
        /// Copy of the snapshot bounds taken when scaling starts; the anchor and the previewed
        /// edges are computed from it throughout the drag.
        /// </summary>
        private Pnt _OrigStartAabbMin;
        private Pnt _OrigStartAabbMax;
        /// <summary>
        /// Group width and height at scale start; a value at or below 0.001 makes the matching
        /// scale factor 1.
        /// </summary>
        private double _StartWidth;
        private double _StartHeight;
        /// <summary>
        /// Set on the first scale preview of a drag from the sign of the handle direction; the
        /// inversion flags then stay fixed for that drag and choose which edge is the anchor.
        /// </summary>
        private bool _IsDragInitialized = false;
        private bool _IsDragInvertedX = false;
        private bool _IsDragInvertedY = false;
        /// <summary>
        /// The four snapshot corners in the order min, (maxX, minY), max, (minX, maxY), and their
        /// bounds, captured at the first skew preview as the unsheared reference.
        /// </summary>
        private Pnt[]? _StartSkewCorners;
        private Bnd_Box? _StartSkewBox;
        /// <summary>
        /// Outline lines for the skew preview, kept apart from _PreviewLines and removed in
        /// SkewFinished.
        /// </summary>
        private HintLine[]? _SkewObbLines;
        /// <summary>
        /// The angle after Shift snapping and handle sign compensation, and the handle index, both
        /// from the last skew preview; SkewFinished applies these.
        /// </summary>
        private double _CurrentSkewAngle;
        private int _LastSkewHandleIndex;
        /// <summary>
        /// When set, OnStart collects the bodies but creates no property panels, leaving only the
        /// gizmo.
        /// </summary>
        internal bool HandlesOnly { get; init; }
        protected override void OnStart()
        {
            // Non-body entities and bodies with non-2D shapes are dropped; a null Entities gives
            // an empty list, which later makes OnToolsStart return without creating a gizmo.
            _Bodies = Entities?.OfType<TELVIBEX.Core.Topology.Body>()
                .Where(b => b.Shape is Shape2D)
                .ToList() ?? new List<TELVIBEX.Core.Topology.Body>();

            if (HandlesOnly)
                return;

            // Panels cover only engravable shapes; the first becomes the panel target and the rest
            // go in as additional targets, so edits apply to all of them. With none, no panel is
            // created.
            var shapes = _Bodies.Select(body => body.Shape).Where(shape => shape is IEngravable).ToList();
            if (shapes.Count == 0) return;

            var target = shapes[0];
            var additionalTargets = shapes.GetRange(1, shapes.Count - 1);
            // Headers are passed only when the target shape belongs to the first selected body,
            // that is when the first body is itself engravable; otherwise null is passed.
            bool isPrimary = target.Body == _Bodies[0];

            var engravingPage = CreateDeferredPanel<ObjectEngravingPropertyPanel>(
                target,
                131077,
                isPrimary ? Tr.T("ObjEng_Header") : null,
                panel => panel.SetAdditionalTargets(additionalTargets));

            CreateDeferredPanel<ObjectDelayParametersPropertyPanel>(
                target,
                131080,
                isPrimary ? Tr.T("ObjDelay_Header") : null,
                panel =>
                {
                    // The delay panel's setup first ensures the engraving panel is initialized, so
                    // the engraving panel's setup has run before this panel receives its targets.
                    engravingPage?.EnsureInitialized();
                    panel.SetAdditionalTargets(additionalTargets);
                });

            // The 3D panel takes its additional targets as a list of IEngravable, so the shape
            // list is cast before it is passed.
            CreateDeferredPanel<ObjectThreeDParametersPropertyPanel>(
                target,
                131082,
                isPrimary ? TELVIBEX.Resources.Localization.Strings.EngP_Tab3D : null,
                panel => panel.SetAdditionalTargets(additionalTargets.OfType<IEngravable>().ToList()));
        }

        protected override void OnToolsStart()
        {
            // With no 2D bodies, no handlers are attached and no action is created; OnToolsStop
            // then only finds a null action to skip.
            if (_Bodies.Count == 0)
                return;

            // Outside a drag, these subscriptions re-snapshot the bounds whenever a selected shape
            // or body changes, keeping the gizmo on the selection.
            Shape.ShapeChanged += _Shape_ShapeChanged;
            _Bodies.ForEach(body => body.PropertyChanged += _Body_PropertyChanged);

            // Pass first body as template
            _ScaleAction = new BoxScaleLiveAction(
                true,
                _Bodies[0]);

            // Every handler attached here is detached in OnToolsStop; each preview and finished
            // pair drives one of the move, scale, rotate and skew cycles.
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

            // The action must exist before _CaptureStartState and _UpdateGizmo run, because
            // _UpdateGizmo returns at once while _ScaleAction is null.
            StartAction(_ScaleAction);

            _CaptureStartState();
            _UpdateGizmo();
        }

        protected override void OnToolsStop()
        {
            // Mirrors OnToolsStart; busy flags, preview lines and the HUD label are also cleared,
            // so a drag cut short here leaves no state behind for a later start.
            Shape.ShapeChanged -= _Shape_ShapeChanged;
            _Bodies?.ForEach(body => body.PropertyChanged -= _Body_PropertyChanged);

            _RemovePreviewLines();
            _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);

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
                // Handlers are detached before Stop, so any event raised while stopping is not
                // handled by this editor.
                _ScaleAction.Stop();
                _ScaleAction = null;
            }
        }

        /// <summary>
        /// Ignores shapes outside the selection and any change while a drag runs, so a drag's own
        /// writes do not replace its snapshot.
        /// </summary>
        private void _Shape_ShapeChanged(Shape shape)
        {
            if (_IsScaling || _IsMoving || _IsRotating || _IsSkewing) return;
            if (_Bodies.Any(b => b.Shape == shape))
            {
                _CaptureStartState();
                _UpdateGizmo();
            }
        }

        private void _Body_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_IsScaling || _IsMoving || _IsRotating || _IsSkewing) return;
            // A null or empty property name counts as a full change; only position, rotation and
            // shape changes can move the group bounds, so other properties leave the gizmo alone.
            if (sender is TELVIBEX.Core.Topology.Body body && _Bodies != null && _Bodies.Contains(body))
            {
                if (string.IsNullOrEmpty(e.PropertyName) ||
                    e.PropertyName == "Position" ||
                    e.PropertyName == "Rotation" ||
                    e.PropertyName == "Shape" ||
                    e.PropertyName == "RootShape")
                {
                    _CaptureStartState();
                    _UpdateGizmo();
                }
            }
        }

        /// <summary>
        /// Wraps _CaptureStartStateCore with timing counters; the per-call B-Rep and sampling times
        /// are reset here and summed by the core method.
        /// </summary>
        private void _CaptureStartState()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            _CaptureCallCount++;
            _DbgBrepMs = 0;
            _DbgSampleMs = 0;
            try { _CaptureStartStateCore(); }
            finally { sw.Stop(); _ = sw.ElapsedMilliseconds; }
        }

        /// <summary>
        /// Rebuilds the per-body start arrays and the group's world bounds. Each body adds either
        /// its lightweight world corners, the four corners of its transformed B-Rep samples, or a
        /// fallback at its position. A lone non-point body with no B-Rep therefore gives a
        /// zero-size box.
        /// </summary>
        private void _CaptureStartStateCore()
        {
            int n = _Bodies.Count;
            _StartPositions = new Pnt[n];
            _StartRotations = new Quaternion[n];

            // Are all selected bodies plain Point2D (no dimensions)?
            // Point2D has no width/height, so a zero-bbox would produce degenerate handle
            // positions. We expand its bbox around its position instead.
            bool allPoints = n > 0 && _Bodies.All(b => b.Shape is Point2D);

            // Half-size of the box drawn around an all-point selection: three pixels in world
            // units, at least 0.01, and 0.03 without an active view. Example: a pixel size of
            // 0.002 gives 0.006, which is raised to 0.01.
            double halfExtent = Math.Max((WorkspaceController?.ActiveViewControlller?.PixelSize ?? 0.01) * 3, 0.01);

            var globalBounds = new Bnd_Box();

            for (int i = 0; i < n; i++)
            {
                var body = _Bodies[i];
                _StartPositions[i] = body.Position;
                _StartRotations[i] = body.Rotation;

                // Use lightweight world-space corners where available
                if (LightweightBoundsHelper.TryGetWorldCorners(body, out var corners))
                {
                    foreach (var corner in corners)
                        globalBounds.Add(corner);
                }
                else
                {
                    // Fallback: sample body B-Rep to get the actual world-space min/max.
                    // This captures the true extent of engraving primitives and glyph content,
                    // which are often far larger than the authored Width/Height.
                    // Point2D and Polygon follow the same path as all other shapes —
                    // their sampled B-Rep is used as the real world-space bounding box.
                    TopoDS_Shape? shape;
                    System.Diagnostics.Stopwatch sw1;
                    sw1 = System.Diagnostics.Stopwatch.StartNew();
                    shape = body.Shape?.GetBRep();
                    sw1.Stop();
                    _DbgBrepMs += sw1.ElapsedMilliseconds;
                    Trsf trsf = body.GetTransformation();
                    // Only Shape2D bodies with a non-null B-Rep are sampled; samples are
                    // shape-local and reach world space through the body's transformation.
                    if (shape != null && !shape.IsNull() && body.Shape is Shape2D shape2d)
                    {
                        System.Diagnostics.Stopwatch sw2;
                        sw2 = System.Diagnostics.Stopwatch.StartNew();
                        Group2DEditor.GetBRepSamplePoints(shape2d, out var xs, out var ys);
                        sw2.Stop();
                        _DbgSampleMs += sw2.ElapsedMilliseconds;
                        // A Shape2D whose B-Rep yields no samples falls back to its position, just
                        // like a body without a usable B-Rep.
                        if (xs.Length > 0)
                        {
                            // The min and max of the transformed samples form the body's world
                            // rectangle, so a rotated body adds its axis-aligned world extent
                            // rather than its rotated outline.
                            double lxMin = double.MaxValue, lyMin = double.MaxValue;
                            double lxMax = double.MinValue, lyMax = double.MinValue;
                            for (int k = 0; k < xs.Length; k++)
                            {
                                var wp = new Pnt(xs[k], ys[k], 0).Transformed(trsf);
                                if (wp.X < lxMin) lxMin = wp.X; if (wp.Y < lyMin) lyMin = wp.Y;
                                if (wp.X > lxMax) lxMax = wp.X; if (wp.Y > lyMax) lyMax = wp.Y;
                            }
                            globalBounds.Add(new Pnt(lxMin, lyMin, 0));
                            globalBounds.Add(new Pnt(lxMax, lyMin, 0));
                            globalBounds.Add(new Pnt(lxMax, lyMax, 0));
                            globalBounds.Add(new Pnt(lxMin, lyMax, 0));
                        }
                        else
                        {
                            // Point2D with no primitives: use position as the bounding box corner.
                            // Expand by half-extent only when all selected bodies are Point2D items,
                            // so their bounding box is visible and clickable in the workspace.
                            foreach (var corner in _GetFallbackCorners(body.Position, allPoints, halfExtent))
                                globalBounds.Add(corner);
                        }
                    }
                    else
                    {
                        // Point2D or bodies without B-Rep: use origin as position.
                        // Expand by half-extent only when all selected bodies are Point2D items.
                        foreach (var corner in _GetFallbackCorners(body.Position, allPoints, halfExtent))
                            globalBounds.Add(corner);
                    }
                }
            }

            // Bnd_Box grows to cover every added point, so these two corners span all bodies
            // together.
            _StartAabbMin = globalBounds.CornerMin();
            _StartAabbMax = globalBounds.CornerMax();
        }

        /// <summary>
        /// Returns the position alone, or a square of side 2 × halfExtent centered on it when the
        /// whole selection is points. Example: center (5, 5) and halfExtent 0.01 give corners from
        /// (4.99, 4.99) to (5.01, 5.01).
        /// </summary>
        private static Pnt[] _GetFallbackCorners(Pnt center, bool expandPointSelection, double halfExtent)
        {
            if (!expandPointSelection)
                return new[] { center };

            return new[]
            {
                new Pnt(center.X - halfExtent, center.Y - halfExtent, center.Z),
                new Pnt(center.X + halfExtent, center.Y - halfExtent, center.Z),
                new Pnt(center.X + halfExtent, center.Y + halfExtent, center.Z),
                new Pnt(center.X - halfExtent, center.Y + halfExtent, center.Z),
            };
        }

        /// <summary>
        /// Pushes the snapshot bounds into the gizmo. Aspect ratio is forced when any selected
        /// resizable shape keeps its own ratio.
        /// </summary>
        private void _UpdateGizmo()
        {
            if (_ScaleAction == null) return;

            _ScaleAction.ForceKeepAspectRatio = _Bodies.Any(b =>
                b.Shape is IResizableShape r && r.KeepAspectRatio);

            double w = _StartAabbMax.X - _StartAabbMin.X;
            double h = _StartAabbMax.Y - _StartAabbMin.Y;

            // Both branches show the same rectangle. Rotate mode uses world coordinates directly
            // and puts the pivot at the box center; other modes use an origin-based w × h box
            // moved by the min corner. Example: bounds (2,3)–(6,5) give a 4 × 2 box translated by
            // (2,3), or a world box with pivot (4,4).
            if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
            {
                // In rotation mode: box spans the exact bounding box in world space.
                _ScaleAction.SetBoxState(new Bnd_Box(_StartAabbMin, _StartAabbMax), default, 0, 0, false);
                _ScaleAction.RotationCenter = new Pnt((_StartAabbMin.X + _StartAabbMax.X) / 2.0, (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0, 0);
            }
            else
            {
                _ScaleAction.SetBoxState(new Bnd_Box(Pnt.Origin, new Pnt(w, h, 0)), new Trsf(_StartAabbMin.ToVec()), 0, 0, false);
            }
        }

        /// <summary>
        /// Creates the four shared outline segments once per drag; later calls reuse them until
        /// _RemovePreviewLines clears the array.
        /// </summary>
        private void _EnsurePreviewLines()
        {
            if (_PreviewLines != null) return;
            _PreviewLines = new HintLine[4];
            for (int i = 0; i < 4; i++)
            {
                _PreviewLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
                {
                    Color = TELVIBEX.Core.Colors.ActionBlue
                };
                Add(_PreviewLines[i]);
            }
        }

        /// <summary>
        /// Draws an axis-aligned rectangle through min, (maxX, minY), max and (minX, maxY); the two
        /// built corners get Z = 0.
        /// </summary>
        private void _UpdatePreviewLinesFromAABB(Pnt aabbMin, Pnt aabbMax)
        {
            var p0 = aabbMin;
            var p1 = new Pnt(aabbMax.X, aabbMin.Y, 0);
            var p2 = aabbMax;
            var p3 = new Pnt(aabbMin.X, aabbMax.Y, 0);
            _SetPreviewLine(0, p0, p1);
            _SetPreviewLine(1, p1, p2);
            _SetPreviewLine(2, p2, p3);
            _SetPreviewLine(3, p3, p0);
        }

        /// <summary>
        /// Draws a closed quadrilateral from four corners in order, used when the outline is
        /// rotated and no longer axis-aligned.
        /// </summary>
        private void _UpdatePreviewLines(Pnt p0, Pnt p1, Pnt p2, Pnt p3)
        {
            _SetPreviewLine(0, p0, p1);
            _SetPreviewLine(1, p1, p2);
            _SetPreviewLine(2, p2, p3);
            _SetPreviewLine(3, p3, p0);
        }

        /// <summary>
        /// Callers must run _EnsurePreviewLines first; the index 0–3 selects the segment.
        /// </summary>
        private void _SetPreviewLine(int index, Pnt start, Pnt end)
        {
            _PreviewLines![index].Set(start, end);
        }

        /// <summary>
        /// Does nothing when no lines exist, so every finish handler calls it unconditionally.
        /// </summary>
        private void _RemovePreviewLines()
        {
            if (_PreviewLines != null)
            {
                foreach (var line in _PreviewLines)
                    if (line != null) Remove(line);
                _PreviewLines = null;
            }
        }

        /// <summary>
        /// The first preview of a move takes the snapshot. DeltaSum is the total offset since the
        /// drag began, so each preview moves the snapshot bounds, not the previous preview.
        /// Example: bounds (0,0)–(4,2) with DeltaSum (1,3) give an outline from (1,3) to (5,5).
        /// </summary>
        private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            if (!_IsMoving)
            {
                _IsMoving = true;
                _CaptureStartState();
            }

            var vec = new Vec(args.DeltaSum.X, args.DeltaSum.Y, 0);
            var pMin = _StartAabbMin.Translated(vec);
            var pMax = _StartAabbMax.Translated(vec);

            _EnsurePreviewLines();
            _UpdatePreviewLinesFromAABB(pMin, pMax);

            double newW = pMax.X - pMin.X;
            double newH = pMax.Y - pMin.Y;
            // The gizmo box follows the outline in the same origin-based form _UpdateGizmo uses
            // outside rotate mode.
            _ScaleAction!.SetBoxState(new Bnd_Box(Pnt.Origin, new Pnt(newW, newH, 0)),
                                      new Trsf(pMin.ToVec()), 0, 0, false);
        }

        private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            // A move below 1e-10 in every component writes nothing and commits no undo step, but
            // still ends the drag and re-snapshots.
            _RemovePreviewLines();

            var vec = args.DeltaSum;
            bool moved = !vec.IsEqual(new Vec(), 1e-10, 1e-10);

            if (moved)
            {
                // Apply delta to all bodies from their captured start positions
                for (int i = 0; i < _Bodies.Count; i++)
                {
                    var body = _Bodies[i];
                    // Only X and Y change; each body keeps its start Z.
                    body.Position = new Pnt(_StartPositions[i].X + args.DeltaSum.X,
                                                  _StartPositions[i].Y + args.DeltaSum.Y,
                                                  _StartPositions[i].Z);
                }
                // All body changes of the drag are committed together as one undo step.
                CoreContext.Current.UndoHandler.Commit();
            }

            // The busy flag is cleared only after every body is written, so change notifications
            // from those writes are ignored; the snapshot below then picks up the final state
            // once.
            _IsMoving = false;
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);
            _CaptureStartState();
            _UpdateGizmo();
            WorkspaceController.Invalidate();
        }

        /// <summary>
        /// The first rotate preview takes the snapshot and refreshes the gizmo before reading the
        /// pivot, so the action's Transformation matches the fresh bounds when the rotation center
        /// is taken to world space.
        /// </summary>
        private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            if (!_IsRotating)
            {
                _IsRotating = true;
                _CaptureStartState();
                _UpdateGizmo();
                _StartWorldRotationCenter = args.RotationCenter.Transformed(_ScaleAction!.Transformation);
            }

            // DeltaSum is the total angle in radians since the drag began.
            double angle = args.DeltaSum;

            // Shift = 15° steps
            if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift))
            {
                // The step is π/12 radians. Example: a raw 0.30 rad gives 0.30 / 0.2618 ≈ 1.15,
                // which rounds to one step, so 0.2618 rad or 15.0°.
                double step = 0.2617993877991494;
                angle = Math.Round(angle / step) * step;
            }

            _LastRotateAngle = angle;
            var trsf = new Trsf();
            trsf.SetRotation(new Ax1(_StartWorldRotationCenter, Dir.DZ), angle);

            // 4 world corners of original AABB transformed into preview state
            var p0 = _StartAabbMin.Transformed(trsf);
            var p1 = new Pnt(_StartAabbMax.X, _StartAabbMin.Y, 0).Transformed(trsf);
            var p2 = _StartAabbMax.Transformed(trsf);
            var p3 = new Pnt(_StartAabbMin.X, _StartAabbMax.Y, 0).Transformed(trsf);

            _EnsurePreviewLines();
            _UpdatePreviewLines(p0, p1, p2, p3);

            // Box spans rotated min/max.
            var rotatedBounds = new Bnd_Box();
            rotatedBounds.Add(p0);
            rotatedBounds.Add(p1);
            rotatedBounds.Add(p2);
            rotatedBounds.Add(p3);
            // The gizmo box is the axis-aligned hull of the rotated corners in world coordinates,
            // and the pivot is set back to the fixed world center so it does not follow the
            // growing box.
            _ScaleAction!.SetBoxState(rotatedBounds, default, 0, 0, false);
            _ScaleAction.RotationCenter = _StartWorldRotationCenter;

            // The label shows the signed, snapped angle in degrees with one decimal.
            var absAngle = angle * 180.0 / Math.PI;
            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]!);
            }
            _HudElements[0]!.SetValue($"{Tr.T("Common_Rotation")}: {absAngle:F1}°");
        }

        /// <summary>
        /// Applies the last previewed, snapped angle; the raw DeltaSum only decides whether
        /// anything turned. A zero total writes nothing and commits no undo step.
        /// </summary>
        private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            _RemovePreviewLines();

            double angle = _LastRotateAngle;

            if (!args.DeltaSum.IsEqual(0.0, 1e-10))
            {
                var center = _StartWorldRotationCenter;
                var trsf = new Trsf();
                trsf.SetRotation(new Ax1(center, Dir.DZ), angle);
                // Each position turns about the pivot, and each rotation is premultiplied by the
                // same turn about world Z, so placement and orientation agree. Example: a body at
                // (10,0) with pivot (0,0) and angle π/2 moves to (0,10) and gains a 90° turn.
                var deltaRot = new Quaternion(Dir.DZ.ToVec(), angle);

                for (int i = 0; i < _Bodies.Count; i++)
                {
                    var body = _Bodies[i];
                    body.Position = _StartPositions[i].Transformed(trsf);
                    body.Rotation = deltaRot.Multiplied(_StartRotations[i]);
                }

                CoreContext.Current.UndoHandler.Commit();
            }

            _IsRotating = false;
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);
            _CaptureStartState();
            _UpdateGizmo();
            WorkspaceController.Invalidate();
        }

        /// <summary>
        /// Scaling takes the snapshot before setting the busy flag, then records the start size and
        /// a copy of the bounds; these stay fixed until the drag finishes.
        /// </summary>
        private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            if (!_IsScaling)
            {
                _CaptureStartState();
                _IsScaling = true;
                _IsDragInitialized = false;

                // Normal scaling: capture starting size and anchor of the group
                _StartWidth = _StartAabbMax.X - _StartAabbMin.X;
                _StartHeight = _StartAabbMax.Y - _StartAabbMin.Y;
                _OrigStartAabbMin = _StartAabbMin;
                _OrigStartAabbMax = _StartAabbMax;
            }

            // The sign of the handle direction at the first preview decides the anchor: a positive
            // direction keeps the min edge fixed, a negative one keeps the max edge fixed.
            if (!_IsDragInitialized)
            {
                _IsDragInvertedX = args.Direction.X < 0;
                _IsDragInvertedY = args.Direction.Y < 0;
                _IsDragInitialized = true;
            }

            // The inversion factor cancels a negative direction, so dragging outward grows the box
            // on either side. Example: Direction.X = −1 and DeltaSum 5 give 5 × −1 × −1 = +5
            // width.
            var multiplierVec = new XY(args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1), 
                                       args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));

            // Calculate dynamic width and height
            double newW = _StartWidth + multiplierVec.X;
            double newH = _StartHeight + multiplierVec.Y;

            // Prevent zero or negative dimensions that crash OCC
            if (Math.Abs(newW) < 0.001) newW = 0.001 * Math.Sign(newW);
            if (Math.Abs(newH) < 0.001) newH = 0.001 * Math.Sign(newH);
            // Math.Sign of an exact zero is 0, so the clamp above leaves 0 unchanged and these
            // lines replace it with 0.001; a small negative value keeps its sign, so −0.0004
            // becomes −0.001.
            if (newW == 0) newW = 0.001;
            if (newH == 0) newH = 0.001;

            _LastPreviewNewW = newW;
            _LastPreviewNewH = newH;

            // Scale factors for anchoring to the opposite edge/corner of the original bounding box
            double scaleX = _StartWidth > 0.001 ? (newW / _StartWidth) : 1.0;
            double scaleY = _StartHeight > 0.001 ? (newH / _StartHeight) : 1.0;

            // Determine the anchor point coordinates based on the original start bounding box and invertedness
            double anchorX = _IsDragInvertedX ? _OrigStartAabbMax.X : _OrigStartAabbMin.X;
            double anchorY = _IsDragInvertedY ? _OrigStartAabbMax.Y : _OrigStartAabbMin.Y;

            // Calculate the new preview bounding box points, shifting them to anchor at the correct side
            double p1x = anchorX + (_OrigStartAabbMin.X - anchorX) * scaleX;
            double p2x = anchorX + (_OrigStartAabbMax.X - anchorX) * scaleX;
            double p1y = anchorY + (_OrigStartAabbMin.Y - anchorY) * scaleY;
            double p2y = anchorY + (_OrigStartAabbMax.Y - anchorY) * scaleY;

            // Sorting the mapped edges keeps the outline ordered when a factor is negative.
            // Example: bounds 0..10, anchor 0 and DeltaSum −15 give width −5, factor −0.5 and
            // edges 0 and −5, so the box spans −5..0.
            var pMin = new Pnt(Math.Min(p1x, p2x), Math.Min(p1y, p2y), 0);
            var pMax = new Pnt(Math.Max(p1x, p2x), Math.Max(p1y, p2y), 0);

            _EnsurePreviewLines();
            _UpdatePreviewLinesFromAABB(pMin, pMax);

            double widthSpan = pMax.X - pMin.X;
            double heightSpan = pMax.Y - pMin.Y;
            _ScaleAction!.SetBoxState(new Bnd_Box(Pnt.Origin, new Pnt(widthSpan, heightSpan, 0)),
                                       new Trsf(pMin.ToVec()), 0, 0, false);

            // Show live dimension HUD
            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]!);
            }
            // Absolute values are shown, so a mirrored group reports its size without a sign.
            _HudElements[0]!.SetValue($"{Tr.T("Hud_MultiSelect")}: {Math.Abs(newW):F2} x {Math.Abs(newH):F2}");
        }

        /// <summary>
        /// Applies the last preview's factors about the same anchor. Each body's position is scaled
        /// about the anchor; then its geometry is baked where supported, or else flips become 180°
        /// turns and resizable shapes get new dimensions. A total change under 1e-10 writes
        /// nothing.
        /// </summary>
        private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            _RemovePreviewLines();

            _IsDragInitialized = false;

            if (Math.Abs(args.DeltaSum) > 1e-10)
            {
                // Calculate scale multipliers from last preview state
                double scaleX = _StartWidth > 0.001 ? (_LastPreviewNewW / _StartWidth) : 1.0;
                double scaleY = _StartHeight > 0.001 ? (_LastPreviewNewH / _StartHeight) : 1.0;

                double anchorX = _IsDragInvertedX ? _OrigStartAabbMax.X : _OrigStartAabbMin.X;
                double anchorY = _IsDragInvertedY ? _OrigStartAabbMax.Y : _OrigStartAabbMin.Y;

                bool flipX = scaleX < 0;
                bool flipY = scaleY < 0;

                // Apply logical scale directly to each body, compensating negative scaling with 180-degree rotations
                for (int i = 0; i < _Bodies.Count; i++)
                {
                    var body = _Bodies[i];
                    // The body's transform at drag start; baking takes local points to world
                    // through it, scales them, and brings them back through the body's new
                    // transform.
                    var oldBodyTrsf = new Trsf(_StartRotations[i], _StartPositions[i].ToVec());
                    
                    // Compute scaled center position
                    Pnt startCenter = _StartPositions[i];
                    Pnt newCenter = new Pnt(
                        anchorX + (startCenter.X - anchorX) * scaleX,
                        anchorY + (startCenter.Y - anchorY) * scaleY,
                        startCenter.Z);

                    // Rotation is reset to its start value before the new transform is read, so
                    // the inverse used for baking reflects the new position with the start
                    // rotation.
                    body.Position = newCenter;
                    body.Rotation = _StartRotations[i];

                    // Try to bake the world scale into the shape geometry first
                    var invNewBodyTrsf = body.GetTransformation().Inverted();

                    // Baked shapes keep their start rotation, since the scale, mirror included,
                    // now lives in their geometry; the flip and resize steps below are skipped for
                    // them.
                    if (body.Shape is Shape2D shape && _TryBakeWorldScaleIntoShape(shape, oldBodyTrsf, invNewBodyTrsf, anchorX, anchorY, scaleX, scaleY))
                        continue;

                    // For shapes that cannot be baked, a negative X factor becomes a 180° turn
                    // about world Y and a negative Y factor one about world X, premultiplied onto
                    // the start rotation; the resize below uses absolute factors.
                    var newR = _StartRotations[i];
                    
                    if (flipX)
                        newR = new Quaternion(new Vec(0, 1, 0), Math.PI).Multiplied(newR);
                    if (flipY)
                        newR = new Quaternion(new Vec(1, 0, 0), Math.PI).Multiplied(newR);

                    body.Rotation = newR;

                    // Dimensions scale by the absolute factors with a 0.001 floor. Resizing may
                    // move the shape's local bounding-box min; its gap from the scaled old min is
                    // turned by the body's rotation and added to the position. Example: old min −5
                    // with factor 2 should become −10; if the shape reports −10, nothing shifts.
                    if (body.Shape is IResizableShape resizable)
                    {
                        resizable.GetDimensions(out double w, out double h);
                        resizable.GetBoundingBoxMin(out double x1, out double y1);
                        
                        double nW = Math.Max(w * Math.Abs(scaleX), 0.001);
                        double nH = Math.Max(h * Math.Abs(scaleY), 0.001);
                        
                        resizable.SetDimensions(nW, nH);
                        
                        // Compensate body position for local bounding box shifts caused by the flip/scaling
                        resizable.GetBoundingBoxMin(out double newX1, out double newY1);
                        var localShift = new Vec(Math.Abs(scaleX) * x1 - newX1, Math.Abs(scaleY) * y1 - newY1, 0);
                        
                        var bodyRotToCompensate = new Trsf(body.Rotation, Vec.Zero);
                        var worldShift = localShift.Transformed(bodyRotToCompensate);
                        
                        body.Position = body.Position.Translated(worldShift);
                    }
                }

                // Stretch visuals for parametric shapes (Engraving) after body updates
                var anchor = new Pnt(anchorX, anchorY, 0);
                for (int i = 0; i < _Bodies.Count; i++)
                {
                    var body = _Bodies[i];
                    // Each Rectangle or IResizableShape body's visual is stretched by the signed
                    // factors about the world anchor, whether or not its geometry was baked above;
                    // bodies without a VisualShape are skipped.
                    if (body.Shape is TELVIBEX.Core.Shapes.Rectangle or IResizableShape)  
                    {
                        var visual = WorkspaceController.VisualObjects.Get(body)
                                     as TELVIBEX.Interaction.Visual.VisualShape;
                        visual?.ApplyStretchScale(scaleX, scaleY, 1.0, anchor);
                    }
                }

                // One undo step covers the position, rotation and geometry changes of all bodies.
                CoreContext.Current.UndoHandler.Commit();
            }

            _IsScaling = false;
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);
            _CaptureStartState();
            _UpdateGizmo();
            WorkspaceController.Invalidate();
        }

        /// <summary>
        /// Scales a world point about the anchor in X and Y only, keeping Z. Example: anchor (0,0)
        /// with factors (2, −1) maps (3,4) to (6, −4).
        /// </summary>
        private static Pnt _ApplyWorldScalePnt(Pnt worldPt, double anchorX, double anchorY, double scaleX, double scaleY)
            => new Pnt(anchorX + (worldPt.X - anchorX) * scaleX, anchorY + (worldPt.Y - anchorY) * scaleY, worldPt.Z);

        /// <summary>
        /// Returns true when the shape's geometry took the world scale, and false for any other
        /// shape, so the caller falls back to rotation flips and resizing.
        /// </summary>
        private bool _TryBakeWorldScaleIntoShape(Shape2D shape, Trsf oldBodyTrsf, Trsf invNewBodyTrsf, double anchorX, double anchorY, double scaleX, double scaleY)
        {
            // Bake world scale into shapes by transforming their geometry points in world space directly!
            // This permanent modification of the points ensures that any future Body rotation (e.g. stored as Z-mirror state) 
            // maps the points correctly to the screen without any re-calculating artifacts.
            Pnt2d Local2to2(Pnt2d local)
            {
                // Start local to world with the start transform, scaled about the anchor, then
                // back to local with the new body transform.
                var p = _ApplyWorldScalePnt(new Pnt(local.X, local.Y, 0).Transformed(oldBodyTrsf), anchorX, anchorY, scaleX, scaleY)
                    .Transformed(invNewBodyTrsf);
                return new Pnt2d(p.X, p.Y);
            }
            Pnt LocalToLocal(Pnt local) =>
                _ApplyWorldScalePnt(local.Transformed(oldBodyTrsf), anchorX, anchorY, scaleX, scaleY)
                    .Transformed(invNewBodyTrsf);

            // Shapes with explicit geometry points get the scale baked into those points
            if (shape is Rectangle or Polygon or Ellipse or EllipticArc or PolyLine or FreehandCurve or BezierCurve or CompositeArcCurve)
            {
                // Each of these types has a branch in _BakeSkewGeometry that returns true.
                _BakeSkewGeometry(shape, Local2to2, LocalToLocal);
                return true;
            }

            // For path curves whose local origin stays in place, fold the transformation
            // into the curve's scale and skew properties.
            if (shape is PathCurve pathCurve)
            {
                // Only used when the mapped local origin stays within 1e-8 of itself, because the
                // curve's scale and skew hold a linear part but no translation; otherwise the
                // method returns false.
                var local0 = Local2to2(Pnt2d.Origin);
                if (Math.Abs(local0.X) <= 1e-8 && Math.Abs(local0.Y) <= 1e-8)
                {
                    var localX = Local2to2(new Pnt2d(1.0, 0.0));
                    var localY = Local2to2(new Pnt2d(0.0, 1.0));

                    // a, b and c, d are the images of the local X and Y unit vectors, the columns
                    // of the map's linear part L.
                    double a = localX.X - local0.X;
                    double b = localX.Y - local0.Y;
                    double c = localY.X - local0.X;
                    double d = localY.Y - local0.Y;

                    double sx = pathCurve.ScaleX;
                    double tanSkewX = Math.Tan(pathCurve.SkewAngle.ToRad());
                    double tanSkewY = Math.Tan(pathCurve.SkewAngleY.ToRad());
                    double sy = pathCurve.ScaleY;

                    // The curve's linear part is treated as [[ScaleX, tan SkewAngle], [tan
                    // SkewAngleY, ScaleY]], and L times it is stored back. Example: with no skew
                    // and unit scales, L = diag(2, 1) gives ScaleX 2, ScaleY 1 and both angles 0.
                    double newScaleX = a * sx + c * tanSkewY;
                    double newSkewAngle = Math.Atan(a * tanSkewX + c * sy).ToDeg();
                    double newSkewAngleY = Math.Atan(b * sx + d * tanSkewY).ToDeg();
                    double newScaleY = b * tanSkewX + d * sy;

                    pathCurve.ScaleX = newScaleX;
                    pathCurve.SkewAngle = newSkewAngle;
                    pathCurve.SkewAngleY = newSkewAngleY;
                    pathCurve.ScaleY = newScaleY;

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Skew follows the same cycle as the other drags but keeps its own outline lines and
        /// reference corners, created on the first preview after the snapshot.
        /// </summary>
        private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            if (!_IsSkewing)
            {
                _IsSkewing = true;
                _CaptureStartState();
                _StartSkewCorners = new[] {
                    _StartAabbMin,
                    new Pnt(_StartAabbMax.X, _StartAabbMin.Y, 0),
                    _StartAabbMax,
                    new Pnt(_StartAabbMin.X, _StartAabbMax.Y, 0)
                };
                _StartSkewBox = new Bnd_Box();
                foreach (var c in _StartSkewCorners)
                    _StartSkewBox.Add(c);

                _SkewObbLines = new HintLine[4];
                for (int i = 0; i < 4; i++)
                {
                    _SkewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
                    {
                        Color = TELVIBEX.Core.Colors.ActionBlue
                    };
                    Add(_SkewObbLines[i]);
                }
            }

            double angle = args.DeltaSum;

            // Shift = 5° steps
            if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift))
            {
                // The step is π/36 radians. Example: a raw 0.10 rad gives 0.10 / 0.0873 ≈ 1.15,
                // which rounds to one step, so 5.0°.
                double step = 0.08726646259971647;
                angle = Math.Round(angle / step) * step;
            }

            // Compensate for inverted handle directions so skew matches drag direction
            if (args.HandleIndex == 5 || args.HandleIndex == 6)
                angle = -angle;

            _CurrentSkewAngle = angle;
            _LastSkewHandleIndex = args.HandleIndex;
            var oldMin = _StartSkewBox!.CornerMin();
            var oldMax = _StartSkewBox.CornerMax();
            // Each handle shears along one axis with one edge held: handles 4 and 6 shift X in
            // proportion to Y, holding the max-Y or the min-Y edge, and handles 5 and 7 shift Y in
            // proportion to X, holding the max-X or the min-X edge. Any other index leaves the
            // corners unchanged.
            double tan_k = Math.Tan(angle);

            // Example: bounds 0..10 by 0..4, handle 4 and tan 0.1 keep the two corners at Y = 4
            // and move the two at Y = 0 by (4 − 0) × 0.1 = 0.4 in X.
            var skewedCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                var p = _StartSkewCorners![i];
                double nx = p.X, ny = p.Y;
                switch (args.HandleIndex)
                {
                    case 4: nx = p.X + (oldMax.Y - p.Y) * tan_k; break;
                    case 5: ny = p.Y + (oldMax.X - p.X) * tan_k; break;
                    case 6: nx = p.X + (p.Y - oldMin.Y) * tan_k; break;
                    case 7: ny = p.Y + (p.X - oldMin.X) * tan_k; break;
                }
                skewedCorners[i] = new Pnt(nx, ny, 0);
            }

            // The outline joins the sheared corners in order and closes from the last back to the
            // first.
            for (int i = 0; i < 4; i++)
                _SkewObbLines![i].Set(skewedCorners[i], skewedCorners[(i + 1) % 4]);

            var aabb = new Bnd_Box();
            foreach (var sc in skewedCorners)
                aabb.Add(sc);
            // The gizmo box is the axis-aligned hull of the sheared corners in world coordinates.
            _ScaleAction!.SetBoxState(aabb, default, 0, 0, false);

            var absAngle = angle * 180.0 / Math.PI;
            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]!);
            }
            _HudElements[0]!.SetValue($"{Tr.T("Common_Shear")}: {absAngle:F1}°");
        }

        /// <summary>
        /// Applies the last previewed angle and handle; the raw DeltaSum only decides whether
        /// anything changed. Each body's origin is sheared as a world point, then its geometry is
        /// rewritten so its local points, sheared in world space, land correctly under the new
        /// position. Rotations are not changed.
        /// </summary>
        private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            if (Math.Abs(args.DeltaSum) > 1e-10 && _StartSkewBox != null)
            {
                var oldMin = _StartSkewBox.CornerMin();
                var oldMax = _StartSkewBox.CornerMax();
                double angle = _CurrentSkewAngle;
                double tan_k = Math.Tan(angle);
                int handle = _LastSkewHandleIndex;

                // Permanently bake shape skew directly into internal shape geometry
                for (int i = 0; i < _Bodies.Count; i++)
                {
                    var body = _Bodies[i];
                    var oldBodyTrsf = new Trsf(_StartRotations[i], _StartPositions[i].ToVec());
                    
                    // Calculate the target body world position based on the world-space skewing of its world-space origin:
                    Pnt newWorldPos = _ApplyWorldSkewPnt(_StartPositions[i], handle, oldMin, oldMax, tan_k);
                    body.Position = newWorldPos;

                    // Apply to shape geometry permanently
                    var invNewBodyTrsf = body.GetTransformation().Inverted();
                    // Shapes that _BakeSkewGeometry does not handle keep their geometry, so only
                    // their position follows the shear.
                    _BakeSkewIntoShape(body, handle, oldMin, oldMax, tan_k, oldBodyTrsf, invNewBodyTrsf);
                }

                CoreContext.Current.UndoHandler.Commit();
            }

            _IsSkewing = false;
            if (_SkewObbLines != null)
            {
                foreach (var line in _SkewObbLines)
                    if (line != null)
                        Remove(line);
                _SkewObbLines = null;
            }
            _StartSkewCorners = null;
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);
            // Cleanup also removes any hint message and the skew-only outline and corners, then
            // re-snapshots so the gizmo fits the sheared selection.
            RemoveHintMessage();
            _CaptureStartState();
            _UpdateGizmo();
            WorkspaceController.Invalidate();
        }

        /// <summary>
        /// Shears one world point exactly as the skew preview shears the box corners, so bodies
        /// follow the outline that was shown; Z is kept, and other handle indices return the point
        /// unchanged.
        /// </summary>
        private static Pnt _ApplyWorldSkewPnt(Pnt worldPt, int handleIndex, Pnt oldMin, Pnt oldMax, double tanSkew)
        {
            double nx = worldPt.X;
            double ny = worldPt.Y;

            switch (handleIndex)
            {
                case 4: nx = worldPt.X + (oldMax.Y - worldPt.Y) * tanSkew; break;
                case 5: ny = worldPt.Y + (oldMax.X - worldPt.X) * tanSkew; break;
                case 6: nx = worldPt.X + (worldPt.Y - oldMin.Y) * tanSkew; break;
                case 7: ny = worldPt.Y + (worldPt.X - oldMin.X) * tanSkew; break;
            }
            return new Pnt(nx, ny, worldPt.Z);
        }

        /// <summary>
        /// Builds the 2D and 3D local maps for the skew: start local to world, shear, then world to
        /// new local. Non-2D shapes are left as they are.
        /// </summary>
        private void _BakeSkewIntoShape(TELVIBEX.Core.Topology.Body body, int handleIndex, Pnt oldMin, Pnt oldMax, double tanSkew, Trsf oldBodyTrsf, Trsf invNewBodyTrsf)
        {
            if (body.Shape is Shape2D shape)
            {
                _BakeSkewGeometry(shape, 
                    (Pnt2d local) =>
                    {
                        Pnt worldPt = new Pnt(local.X, local.Y, 0).Transformed(oldBodyTrsf);
                        var world = _ApplyWorldSkewPnt(worldPt, handleIndex, oldMin, oldMax, tanSkew);
                        var relative = world.Transformed(invNewBodyTrsf);
                        return new Pnt2d(relative.X, relative.Y);
                    },
                    (Pnt local) =>
                    {
                        Pnt worldPt = local.Transformed(oldBodyTrsf);
                        var world = _ApplyWorldSkewPnt(worldPt, handleIndex, oldMin, oldMax, tanSkew);
                        return world.Transformed(invNewBodyTrsf);
                    });
            }
        }

        /// <summary>
        /// This applies any local-to-local point map and also serves scale baking, not only shear.
        /// Every mapped point is computed from the unmodified inputs before any is written back.
        /// Returns false, changing nothing, for a shape it does not handle.
        /// </summary>
        private bool _BakeSkewGeometry(Shape2D shape, Func<Pnt2d, Pnt2d> Skew2d, Func<Pnt, Pnt> SkewPnt)
        {
            if (shape is Rectangle rect)
            {
                var p0 = Skew2d(rect.Point0);
                var p1 = Skew2d(rect.Point1);
                var p2 = Skew2d(rect.Point2);
                var p3 = Skew2d(rect.Point3);
                rect.Point0 = p0;
                rect.Point1 = p1;
                rect.Point2 = p2;
                rect.Point3 = p3;
            }
            else if (shape is Polygon polygon)
            {
                var p0 = Skew2d(polygon.Point0);
                var p1 = Skew2d(polygon.Point1);
                var p2 = Skew2d(polygon.Point2);
                var p3 = Skew2d(polygon.Point3);
                polygon.Point0 = p0;
                polygon.Point1 = p1;
                polygon.Point2 = p2;
                polygon.Point3 = p3;
            }
            else if (shape is Ellipse ellipse)
            {
                var p0 = Skew2d(ellipse.CenterPoint);
                var p1 = Skew2d(ellipse.RimPoint1);
                var p2 = Skew2d(ellipse.RimPoint2);
                ellipse.CenterPoint = p0;
                ellipse.RimPoint1 = p1;
                ellipse.RimPoint2 = p2;
            }
            else if (shape is EllipticArc ellipticArc)
            {
                var p0 = Skew2d(ellipticArc.Center);
                var p1 = Skew2d(ellipticArc.RimPoint1);
                var p2 = Skew2d(ellipticArc.RimPoint2);
                
                // An affine map takes conjugate semi-diameters of an ellipse to conjugate
                // semi-diameters of its image, so the mapped center and rim vectors describe the
                // transformed arc.
                var v1 = new Vec2d(p0, p1);
                var v2 = new Vec2d(p0, p2);

                ellipticArc.SetFromConjugateDiameters(p0, v1, v2);
            }
            else if (shape is PolyLine polyLine)
            {
                // A new collection is assigned rather than editing in place, and FrameworkCorners
                // is set to null instead of being mapped; a null or empty point list leaves the
                // shape unchanged.
                if (polyLine.Points != null && polyLine.Points.Count > 0)
                {
                    var newPoints = new System.Collections.ObjectModel.ObservableCollection<Pnt2d>();
                    for (int i = 0; i < polyLine.Points.Count; i++)
                    {
                        newPoints.Add(Skew2d(polyLine.Points[i]));
                    }
                    polyLine.Points = newPoints;
                    polyLine.FrameworkCorners = null;
                }
            }
            else if (shape is FreehandCurve freehand)
            {
                // Only X and Y of each point go through the 2D map, so each point keeps its Z;
                // framework corners, when present, go through the 3D map.
                if (freehand.Points != null && freehand.Points.Length > 0)
                {
                    var newPoints = new Pnt[freehand.Points.Length];
                    for (int i = 0; i < freehand.Points.Length; i++)
                    {
                        var p = freehand.Points[i];
                        var p2d = Skew2d(new Pnt2d(p.X, p.Y));
                        newPoints[i] = new Pnt(p2d.X, p2d.Y, p.Z);
                    }
                    freehand.Points = newPoints;

                    if (freehand.FrameworkCorners != null && freehand.FrameworkCorners.Count > 0)
                    {
                        var corners = new System.Collections.ObjectModel.ObservableCollection<Pnt>();
                        foreach (var c in freehand.FrameworkCorners)
                        {
                            corners.Add(SkewPnt(c));
                        }
                        freehand.FrameworkCorners = corners;
                    }
                }
            }
            else if (shape is BezierCurve bezier)
            {
                // The start point and every control and end point go through the 3D map; a null
                // segment list becomes an empty one.
                var newStart = SkewPnt(bezier.StartPoint);
                var newSegments = new System.Collections.ObjectModel.ObservableCollection<BezierSegment>();
                if (bezier.Segments != null)
                {
                    foreach (var seg in bezier.Segments)
                    {
                        newSegments.Add(new BezierSegment(
                            SkewPnt(seg.ControlPoint1),
                            SkewPnt(seg.ControlPoint2),
                            SkewPnt(seg.EndPoint)
                        ));
                    }
                }
                bezier.StartPoint = newStart;
                bezier.Segments = newSegments;
            }
            else if (shape is CompositeArcCurve arcCurve)
            {
                // The same linear update as for PathCurve: the unit-vector images form L, and the
                // stored scale and skew become L times the old linear part. The mapped origin is
                // used only to form L.
                var origin = Skew2d(new Pnt2d(0, 0));
                var xAxis = Skew2d(new Pnt2d(1, 0));
                var yAxis = Skew2d(new Pnt2d(0, 1));

                double Ltx = xAxis.X - origin.X;
                double Lty = xAxis.Y - origin.Y;
                double Ltx2 = yAxis.X - origin.X;
                double Lty2 = yAxis.Y - origin.Y;

                double oldSX = arcCurve.ScaleX;
                double tanSkewX = Math.Tan(arcCurve.SkewAngle * Math.PI / 180.0);
                double tanSkewY = Math.Tan(arcCurve.SkewAngleY * Math.PI / 180.0);
                double oldSY = arcCurve.ScaleY;

                double newSX = Ltx * oldSX + Ltx2 * tanSkewY;
                double newSkewX = Math.Atan(Ltx * tanSkewX + Ltx2 * oldSY) * 180.0 / Math.PI;

                double newSY = Lty * tanSkewX + Lty2 * oldSY;
                double newSkewY = Math.Atan(Lty * oldSX + Lty2 * tanSkewY) * 180.0 / Math.PI;

                arcCurve.ScaleX = newSX;
                arcCurve.ScaleY = newSY;
                arcCurve.SkewAngle = newSkewX;
                arcCurve.SkewAngleY = newSkewY;
            }
            else if (shape is TELVIBEX.Core.Shapes.Group2D group2d)
            {
                // Children are mapped through the group's scale and back, so a group scale within
                // 1e-10 of zero cannot be divided out; the group is then reported as not handled.
                double gsx = group2d.ScaleX;
                double gsy = group2d.ScaleY;
                if (Math.Abs(gsx) < 1e-10 || Math.Abs(gsy) < 1e-10)
                    return false;

                // Children's undo state is saved before any child changes.
                group2d.SaveChildrenUndo();
                foreach (var child in group2d.Children)
                {
                    if (child.Shape == null) continue;
                    double eOffX = child.OffsetX;
                    double eOffY = child.OffsetY;
                    double cosR = Math.Cos(child.Rotation);
                    double sinR = Math.Sin(child.Rotation);
                    double tanX = Math.Tan(child.SkewX);
                    double tanY = Math.Tan(child.SkewY);
                    double sxMirror = child.MirrorX ? -1.0 : 1.0;
                    double syMirror = child.MirrorY ? -1.0 : 1.0;

                    // The child's placement matrix, built from its rotation, shear tangents and
                    // mirror signs. Example: no rotation, skew or mirror gives the identity, so a
                    // child point is only offset.
                    double m11 = sxMirror * (cosR - sinR * tanY);
                    double m12 = syMirror * (cosR * tanX - sinR);
                    double m21 = sxMirror * (sinR + cosR * tanY);
                    double m22 = syMirror * (sinR * tanX + cosR);

                    Pnt2d Child2ToGroup2(Pnt2d pChild)
                    {
                        // Places a child point in the group frame, applies the group scale, runs
                        // the map there and divides the scale out again, leaving the point in the
                        // group's unscaled frame that the child geometry now occupies directly.
                        // Example: group scale 2 and a placed point (1,1) is mapped at (2,2), then
                        // halved.
                        double x_local = eOffX + m11 * pChild.X + m12 * pChild.Y;
                        double y_local = eOffY + m21 * pChild.X + m22 * pChild.Y;
                        var groupPosR = new Pnt2d(x_local * gsx, y_local * gsy);
                        var groupSkewed = Skew2d(groupPosR);
                        return new Pnt2d(groupSkewed.X / gsx, groupSkewed.Y / gsy);
                    }

                    Pnt Child3ToGroup3(Pnt pChild)
                    {
                        var pChild2 = new Pnt2d(pChild.X, pChild.Y);
                        var child2 = Child2ToGroup2(pChild2);
                        return new Pnt(child2.X, child2.Y, pChild.Z);
                    }

                    // A child the bake does not handle keeps its placement.
                    if (!_BakeSkewGeometry(child.Shape, Child2ToGroup2, Child3ToGroup3))
                        continue;

                    // The placement is now inside the child geometry, so it is reset to identity.
                    // Keeping it would apply it twice. An arc curve holds only the linear part in
                    // its scale and skew, so it keeps the mapped origin as its offset.
                    var origin = child.Shape is CompositeArcCurve ? Child2ToGroup2(new Pnt2d(0, 0)) : new Pnt2d(0, 0);
                    // Offsets, rotation, skew and mirrors are reset here, after the child geometry
                    // has taken in its placement.
                    child.OffsetX = origin.X;
                    child.OffsetY = origin.Y;
                    child.Rotation = 0;
                    child.SkewX = 0;
                    child.SkewY = 0;
                    child.MirrorX = false;
                    child.MirrorY = false;
                }

                // The group is invalidated once, after all children are rewritten.
                group2d.Invalidate();
            }
            else
            {
                // Any other shape type changes nothing and reports false.
                return false;
            }
            return true;
        }



        /// <summary>
        /// Rotate mode lays out the gizmo as a world box with a pivot and the other modes as an
        /// origin-based box, so a mode switch re-snapshots and rebuilds it.
        /// </summary>
        private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode mode)
        {
            _CaptureStartState();
            _UpdateGizmo();
        }

        /// <summary>
        /// A box-type change rebuilds the gizmo from a fresh snapshot in the same way.
        /// </summary>
        private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType boxType)
        {
            _CaptureStartState();
            _UpdateGizmo();
        }
    }
}
