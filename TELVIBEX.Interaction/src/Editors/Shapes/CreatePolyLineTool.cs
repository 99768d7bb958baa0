/*
 * Lets the user click a chain of 2D vertices on a plane, then commits them as a new polyline body
 * or as an extension of an existing polyline at its start or end. Mouse-up confirms a vertex.
 * Mouse-move and Ctrl changes update a hover vertex, and both feed _PublishPreview, which rebuilds
 * a preview shape from the chain and shows it. At start the tool binds itself to one model,
 * workspace and interactive context, and it re-checks that binding through _CanProcessInput after
 * most calls, since change handlers can cancel it in between. _ChainVersion moves on every reset
 * so that stale points are discarded.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public class CreatePolyLineTool : Tool
    {
        public override bool AllowEditorTools => true;

        /// <summary>
        /// Working-plane coordinates of accepted vertices. In continuation mode index 0 is the
        /// endpoint being extended, and it is skipped when the points are merged back.
        /// </summary>
        private readonly List<Pnt2d> _ConfirmedPoints = [];
        private readonly PolyLine? _Continuation;
        /// <summary>
        /// When true, new points are prepended to the continued path in reverse order instead of
        /// appended.
        /// </summary>
        private readonly bool _ContinueFromStart;
        /// <summary>
        /// Snapshot of the continued path's points, taken at start. It is used to detect outside
        /// edits and to build the merged point list.
        /// </summary>
        private Pnt2d[]? _OriginalPoints;
        private Body? _ContinuationBody;
        private ObservableCollection<Pnt2d>? _ObservedContinuationPoints;
        private Pnt _OriginalPosition;
        private Quaternion _OriginalRotation;
        /// <summary>
        /// Working plane in effect when the chain began. _CheckPlane compares only its Position
        /// with the current one.
        /// </summary>
        private Pln _ChainWorkingPlane;
        /// <summary>
        /// Plane that all chain coordinates are expressed in. For a continuation it is the body's
        /// local frame, so Value maps stored polyline points to world space.
        /// </summary>
        private Pln _Plane;
        private Quaternion _PlaneRotation;
        private Pnt2d _HoverPoint;
        private bool _HasHover;
        private bool _IsLeftDown;
        /// <summary>
        /// Incremented by _ResetChain and Cleanup. Handlers copy it before calling into _Input and
        /// drop the result if it changed meanwhile.
        /// </summary>
        private int _ChainVersion;
        private Model? _OwnerModel;
        private Workspace? _TargetWorkspace;
        private InteractiveContext? _TargetContext;
        private IHudManager? _OwnerHud;
        private Snap3D? _ObjectSnap;
        private LineCreationInput? _Input;
        private PolyLine? _PreviewShape;
        private VisualObject? _VisualShape;
        private bool _IsTemporaryVisual;
        private Coord2DHudElement? _CoordHudElement;
        private ValueHudElement? _LengthHudElement;
        /// <summary>
        /// Length of the preview shape, kept in millimetres. _RefreshLengthHud converts it to
        /// inches when needed.
        /// </summary>
        private double _CurrentLengthMm;

        public CreatePolyLineTool() { }

        public CreatePolyLineTool(PolyLine continuation, bool fromStart = false)
        {
            // A continuation source is mandatory for this constructor; null throws at once.
            _Continuation = continuation ?? throw new ArgumentNullException(nameof(continuation));
            _ContinueFromStart = fromStart;
        }

        /// <summary>
        /// Returns false to refuse starting. That happens when the owner context is not consistent
        /// or the continuation cannot be extended.
        /// </summary>
        protected override bool OnStart()
        {
            _OwnerModel = WorkspaceController?.Workspace?.Model;
            _TargetWorkspace = WorkspaceController?.Workspace;
            _TargetContext = InteractiveContext.Current;
            if (!_IsOwnerContext()) return false;
            if (_Continuation is not null)
            {
                Body? body = _Continuation.Body;
                // The continued polyline must allow continuation and must be the shape of a body
                // that belongs to the owner model.
                if (!_Continuation.CanContinue || body is null || body.Shape != _Continuation ||
                    body.Model != _OwnerModel || !_OwnerModel.Contains(body)) return false;
                _OriginalPoints = _Continuation.Points.ToArray();
                _OriginalPosition = body.Position;
                _OriginalRotation = body.Rotation;
                _ChainWorkingPlane = _TargetWorkspace.WorkingPlane;
                // Standard axes (origin, Z normal, X direction) moved by the body transformation,
                // so the body's local XY plane becomes the chain plane.
                _Plane = new(new Ax3(Pnt.Origin, Dir.DZ, Dir.DX).Transformed(body.GetTransformation()));
                _PlaneRotation = body.Rotation;
                // Seeds the chain with the endpoint being extended. For points (0,0),(10,0),(10,5)
                // this is (10,5), or (0,0) when fromStart is set.
                _ConfirmedPoints.Add(!_ContinueFromStart ? _OriginalPoints[^1] : _OriginalPoints[0]);
            }
            WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);
            // Clearing the selection can raise notifications, so ownership is checked again before
            // any subscription is made.
            if (!_IsOwnerContext()) return false;
            _OwnerHud = WorkspaceController.HudManager;
            _TargetWorkspace.PropertyChanged += _WorkspaceChanged;
            _TargetContext.PropertyChanged += _ContextChanged;
            _ObjectSnap = SetSnapHandler(new Snap3D { SupportedModes = SnapModes.Vertex | SnapModes.Edge });
            OpenSelectionContext(SelectionContext.Options.None);
            // _Input calls back into _RefreshInput and _PointerUnavailable. It only gets an
            // endpoint provider when a path is being continued.
            _Input = new(WorkspaceController, _TargetContext, _ObjectSnap, _RefreshInput, _PointerUnavailable,
                _Continuation is null ? null : _GetContinuationEndpoints);
            if (_Continuation is not null)
            {
                _ContinuationBody = _Continuation.Body;
                _Continuation.PropertyChanged += _ContinuationChanged;
                _ContinuationBody.PropertyChanged += _ContinuationChanged;
                _ObserveContinuationPoints();
                // Static event subscription; Cleanup must remove it or the tool stays reachable
                // from the static event.
                Entity.EntityRemoved += _ContinuationRemoved;
            }
            _CoordHudElement = new();
            _LengthHudElement = new() { Units = Presentation.ValueUnits.Length, ValueEditBox = { IsReadOnly = true } };
            _OwnerHud?.AddElement(_CoordHudElement);
            _OwnerHud?.AddElement(_LengthHudElement);
            _RefreshLengthHud();
            _SetHint();
            _OwnerHud?.SetCursor(this, Cursors.SetPoint);
            // Last check after HUD setup. If ownership was lost meanwhile, Cleanup undoes every
            // subscription made above.
            if (_IsOwnerContext()) return true;
            Cleanup();
            return false;
        }

        /// <summary>
        /// True only while the controller is alive, all captured owners are set, and the current
        /// global contexts still point to exactly those objects.
        /// </summary>
        private bool _IsOwnerContext()
        {
            if (WorkspaceController is not { IsDisposed: false } ||
                _OwnerModel is null || _TargetWorkspace is null || _TargetContext is null) return false;
            return InteractiveContext.Current == _TargetContext &&
                ReferenceEquals(_TargetContext.WorkspaceController, WorkspaceController) &&
                ReferenceEquals(WorkspaceController.Workspace, _TargetWorkspace) &&
                ReferenceEquals(_TargetWorkspace.Model, _OwnerModel) &&
                ReferenceEquals(CoreContext.Current?.Document, _OwnerModel) &&
                ReferenceEquals(CoreContext.Current?.Workspace, _TargetWorkspace);
        }

        private bool _CanProcessInput() => IsActive && _IsOwnerContext();

        /// <summary>
        /// The preview is only valid while input is accepted, a chain exists and the given shape is
        /// still the current preview instance.
        /// </summary>
        private bool _OwnsPreview(PolyLine? shape) =>
            _CanProcessInput() && _ConfirmedPoints.Count > 0 && ReferenceEquals(_PreviewShape, shape);

        private void _ContextChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _TargetContext) || !IsActive) return;
            // Only changes that could swap the document, workspace or controller can break
            // ownership; other properties are ignored.
            if (e.PropertyName is not (nameof(InteractiveContext.Document) or nameof(InteractiveContext.Workspace)
                or nameof(InteractiveContext.WorkspaceController))) return;
            if (!_IsOwnerContext()) Cancel(false);
        }

        private void _WorkspaceChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _TargetWorkspace) || !IsActive) return;
            if (!_IsOwnerContext())
            {
                Cancel(false);
                return;
            }
            // A unit change only relabels the length readout. A working-plane change invalidates
            // the chain.
            if (e.PropertyName == nameof(Core.Workspace.RulerUnit)) _RefreshLengthHud();
            if (e.PropertyName == nameof(Core.Workspace.WorkingPlane)) _ResetChain();
        }

        private bool _CheckPlane()
        {
            // With no vertices any plane is acceptable. Otherwise a moved working plane resets the
            // chain (which cancels in continuation mode), and false tells callers to stop.
            if (_ConfirmedPoints.Count == 0 || _ChainWorkingPlane.Position.Equals(_TargetWorkspace!.WorkingPlane.Position))
                return true;
            _ResetChain();
            return false;
        }

        public override bool OnMouseDown(MouseEventData data)
        {
            if (!_CanProcessInput()) return false;
            // After a reset the press is still recorded if the tool survived, so it can start the
            // fresh chain. Otherwise it is just consumed.
            if (!_CheckPlane() && !_CanProcessInput()) return true;
            _IsLeftDown = true;
            return true;
        }

        public override bool OnMouseUp(MouseEventData data)
        {
            if (!_CanProcessInput()) return false;
            bool leftDown = _IsLeftDown;
            _IsLeftDown = false;
            // A vertex is only confirmed when this tool also saw the matching press.
            if (!_CheckPlane() || !leftDown) return true;
            // The first vertex uses the current working plane. Later ones reuse the plane captured
            // with the first vertex, so the whole chain stays in one plane.
            Pln plane = _ConfirmedPoints.Count == 0 ? _TargetWorkspace!.WorkingPlane : _Plane;
            Quaternion planeRotation = _ConfirmedPoints.Count == 0
                ? _TargetWorkspace!.GetWorkingPlaneRotation()
                : _PlaneRotation;
            int version = _ChainVersion;
            if (!_Input!.TryGetPoint(data, plane, out Pnt point) || !_CanProcessInput()) return true;
            // The chain was reset while the point was being resolved. The point belongs to the old
            // chain and is dropped.
            if (version != _ChainVersion) { _Input.Reset(); return true; }
            var actual = _InputCoordinates(plane, point, data.ModifierKeys);
            if (_ConfirmedPoints.Count == 0)
            {
                // Captured only with the first vertex, together with the working plane used by
                // _CheckPlane.
                _Plane = plane;
                _ChainWorkingPlane = _TargetWorkspace!.WorkingPlane;
                _PlaneRotation = planeRotation;
            }
            // A click at exactly the last vertex adds no zero-length segment.
            if (_ConfirmedPoints.Count == 0 || !_Exact(_ConfirmedPoints[^1], actual))
                _ConfirmedPoints.Add(actual);
            _HoverPoint = actual;
            // Hover is cleared so the preview ends at the new vertex until the pointer moves
            // again.
            _HasHover = false;
            if (!_EnsurePreviewShape()) return true;
            _PublishPreview();
            if (!_CanProcessInput()) return true;
            // Reports the constrained vertex back to the input in world coordinates.
            _Input.SetEffectivePoint(_Plane.Value(actual));
            _CoordHudElement?.SetValues(actual.X, actual.Y);
            _SetHint();
            return true;
        }

        public override bool OnMouseMove(MouseEventData data)
        {
            if (!_CanProcessInput()) return false;
            if (!_CheckPlane() && !_CanProcessInput()) return true;
            Pln plane = _ConfirmedPoints.Count == 0 ? _TargetWorkspace!.WorkingPlane : _Plane;
            int version = _ChainVersion;
            // When no point can be resolved, the hover segment is dropped from the preview.
            if (!_Input!.TryGetPoint(data, plane, out Pnt point) || !_CanProcessInput())
            { _PointerUnavailable(); return true; }
            if (version != _ChainVersion) { _Input.Reset(); return true; }
            _AcceptHover(plane, point, data.ModifierKeys);
            return true;
        }

        /// <summary>
        /// Invoked by the input helper and on Ctrl changes. It recomputes the hover point without a
        /// new mouse event.
        /// </summary>
        private void _RefreshInput(ModifierKeys modifiers)
        {
            if (!_CanProcessInput() || _Input is null || !_CheckPlane()) return;
            Pln plane = _ConfirmedPoints.Count == 0 ? _TargetWorkspace!.WorkingPlane : _Plane;
            int version = _ChainVersion;
            if (!_Input.TryRefresh(plane, modifiers, out Pnt point) || !_CanProcessInput())
            { _PointerUnavailable(); return; }
            if (version != _ChainVersion) { _Input.Reset(); return; }
            _AcceptHover(plane, point, modifiers);
        }

        /// <summary>
        /// Hover only counts once a vertex exists; before that, only the coordinate readout is
        /// updated.
        /// </summary>
        private void _AcceptHover(Pln plane, Pnt point, ModifierKeys modifiers)
        {
            var actual = _InputCoordinates(plane, point, modifiers);
            _HoverPoint = actual;
            _HasHover = _ConfirmedPoints.Count > 0;
            _CoordHudElement?.SetValues(actual.X, actual.Y);
            if (_ConfirmedPoints.Count > 0 && _EnsurePreviewShape()) _PublishPreview();
            if (_CanProcessInput()) _Input!.SetEffectivePoint(plane.Value(actual));
        }

        private Pnt2d _InputCoordinates(Pln plane, Pnt point, ModifierKeys modifiers)
        {
            // On an endpoint candidate the stored original endpoint is used instead of the
            // projected point. That way _Exact matches it bit for bit. Index 0 is the first point,
            // any other index the last.
            Pnt2d actual = _Continuation is not null && _Input!.HasEndpointCandidate
                ? (_Input.EndpointIndex == 0 ? _OriginalPoints![0] : _OriginalPoints![^1])
                : plane.Parameters(point);
            return _Constrain(actual, modifiers);
        }

        /// <summary>
        /// With Ctrl held, the segment from the last vertex is turned to the nearest multiple of 15
        /// degrees, keeping its length. Anchor (0,0) and point (10,1) give raw 0.0997 rad, which
        /// rounds to 0 steps, so the result is (10.05, 0).
        /// </summary>
        private Pnt2d _Constrain(Pnt2d point, ModifierKeys modifiers)
        {
            if (_ConfirmedPoints.Count == 0 || !modifiers.HasFlag(ModifierKeys.Control)) return point;
            Pnt2d anchor = _ConfirmedPoints[^1];
            double dx = point.X - anchor.X, dy = point.Y - anchor.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length segment has no direction, so the anchor itself is returned.
            if (length == 0)
                return anchor;
            double raw = Math.Atan2(dy, dx);
            const double step = Math.PI / 12;
            double snapped = Math.Round(raw / step, MidpointRounding.AwayFromZero) * step;
            // When the angle is already on a step within a few rounding units, the input point is
            // kept unchanged instead of being rebuilt through cos and sin.
            if (Math.Abs(snapped - raw) <= 4d * Math.ScaleB(1d, -52)) return point;
            return new Pnt2d(anchor.X + length * Math.Cos(snapped), anchor.Y + length * Math.Sin(snapped));
        }

        public override bool OnKeyPressed(Key key, ModifierKeys modifierKeys)
        {
            if (!_CanProcessInput()) return false;
            // C alone or with Shift closes the path and finishes.
            if (key == Key.C && (modifierKeys == ModifierKeys.None || modifierKeys == ModifierKeys.Shift))
            { _Finish(true); return true; }
            if (key == Key.Escape)
            {
                Cancel(false);
                return true;
            }
            // Ctrl press and release re-run the hover so the angle constraint follows the key at
            // once.
            return _RefreshModifier(key, modifierKeys) || base.OnKeyPressed(key, modifierKeys);
        }

        public override bool OnKeyReleased(Key key, ModifierKeys modifierKeys) =>
            _RefreshModifier(key, modifierKeys) || base.OnKeyReleased(key, modifierKeys);

        private bool _RefreshModifier(Key key, ModifierKeys modifiers)
        {
            if (!_CanProcessInput() || (key != Key.LeftCtrl && key != Key.RightCtrl)) return false;
            _RefreshInput(modifiers);
            return true;
        }

        public override bool OnViewportRightClick(ViewportController viewportController)
        {
            // Only right clicks from a viewport of this tool's own controller finish the path, and
            // they leave it open.
            if (!_CanProcessInput() || !ReferenceEquals(viewportController?.WorkspaceController, WorkspaceController)) return false;
            _Finish(false);
            return true;
        }

        private void _Finish(bool closed)
        {
            if (!_CanProcessInput()) return;
            // Finishing needs at least two vertices that are not all identical. For example
            // [(1,1),(1,1)] cancels instead of committing.
            if (!_CheckPlane() || _ConfirmedPoints.Count < 2 || !_ConfirmedPoints.Any(p => !_Exact(p, _ConfirmedPoints[0])))
            { Cancel(false); return; }
            // Closing target: the first vertex of a new chain, or else the far end of the
            // continued path (its first point when appending, its last when prepending).
            Pnt2d continuationEndpoint = _Continuation is null
                ? _ConfirmedPoints[0]
                : (!_ContinueFromStart ? _OriginalPoints![0] : _OriginalPoints![^1]);
            if (closed && !_Exact(_ConfirmedPoints[^1], continuationEndpoint))
                _ConfirmedPoints.Add(continuationEndpoint);
            _HasHover = false;
            if (!_EnsurePreviewShape()) return;
            _PublishPreview();
            PolyLine? shape = _PreviewShape;
            if (!_OwnsPreview(shape)) return;
            // Owners are copied because the reset and removal below can change state. Each copy is
            // compared again afterwards.
            Model? model = _OwnerModel;
            Workspace? workspace = _TargetWorkspace;
            InteractiveContext? context = _TargetContext;
            WorkspaceController? wc = WorkspaceController;
            int chainVersion = _ChainVersion;
            Pln chainWorkingPlane = _ChainWorkingPlane;
            _Input!.Reset();
            if (chainVersion != _ChainVersion || !_OwnsPreview(shape) || !chainWorkingPlane.Position.Equals(workspace!.WorkingPlane.Position)) return;
            _RemovePreview();
            if (chainVersion != _ChainVersion || !_CanProcessInput() || !ReferenceEquals(_OwnerModel, model) ||
                !ReferenceEquals(_TargetWorkspace, workspace) || !chainWorkingPlane.Position.Equals(workspace.WorkingPlane.Position)) return;
            Body body;
            if (_Continuation is null)
            {
                // Turns the preview shape into a real body in the model.
                body = shape!.CompletePreview(model!); // accepted chain commit
            }
            else
            {
                if (!_ContinuationIsUnchanged()) { Cancel(false); return; } // source edited during the chain
                // The seed vertex duplicates the original endpoint. Original [A,B,C] with
                // confirmed [C,D,E] gives [A,B,C,D,E]; from the start, confirmed [A,D,E] gives
                // [E,D,A,B,C].
                var newPoints = _ConfirmedPoints.Skip(1);
                var combined = _ContinueFromStart ? newPoints.Reverse().Concat(_OriginalPoints!) : _OriginalPoints!.Concat(newPoints);
                body = _Continuation.Body;
                _Continuation.Points = new ObservableCollection<Pnt2d>(combined);
                _Continuation.FrameworkCorners = null;
                // The edit of the existing polyline is committed to the undo handler.
                model!.UndoHandler.Commit();
            }
            // The tool stops first. The new body is then selected only if the captured context
            // still matches the current one.
            if (IsActive) Stop();
            if (wc is { IsDisposed: false } &&
                ReferenceEquals(InteractiveContext.Current, context) &&
                ReferenceEquals(context!.WorkspaceController, wc) &&
                ReferenceEquals(context.Document, model) &&
                ReferenceEquals(context.Workspace, workspace) &&
                ReferenceEquals(body.Model, model))
            {
                wc.Selection.SelectEntity(body, SelectionManager.SelectionMode.Exclusive);
                wc.Invalidate(false);
            }
        }

        /// <summary>
        /// Creates the preview shape and body on first use. Ownership is checked after each
        /// assignment, since setters may raise notifications that end the tool.
        /// </summary>
        private bool _EnsurePreviewShape()
        {
            if (!_CanProcessInput() || _ConfirmedPoints.Count == 0) return false;
            if (_PreviewShape is not null) return true;
            Model? model = _OwnerModel;
            PolyLine shape = PolyLine.CreatePreview();
            _PreviewShape = shape;
            Body body = Body.CreateForImport(shape);
            if (!_OwnsPreview(shape)) return false;
            // A new body is placed at the world point of its first vertex. A continuation reuses
            // the original position, so local coordinates match the original body.
            body.Position = _Continuation is null ? _Plane.Value(_ConfirmedPoints[0]) : _OriginalPosition;
            if (!_OwnsPreview(shape)) return false;
            body.Rotation = _PlaneRotation;
            if (!_OwnsPreview(shape)) return false;
            if (_Continuation is not null)
            {
                // A continuation preview copies the stroke, engraving, layer and pen of the path
                // being extended.
                shape.StrokeWidth = _Continuation.StrokeWidth;
                shape.Engraving = _Continuation.Engraving.CreateDeepCopy();
                body.Layer = _Continuation.Body!.Layer;
                body.PenNumber = _Continuation.Body.PenNumber;
                return _OwnsPreview(shape);
            }
            body.Layer = model!.Layers.ActiveLayer;
            if (!_OwnsPreview(shape)) return false;
            PenConfig? pen = model.Pens?.GetPen(model.Pens.CurrentIndex);
            if (pen is not null)
            {
                body.PenNumber = pen.Index;
                if (!_OwnsPreview(shape)) return false;
                uint pc = pen.ColorArgb;
                // The packed colour holds red in bits 16 to 23, green in 8 to 15 and blue in 0 to
                // 7; alpha is ignored. 0xFF336699 gives (0.2, 0.4, 0.6).
                shape.Engraving.OutlineColor = new(((pc >> 16) & 255) / 255f, ((pc >> 8) & 255) / 255f, (pc & 255) / 255f);
            }
            return _OwnsPreview(shape);
        }

        private void _PublishPreview()
        {
            PolyLine? shape = _PreviewShape;
            if (!_OwnsPreview(shape)) return;
            // Continuation points are already in the body's own frame, so no offset is applied.
            Pnt2d first = _Continuation is null ? _ConfirmedPoints[0] : new Pnt2d(0, 0);
            // Local point 0 is exactly the workspace-plane point of the first
            // confirmed vertex, or the fixed endpoint of a continued path. Moving
            // the body to this origin therefore preserves every screen position.
            var points = new ObservableCollection<Pnt2d>(_ConfirmedPoints.Select(p => new Pnt2d(p.X - first.X, p.Y - first.Y)));
            // The hover point only adds a segment when it differs from the last vertex.
            if (_HasHover && !_Exact(_HoverPoint, _ConfirmedPoints[^1]))
                points.Add(new(_HoverPoint.X - first.X, _HoverPoint.Y - first.Y));
            shape!.Points = points;
            if (!_OwnsPreview(shape)) return;
            _CurrentLengthMm = shape.Length;
            _RefreshLengthHud();
            // A single point cannot form a segment, so any visual is removed.
            if (points.Count < 2) _RemoveVisual();
            if (points.Count > 1 && _VisualShape is null)
            {
                Body body = shape.Body!;
                // On a hidden layer a temporary ghosted visual is made, since the regular one
                // would not show.
                bool hidden = body.Layer?.IsVisible == false;
                VisualObject? visual = hidden
                    ? new VisualShape(WorkspaceController!, body, VisualShape.Options.Ghosting)
                    : WorkspaceController!.VisualObjects.Get(body, true);
                // If ownership was lost while the visual was made, it is removed again at once.
                if (!_OwnsPreview(shape))
                { if (hidden) visual?.Remove(); else WorkspaceController!.VisualObjects.Remove(body); return; }
                _VisualShape = visual;
                _IsTemporaryVisual = hidden;
                if (visual is not null) visual.IsSelectable = false;
            }
            // Only the temporary visual is refreshed explicitly here.
            if (_IsTemporaryVisual) _VisualShape?.Update();
            WorkspaceController!.Invalidate(false);
        }

        /// <summary>
        /// Exact comparison with no tolerance. Duplicates and closing rely on identical
        /// coordinates, which _InputCoordinates provides for endpoints.
        /// </summary>
        private static bool _Exact(Pnt2d a, Pnt2d b) => a.X == b.X && a.Y == b.Y;

        private void _PointerUnavailable()
        {
            if (!_CanProcessInput()) return;
            // Dropping the hover shortens the preview back to the confirmed vertices.
            _IsLeftDown = _HasHover = false;
            _PublishPreview();
        }

        private void _ResetChain()
        {
            // A continuation cannot restart, since its seed is tied to the original path, so it
            // cancels instead.
            if (_Continuation is not null) { Cancel(false); return; }
            _ChainVersion++; _Input?.Reset(); _ConfirmedPoints.Clear(); _HasHover = _IsLeftDown = false;
            _RemovePreview(); _CurrentLengthMm = 0; _RefreshLengthHud(); _SetHint(); WorkspaceController!.Invalidate(false);
        }

        private void _RemovePreview()
        {
            _PreviewShape = null;
            _RemoveVisual();
        }

        private void _RemoveVisual()
        {
            VisualObject? visual = _VisualShape; bool temporary = _IsTemporaryVisual;
            // Fields are cleared before removal, so a re-entrant call finds no visual to remove a
            // second time.
            _VisualShape = null; _IsTemporaryVisual = false;
            if (visual is null) return;
            if (temporary) visual.Remove(); else WorkspaceController!.VisualObjects.Remove(visual.Entity);
        }

        private void _ObserveContinuationPoints()
        {
            // Detaches from the previous points collection before attaching to the current one, so
            // only one collection is observed.
            if (_ObservedContinuationPoints is not null)
                _ObservedContinuationPoints.CollectionChanged -= _ContinuationPointsChanged;
            _ObservedContinuationPoints = _Continuation?.Points;
            if (_ObservedContinuationPoints is not null)
                _ObservedContinuationPoints.CollectionChanged += _ContinuationPointsChanged;
        }

        private void _ContinuationChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A replaced Points collection has to be observed anew.
            if (ReferenceEquals(sender, _Continuation) && e.PropertyName == nameof(PolyLine.Points))
                _ObserveContinuationPoints();
            // Any geometry or ownership change of the continued path resets the input.
            if (e.PropertyName is nameof(PolyLine.Points) or nameof(Body.Position) or
                nameof(Body.Rotation) or nameof(Body.Shape) or "RootShape" or nameof(Shape.Body)) _Input?.Reset();
        }

        private void _ContinuationPointsChanged(object? sender, NotifyCollectionChangedEventArgs e) => _Input?.Reset();

        private void _ContinuationRemoved(Entity entity)
        {
            // Removing the continued body or its shape resets the input.
            if (ReferenceEquals(entity, _ContinuationBody) || ReferenceEquals(entity, _Continuation)) _Input?.Reset();
        }

        private IReadOnlyList<Pnt> _GetContinuationEndpoints()
        {
            // Endpoints are returned in world space as [first, last], matching the index check in
            // _InputCoordinates. When the path has changed the list is empty.
            return _ContinuationIsUnchanged() && _Continuation!.CanContinue
                ? [_Plane.Value(_OriginalPoints![0]), _Plane.Value(_OriginalPoints[^1])]
                : [];
        }

        private bool _ContinuationIsUnchanged()
        {
            Body? body = _Continuation?.Body;
            // True only while the body is still in the owner model, still carries the shape, and
            // keeps its original position, rotation and exact point list.
            return body is not null &&
                body.Model == _OwnerModel && _OwnerModel!.Contains(body) && body.Shape == _Continuation &&
                body.Position.Equals(_OriginalPosition) && body.Rotation.Equals(_OriginalRotation) &&
                _Continuation.Points.Count == _OriginalPoints!.Length &&
                _Continuation.Points.Select((point, i) => _Exact(point, _OriginalPoints[i])).All(equal => equal);
        }

        /// <summary>
        /// The next-point hint is formatted with the number of vertices confirmed so far.
        /// </summary>
        private void _SetHint() => _OwnerHud?.SetHintMessage(this, _Continuation is not null
            ? Resources.Localization.Tr.T("Polyline_ContinueHint")
            : _ConfirmedPoints.Count == 0
                ? Resources.Localization.Tr.T("Hud_LineFirstPoint")
                : string.Format(Resources.Localization.Tr.T("Hud_LineNextPoint"), _ConfirmedPoints.Count));

        private void _RefreshLengthHud()
        {
            if (_LengthHudElement is null) return;
            var inch = _TargetWorkspace?.RulerUnit == Core.Workspace.RulerUnits.Inch;
            // Six decimals in inches and three in millimetres.
            _LengthHudElement.ValueEditBox.Precision = inch ? 6 : 3;
            _LengthHudElement.Label = string.Format(
                TELVIBEX.Resources.Localization.Tr.T("Hud_LengthUnit"),
                TELVIBEX.Resources.Localization.Tr.T(inch ? "Common_Inch" : "Common_Millimeter"));
            // Dividing by 25.4 turns millimetres into inches; 50.8 mm shows as 2.
            _LengthHudElement.SetValue(inch ? _CurrentLengthMm / 25.4 : _CurrentLengthMm);
        }

        protected override void Cleanup()
        {
            Coord2DHudElement? hudElement = _CoordHudElement;
            ValueHudElement? lengthHudElement = _LengthHudElement;
            try
            {
                // The version moves on first, so a handler still in progress drops its result.
                _ChainVersion++;
                if (_Continuation is not null) _Continuation.PropertyChanged -= _ContinuationChanged;
                if (_ContinuationBody is not null) _ContinuationBody.PropertyChanged -= _ContinuationChanged;
                if (_ObservedContinuationPoints is not null)
                    _ObservedContinuationPoints.CollectionChanged -= _ContinuationPointsChanged;
                Entity.EntityRemoved -= _ContinuationRemoved;
                _ContinuationBody = null;
                _ObservedContinuationPoints = null;
                _Input?.Dispose();
                _Input = null;
                if (_TargetContext is not null) _TargetContext.PropertyChanged -= _ContextChanged;
                if (_TargetWorkspace is not null) _TargetWorkspace.PropertyChanged -= _WorkspaceChanged;
                _ConfirmedPoints.Clear();
                _HasHover = _IsLeftDown = false;
                _RemovePreview();
                if (_CoordHudElement is not null) _OwnerHud?.RemoveElement(_CoordHudElement);
                if (_LengthHudElement is not null) _OwnerHud?.RemoveElement(_LengthHudElement);
                _CoordHudElement = null; _LengthHudElement = null;
                _OwnerHud?.SetHintMessage(this, null); _OwnerHud?.SetCursor(this, null); _OwnerHud = null;
                _OwnerModel = null; _TargetWorkspace = null; _TargetContext = null;
                // base.Cleanup runs after the tool's own teardown, and the snap reference is
                // cleared only afterwards.
                base.Cleanup();
                _ObjectSnap = null;
            }
            finally { hudElement?.Dispose(); lengthHudElement?.Dispose(); }
        }
    }
}
