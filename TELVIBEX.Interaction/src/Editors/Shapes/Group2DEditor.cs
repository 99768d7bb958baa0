/*
 * Drives a single BoxScaleLiveAction gizmo for a Group2D, either on the group itself or on the
 * deepest selected child, which is found by following SelectedChildIndex down through nested
 * groups. _ResolveDeepChild builds the affine chain that maps that child into the group body's
 * local space. _UpdateActions turns the geometry into a world box and gives it to the gizmo; the
 * box is axis-aligned, or oriented for a non-group child when the gizmo is in OBB mode. The scale,
 * move, rotate and skew preview handlers capture start state on their first event, draw hint lines
 * and move the gizmo box; the matching Finished handlers write offset, rotation, skew, mirror and
 * dimensions back into the model, recalculate bounds and commit undo. The _IsScaling, _IsMoving,
 * _IsRotating and _IsSkewing flags keep _UpdateActions from resetting the gizmo in mid-drag, and a
 * nested editor for the selected child is exposed through GetChildren.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes {
  /// <summary>
  /// Editor which visualizes a <see cref="Group2D"/>'s bounding box.
  /// </summary>
  public sealed class Group2DEditor : Editor<Group2D> {
    /// <summary>
    /// One-slot array for the size, angle or shear label. Previews create the label lazily; each
    /// finished drag and OnToolsStop remove it and reset the slot to null, so the next preview
    /// creates a fresh one.
    /// </summary>
    private LabelHudElement[] _HudElements = new LabelHudElement[1];
    /// <summary>
    /// Gizmo owned by this editor. _ShowActions creates it and subscribes to its events, and
    /// _StopScaleAction unsubscribes and stops it. It stays null when the entity has no body, and
    /// _UpdateActions returns at once in that case.
    /// </summary>
    private BoxScaleLiveAction _ScaleAction;
    /// <summary>
    /// Set only while the 3D view maps the engraving onto a cylinder or custom backing model. While
    /// it exists, _EnsurePreviewLines creates no flat hint lines, so the _UpdatePreviewLines calls
    /// become no-ops.
    /// </summary>
    private ProjectedTextSurface _SurfaceProjection;
    /// <summary>
    /// Re-entrancy guard. It is true while _RefreshSurfaceProjection swaps the projection, so any
    /// _UpdateActions call triggered by that swap returns without rebuilding the gizmo.
    /// </summary>
    private bool _RefreshingSurfaceProjection;
    private Editor _ChildEditor;

    /// <summary>
    /// Position of the body when the current operation's start state was captured. Move, rotate and
    /// scale-finish all compute from it rather than from the current body position.
    /// </summary>
    private Pnt _StartPosition;
    /// <summary>
    /// In child mode these are the lengths of the child's projected local axes, or the accumulated
    /// scale when the child is not resizable. In group mode they start as the group's dimensions,
    /// and the scale preview then overwrites them with the world AABB width and height.
    /// </summary>
    private double _StartWidth, _StartHeight;
    /// <summary>
    /// World-space AABB of the current target, written by _UpdateActions_Group or
    /// _UpdateActions_Child. Move, rotate and skew previews, and child AABB scaling, offset or
    /// transform this box.
    /// </summary>
    private Pnt _StartAabbMin;
    private Pnt _StartAabbMax;
    /// <summary>
    /// Group dimensions read when a group scale starts. The scale finish multiplies them by the
    /// ratio of new to old world AABB size.
    /// </summary>
    private double _StartGroupWidth, _StartGroupHeight;
    /// <summary>
    /// Copy of the world AABB taken when a group scale starts. It is kept apart because the scale
    /// finish calls _UpdateActions_Group, which overwrites _StartAabbMin/Max, before the anchor
    /// correction compares old and new boxes.
    /// </summary>
    private Pnt _OrigStartAabbMin;
    private Pnt _OrigStartAabbMax;
    /// <summary>
    /// Arguments of the latest child scale preview and whether that preview took the OBB path. The
    /// scale finish replays them with apply set to true, because the finish event itself is not
    /// processed as a preview.
    /// </summary>
    private BoxScaleLiveAction.EventArgs _LastChildScaleArgs;
    private bool _LastChildScaleWasOBB;

    // Rotation start state
    private Quaternion _StartRotation;
    /// <summary>
    /// Rotation pivot in world space: the gizmo-local rotation centre transformed by the gizmo's
    /// Transformation at the first rotate event. It stays fixed for the whole drag.
    /// </summary>
    private Pnt _StartWorldRotationCenter;
    /// <summary>
    /// Angle of the latest rotate preview after Shift snapping. RotateFinished applies this value,
    /// not its own DeltaSum, so the committed rotation matches what the preview showed.
    /// </summary>
    private double _LastRotateAngle;
    /// <summary>
    /// Gizmo transformation at the start of a move. The child move preview multiplies the drag
    /// translation onto it, so an oriented box keeps its orientation while following the mouse.
    /// </summary>
    private Trsf _StartGizmoTransformation;
    /// <summary>
    /// Child rotation at the start of a rotate, and also at any capture of a resizable child. The
    /// AABB scale apply negates it when exactly one axis flips.
    /// </summary>
    private double _StartChildRotation;
    /// <summary>
    /// Translation part of _AccTrsf at rotate start, which is the child's origin in body-local
    /// space. RotateFinished rotates this point about the pivot to obtain the new offset.
    /// </summary>
    private double _StartRotAccOriginX, _StartRotAccOriginY;
    /// <summary>
    /// Inverse of the parent transform at rotate start. It maps the rotated child origin back into
    /// the parent group's frame.
    /// </summary>
    private Affine2D _StartRotParentAccTrsfInv;

    // Skew start state
    private double _StartChildSkewX, _StartChildSkewY;
    /// <summary>
    /// Shear angle after snapping, negated for handles 5 and 6. SkewFinished and the group or child
    /// apply steps recompute the sheared corners from this angle and _LastSkewHandleIndex.
    /// </summary>
    private double _CurrentSkewAngle;
    /// <summary>
    /// Handles 4 to 7 select the shear axis and the fixed edge; any other index leaves the corners
    /// unchanged.
    /// </summary>
    private int _LastSkewHandleIndex;
    /// <summary>
    /// World corners of the skew target at drag start, from _GetWorldCorners. _StartSkewBox is
    /// their AABB, and its min and max give the fixed edge of the shear.
    /// </summary>
    private Pnt[] _StartSkewCorners;
    private Bnd_Box _StartSkewBox;
    /// <summary>
    /// Four extra lines drawing the sheared outline. They are separate from _PreviewLines, and
    /// SkewFinished removes them and sets the array to null.
    /// </summary>
    private HintLine[] _SkewObbLines;
    /// <summary>
    /// World OBB corners of a child group at skew start. _ApplySkewToChild shears these instead of
    /// the AABB-based corners it receives.
    /// </summary>
    private Pnt[] _StartChildGroupObbCorners;
    /// <summary>
    /// Arrays indexed like Entity.Children at capture. For each child they hold its world sample
    /// points (or the AABB corners of a nested group), its world box corners, and its start offset,
    /// rotation, skew, mirror and dimensions.
    /// </summary>
    private Pnt[][] _StartGroupSkewChildCorners;
    private Pnt[][] _StartGroupSkewChildObbCorners;
    private (double offX, double offY, double rot, double skX, double skY, bool mirX, bool mirY, double dimW, double dimH)[] _StartGroupSkewChildParams;

    // Child start state
    private double _StartChildOffsetX, _StartChildOffsetY;
    /// <summary>
    /// Box corners of the resizable child, after its own mirror, skew and rotation and after
    /// _AccTrsf, expressed in body-local space. Corner 0 to 1 is the box's X edge and corner 0 to 3
    /// its Y edge; previews transform them to world with the body transform.
    /// </summary>
    private Pnt[] _StartChildCorners;
    /// <summary>
    /// The resizable child's own width and height at capture. Scale and rotate applies multiply
    /// these by the factors they extract.
    /// </summary>
    private double _StartChildLocalW, _StartChildLocalH;
    /// <summary>
    /// Copy of _ParentAccTrsfInv at capture. Scale applies use it so the parent frame stays the one
    /// the drag began in, even if _ResolveDeepChild runs in between.
    /// </summary>
    private Affine2D _StartParentAccTrsfInv;
    /// <summary>
    /// Child mirror flags at capture. The OBB scale apply toggles each flag whose scale factor
    /// ended negative, and RotateFinished uses them to rebuild the start linear map.
    /// </summary>
    private bool _StartChildMirrorX, _StartChildMirrorY;

    /// <summary>Visual preview lines (4 edges) during live scale, move and rotate.</summary>
    private HintLine[] _PreviewLines;

    /// <summary>
    /// The nested editor for the deep child. It is null in group mode, or when Editor.CreateEditor
    /// returns null for that shape.
    /// </summary>
    internal Editor SelectedChildEditor { get { return _ChildEditor; } }

    /// <summary>
    /// Follows SelectedChildIndex from Entity downward. Each level where the selected child is
    /// itself a group with a valid selection composes that entry's transform into _AccTrsf and
    /// descends. The first child that is not such a group becomes _DeepChild and ends the walk. If
    /// Entity.SelectedChildIndex is -1 or out of range, the loop never runs and the editor stays in
    /// group mode.
    /// </summary>
    private void _ResolveDeepChild() {
      // Runs before the walk so the property subscriptions on nested groups match the current
      // selection path, and a selection change deeper down also triggers a re-resolve.
      _WatchNestedSelection();
      // Everything is reset first, so an early exit leaves group mode with identity transforms.
      _DeepChild = null;
      _GroupChain = null;
      _AccTrsf = Affine2D.Identity;
      _ParentAccTrsf = Affine2D.Identity;
      var chain = new List<Group2D>();

      var currentGroup = Entity;
      // Cycle-safe: a malformed model may reference a group descendant again.
      var visited = new HashSet<Group2D>();
      // An index of -1 or a stale index beyond Children.Count ends the walk at this level.
      while (currentGroup.SelectedChildIndex >= 0 &&
          currentGroup.SelectedChildIndex < currentGroup.Children.Count) {
        // Reaching a group a second time clears both the child and the chain, so _GroupChain ends
        // up null and the editor falls back to group mode.
        if (!visited.Add(currentGroup)) {
          _DeepChild = null; chain.Clear(); break;
        }
        // Groups are added outermost first, so the last element is the direct parent of
        // _DeepChild; undo and invalidation rely on that order.
        chain.Add(currentGroup);
        var idx = currentGroup.SelectedChildIndex;
        var child = currentGroup.Children[idx];
        // _DeepChild is overwritten at every level, so after the loop it holds the entry at the
        // deepest level reached.
        _DeepChild = child;
        // A nested group with no valid selection does not match this branch; it is handled in the
        // else branch and becomes the target itself.
        if (child.Shape is Group2D innerGroup && innerGroup.SelectedChildIndex >= 0 &&
            innerGroup.SelectedChildIndex < innerGroup.Children.Count) {
          // Nested group: enter it too (parent scale applied first, then
          // translation, rotation, skew and mirror of the child entry)
          var parentSRT = Affine2D.Scale(currentGroup.ScaleX, currentGroup.ScaleY)
              .Multiply(Affine2D.Translate(child.OffsetX, child.OffsetY))
              .Multiply(Affine2D.RotSkewMirror(child.Rotation, child.SkewX,
                  child.SkewY, child.MirrorX, child.MirrorY));
          // _ParentAccTrsf is not touched while descending; it is set only at the terminal level.
          _AccTrsf = _AccTrsf.Multiply(parentSRT);
          currentGroup = innerGroup;
        } else {
          // Non-group or unselected child: group scale, then the child's translation.
          _ParentAccTrsf = _AccTrsf.Multiply(
              Affine2D.Scale(currentGroup.ScaleX, currentGroup.ScaleY));
          _AccTrsf = _ParentAccTrsf.Multiply(
              Affine2D.Translate(child.OffsetX, child.OffsetY));
          break;
        }
      }
      // A chain without a selected child has no use, so _GroupChain is null in group mode.
      _GroupChain = (_DeepChild != null) ? chain : null;
      // Inverses are cached once per resolve because previews and applies call them repeatedly.
      _AccTrsfInv = _AccTrsf.Inverted();
      _ParentAccTrsfInv = _ParentAccTrsf.Inverted();
    }

    /// <summary>
    /// True exactly when _ResolveDeepChild found a selected child; every handler branches on it.
    /// </summary>
    private bool _IsChildMode { get { return _DeepChild != null; } }

    /// <summary>
    /// Walks from the innermost group to the outermost, so each outer group is invalidated after
    /// the groups it contains. Without a chain only Entity is invalidated.
    /// </summary>
    private void _InvalidateChain() {
      if (_GroupChain != null)
        for (int i = _GroupChain.Count - 1; i >= 0; i--)
          _GroupChain[i].Invalidate();
      else
        Entity.Invalidate();
    }

    /// <summary>
    /// Snapshots the children of the deep child's direct parent, which is the group whose entries
    /// are edited, or Entity when there is no chain.
    /// </summary>
    private void _SaveDeepChildUndo() {
      if (_GroupChain != null && _GroupChain.Count > 0)
        _GroupChain[_GroupChain.Count - 1].SaveChildrenUndo();
      else
        Entity.SaveChildrenUndo();
    }

    /// <summary>
    /// Same innermost-to-outermost order as _InvalidateChain, so outer bounds are recomputed after
    /// the inner ones they enclose.
    /// </summary>
    private void _RecalculateChainBounds() {
      if (_GroupChain != null)
        for (int i = _GroupChain.Count - 1; i >= 0; i--)
          _GroupChain[i].RecalculateBounds();
      else
        Entity.RecalculateBounds();
    }

    protected override void OnStart() {
    }

    /// <summary>
    /// Every subscription made here has a matching unsubscription in OnToolsStop. _ResolveDeepChild
    /// must run before _ShowActions, because _UpdateActions reads _IsChildMode and _AccTrsf.
    /// </summary>
    protected override void OnToolsStart() {
      _ObservedUndoHandler = CoreContext.Current.UndoHandler;
      _ObservedUndoHandler.PropertyChanged += _UndoHandler_PropertyChanged;
      Shape.ShapeChanged += _Shape_ShapeChanged;
      Entity.PropertyChanged += _Entity_PropertyChanged;
      _ResolveDeepChild();
      _ShowActions();
      _UpdateChildEditor();
    }
    /// <summary>
    /// The order here matters: HUD and lines are removed, the drag flags are cleared, then the
    /// gizmo and nested editor stop, and finally every event subscription is dropped.
    /// </summary>
    protected override void OnToolsStop() {
      // Cleanup any HUD elements
      _HudElements.ForEach(Remove);
      _HudElements.Fill(null);

      // Remove preview lines
      _RemovePreviewLines();
      // Clears the drag flags so a later _UpdateActions is not suppressed by a drag that never
      // finished.
      _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;

      // Stop live action
      _StopScaleAction();
      _StopChildEditor();

      // Unsubscribes from the handler instance that was actually subscribed, which may differ from
      // CoreContext.Current.UndoHandler by now.
      if (_ObservedUndoHandler != null)
        _ObservedUndoHandler.PropertyChanged -= _UndoHandler_PropertyChanged;
      _ObservedUndoHandler = null;
      Shape.ShapeChanged -= _Shape_ShapeChanged;
      Entity.PropertyChanged -= _Entity_PropertyChanged;

      // Drops the subscriptions that _WatchNestedSelection added on nested groups.
      foreach (var g in _NestedSelectionGroups)
        g.PropertyChanged -= _Entity_PropertyChanged;
      _NestedSelectionGroups.Clear();
    }
    /// <summary>
    /// Entry of the selected child at the deepest level; null in group mode.
    /// </summary>
    private Group2D.ChildEntry _DeepChild;
    // Full transform chain from top group to DeepChild, including the child's translation.
    private Affine2D _AccTrsf = Affine2D.Identity;
    /// <summary>
    /// Inverse of _AccTrsf, refreshed by every _ResolveDeepChild.
    /// </summary>
    private Affine2D _AccTrsfInv = Affine2D.Identity;
    // _AccTrsf without the child's own translation (parent accumulation including the
    // deepest group's scale).
    // Used to compute display bbox and to decompose the child's combined matrix into
    // local (offset, rotSkew, dimensions) without cancelling over-rotation.
    private Affine2D _ParentAccTrsf = Affine2D.Identity;
    /// <summary>
    /// Inverse of _ParentAccTrsf. Child scale, move and skew applies use it to express body-local
    /// positions as offsets in the parent group.
    /// </summary>
    private Affine2D _ParentAccTrsfInv = Affine2D.Identity;

    // Chain of group ancestors from outermost to innermost (one per nesting level).
    // All levels are invalidated/persisted after a drag so the root model picks up changes.
    private List<Group2D> _GroupChain;
    /// <summary>
    /// The undo handler subscribed in OnToolsStart, kept for a matching unsubscription.
    /// </summary>
    private UndoHandler _ObservedUndoHandler;

    /// <summary>
    /// A CanRedo change signals an undo, redo or commit. Unless a restore is in progress or a
    /// topology handoff defers updates, the deep child is re-resolved and the gizmo rebuilt.
    /// preserveCurrent keeps the nested editor if it still edits the same shape.
    /// </summary>
    private void _UndoHandler_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
      if (e.PropertyName == "CanRedo" && !_ObservedUndoHandler.IsRestoring) {
        if (PropertyTopologyHandoff.IsDeferring(Entity?.Body)) return;
        _ResolveDeepChild();
        _UpdateChildEditor(true);
        _UpdateActions();
      }
    }

    /// <summary>
    /// A change to the group rebuilds the gizmo. A change to the deep child invalidates the chain
    /// and rebuilds too, except during scale or move previews, which set child properties
    /// themselves.
    /// </summary>
    private void _Shape_ShapeChanged(Shape shape) {
      if (shape == Entity) {
        _UpdateActions();
      } else if (_IsChildMode && _DeepChild?.Shape == shape && !_IsScaling && !_IsMoving) {
        _InvalidateChain();
        _UpdateActions();
      }
    }

    /// <summary>
    /// Shared handler for Entity and every watched nested group. Only selection or children changes
    /// re-resolve the deep child; all other properties are ignored.
    /// </summary>
    private void _Entity_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
      if (PropertyTopologyHandoff.IsDeferring(Entity?.Body)) return;
      if (e.PropertyName == nameof(Group2D.SelectedChildIndex) ||
          e.PropertyName == nameof(Group2D.Children)) {
        _ResolveDeepChild();
        _UpdateChildEditor(true);
        _UpdateActions();
      }
    }

    private readonly List<Group2D> _NestedSelectionGroups = new List<Group2D>();

    /// <summary>
    /// Unsubscribes the previous groups first so repeated calls never stack handlers. The visited
    /// set is seeded with Entity, so a path that loops back stops there. Entity itself is not
    /// added, because OnToolsStart subscribes to it separately.
    /// </summary>
    private void _WatchNestedSelection() {
      foreach (var g in _NestedSelectionGroups)
        g.PropertyChanged -= _Entity_PropertyChanged;
      _NestedSelectionGroups.Clear();
      var group = Entity;
      var visited = new HashSet<Group2D>() { group };
      while (group.SelectedChildIndex >= 0 && group.SelectedChildIndex < group.Children.Count) {
        // The null-conditional and the cast stop the walk on a null entry or a non-group child.
        var nextGroup = group.Children[group.SelectedChildIndex]?.Shape as Group2D;
        if (nextGroup == null || !visited.Add(nextGroup))
          break;

        _NestedSelectionGroups.Add(nextGroup);
        nextGroup.PropertyChanged += _Entity_PropertyChanged;
        group = nextGroup;
      }
    }

    /// <summary>
    /// Unsubscribes all ten gizmo events before Stop. The surface projection is released even when
    /// no gizmo exists.
    /// </summary>
    private void _StopScaleAction() {
      if (_ScaleAction != null) {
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
      _ReleaseSurfaceProjection();
      _ScaleAction = null;
    }

    /// <summary>
    /// Without a body there is nothing to box, so all actions stop and the gizmo reference is
    /// dropped. Otherwise the gizmo is created once and reused on later calls.
    /// </summary>
    private void _ShowActions() {
      if (Entity?.Body == null) {
        StopAllActions();
        _ScaleAction = null;
        return;
      }

      if (_ScaleAction == null) {
        // Create scale action with rotate and skew enabled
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
      // Runs on every call, so an existing gizmo also gets a fresh box.
      _UpdateActions();
    }

    /// <summary>
    /// The projection is needed only with the normal 3D mode active, an unlocked viewport and an
    /// engraving with Enable3D on a cylinder or custom backing model. A projection that is still
    /// current is kept, and only its analytic preview is reset to identity.
    /// </summary>
    private void _RefreshSurfaceProjection() {
      bool mapped = (WorkspaceController?.IsNormalThreeDModeActive ?? false)
          && WorkspaceController.ActiveViewControlller is ViewportController viewport
          && !viewport.LockedToPlane
          && Entity?.Engraving is { Enable3D: true } engraving
          && (engraving.Model3D is CylinderModel || engraving.Model3D is CustomBackingModel);
      if (mapped && _SurfaceProjection?.IsCurrent(Entity.Body) == true) {
        _SurfaceProjection.SetAnalyticBodyPreview(Trsf.Identity); return;
      }
      // Nothing is mapped and nothing is held, so there is nothing to release.
      if (!mapped && _SurfaceProjection == null) return;
      _RefreshingSurfaceProjection = true;
      try {
        var old = _SurfaceProjection;
        // Cylinders get TryCreateCylinder and custom backings get TryCreateMapped; the result may
        // be null if creation fails.
        _SurfaceProjection = mapped
            ? (Entity.Engraving.Model3D is CylinderModel
              ? ProjectedTextSurface.TryCreateCylinder(Entity.Body)
              : ProjectedTextSurface.TryCreateMapped(Entity.Body))
            : null;
        // The gizmo is switched to the new projection before the old one is disposed.
        _ScaleAction.SetSurfaceProjection(_SurfaceProjection, false);
        if (old != null) old.Dispose();
      } finally { _RefreshingSurfaceProjection = false; }
    }

    /// <summary>
    /// Detaches the gizmo first, then disposes and forgets the projection.
    /// </summary>
    private void _ReleaseSurfaceProjection() {
      _ScaleAction?.SetSurfaceProjection(null, false);
      _SurfaceProjection?.Dispose();
      _SurfaceProjection = null;
    }

    /// <summary>
    /// Rebuilds the gizmo box from the model: refresh the projection, capture start state, then
    /// compute the group or child box. It is skipped during any drag, because resetting the gizmo
    /// then would also reset its operation mode.
    /// </summary>
    private void _UpdateActions() {
      if (_ScaleAction == null) return;
      if (_RefreshingSurfaceProjection) return;
      // Don't reset ScaleAction during active preview - it would reset the operation mode
      if (_IsScaling || _IsMoving || _IsRotating || _IsSkewing) return;

      _RefreshSurfaceProjection();
      _CaptureStartState();
      // The next scale preview reads the drag direction again.
      _IsDragInitialized = false;
      // Force proportional locking whenever any content needs aspect-ratio
      // preservation, whether the gizmo edits the group or a deep child.
      if (_IsChildMode) {
        // Child mode locks the aspect ratio only when the deep child itself asks for it.
        _ScaleAction.ForceKeepAspectRatio =
            (_DeepChild?.Shape is IResizableShape irs) && irs.KeepAspectRatio;
        _UpdateActions_Child();
      } else {
        // Group mode locks the aspect ratio if any direct child asks for it.
        _ScaleAction.ForceKeepAspectRatio =
            Entity.Children.Any(e => e.Shape is IResizableShape irs && irs.KeepAspectRatio);
        _UpdateActions_Group();
      }
    }

    /// <summary>
    /// The fast world box comes from LightweightBoundsHelper. The fallback samples every child,
    /// expanding group children through their own children, and maps each sample into world space.
    /// </summary>
    private void _UpdateActions_Group() {
      if (LightweightBoundsHelper.TryGetWorldBox(Entity.Body, out var boxResult)) {
        _ApplyGroupActionBox(boxResult);
        return;
      }

      var bodyTransform = Entity.Body.GetTransformation();

      var fallbackBox = new Bnd_Box();
      foreach (var child in Entity.Children) {
        var localXs = new List<double>();
        var localYs = new List<double>();
        if (child.Shape is Group2D childGroup && childGroup.Children.Count > 0) {
          foreach (var grandChild in childGroup.Children) {
            GetBRepSamplePoints(grandChild.Shape, out var gxs, out var gys);
            var gcR = Math.Cos(grandChild.Rotation);
            var gsR = Math.Sin(grandChild.Rotation);
            var gcT = Math.Tan(grandChild.SkewX);
            var gbT = Math.Tan(grandChild.SkewY);
            var gsMX = grandChild.MirrorX ? -1.0 : 1.0;
            var gsMY = grandChild.MirrorY ? -1.0 : 1.0;
            for (int k = 0; k < gxs.Length; k++) {
              // Mapping used throughout this editor: apply the mirror signs, then shear (x' = sx·x
              // + tan(SkewX)·sy·y, y' = tan(SkewY)·sx·x + sy·y), rotate, add the offset, and apply
              // the parent's scale. Example: point (1,0) with SkewY 45° gives (1,1); rotating 90°
              // gives (-1,1); offset (2,0) gives (1,1); group scale 2 gives (2,2).
              var x0 = gsMX * gxs[k] + gcT * gsMY * gys[k];
              var y0 = gbT * gsMX * gxs[k] + gsMY * gys[k];
              var rotX = x0 * gcR - y0 * gsR;
              var rotY = x0 * gsR + y0 * gcR;
              gxs[k] = (grandChild.OffsetX + rotX) * childGroup.ScaleX;
              gys[k] = (grandChild.OffsetY + rotY) * childGroup.ScaleY;
            }
            localXs.AddRange(gxs);
            localYs.AddRange(gys);
          }
        } else {
          GetBRepSamplePoints(child.Shape, out var cxs, out var cys);
          localXs.AddRange(cxs);
          localYs.AddRange(cys);
        }

        var cR = Math.Cos(child.Rotation);
        var sR = Math.Sin(child.Rotation);
        var cT = Math.Tan(child.SkewX);
        var bT = Math.Tan(child.SkewY);
        var sMX = child.MirrorX ? -1.0 : 1.0;
        var sMY = child.MirrorY ? -1.0 : 1.0;
        // Same mapping for the direct child, this time with Entity's scale and then the body
        // transform.
        for (int j = 0; j < localXs.Count; j++) {
          var x = sMX * localXs[j] + cT * sMY * localYs[j];
          var y = bT * sMX * localXs[j] + sMY * localYs[j];
          var rx = x * cR - y * sR;
          var ry = x * sR + y * cR;
          var localPt = new Pnt((child.OffsetX + rx) * Entity.ScaleX,
                (child.OffsetY + ry) * Entity.ScaleY, 0);
          fallbackBox.Add(localPt.Transformed(bodyTransform));
        }
      }

      _ApplyGroupActionBox(fallbackBox);
    }

    /// <summary>
    /// A void box (no children, or nothing sampled) is replaced by one spanning the body position
    /// plus the last _StartWidth and _StartHeight.
    /// </summary>
    private void _ApplyGroupActionBox(Bnd_Box worldBox) {
      if (worldBox == null || worldBox.IsVoid()) {
        var pos = Entity.Body.Position;
        worldBox = new Bnd_Box();
        worldBox.Add(pos);
        worldBox.Add(new Pnt(pos.X + _StartWidth, pos.Y + _StartHeight, 0));
      }

      // Stores the world box for the previews and for _GetWorldCorners.
      _StartAabbMin = worldBox.CornerMin();
      _StartAabbMax = worldBox.CornerMax();

      var aabbW = _StartAabbMax.X - _StartAabbMin.X;
      var aabbH = _StartAabbMax.Y - _StartAabbMin.Y;

      // In Rotate mode the gizmo gets the box in world coordinates with an identity transformation
      // and its centre as pivot. In other modes the box sits at the origin and is translated to
      // its minimum. Example: world box (10,20)-(40,30) becomes Box (0,0)-(30,10) with translation
      // (10,20).
      if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate) {
        _ScaleAction.Box = new Bnd_Box(_StartAabbMin, _StartAabbMax);
        _ScaleAction.Transformation = default;
        _ScaleAction.SkewX = 0;
        _ScaleAction.SkewY = 0;

        var cx = (_StartAabbMin.X + _StartAabbMax.X) / 2.0;
        var cy = (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0;
        _ScaleAction.RotationCenter = new Pnt(cx, cy, 0);
      } else {
        _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(aabbW, aabbH, 0));
        _ScaleAction.Transformation = new Trsf(_StartAabbMin.ToVec());
        _ScaleAction.SkewX = 0;
        _ScaleAction.SkewY = 0;
      }
    }

    /// <summary>
    /// Places the deep child in world space: its samples pass through its own mirror, skew and
    /// rotation, then _AccTrsf, then the body transform. The world AABB of those points becomes the
    /// start box.
    /// </summary>
    private void _UpdateActions_Child() {
      var e = _DeepChild;
      if (e?.Shape == null) return;

      var bodyTransform = Entity.Body.GetTransformation();

      // Apply child's local SRT to BREP corners, then transform by the accumulated
      // parent-group transform (_AccTrsf) and the outermost body transform.
      // This places DeepChild in world space regardless of nesting depth.
      var cR = Math.Cos(e.Rotation);
      var sR = Math.Sin(e.Rotation);
      var cT = Math.Tan(e.SkewX);
      var bT = Math.Tan(e.SkewY);
      var sMX = e.MirrorX ? -1.0 : 1.0;
      var sMY = e.MirrorY ? -1.0 : 1.0;

      var childXs = new List<double>();
      var childYs = new List<double>();
      // A child group is sampled through its own children, each mapped into the group's frame with
      // the group's scale.
      if (e.Shape is Group2D childGroup && childGroup.Children.Count > 0) {
        // Group2D has no resizable dimensions; sample its children instead.
        foreach (var gce in childGroup.Children) {
          GetBRepSamplePoints(gce.Shape, out var gxs, out var gys);
          var gcR = Math.Cos(gce.Rotation);
          var gsR = Math.Sin(gce.Rotation);
          var gcT = Math.Tan(gce.SkewX);
          var gbT = Math.Tan(gce.SkewY);
          var gsMX = gce.MirrorX ? -1.0 : 1.0;
          var gsMY = gce.MirrorY ? -1.0 : 1.0;
          for (int k = 0; k < gxs.Length; k++) {
            var x0 = gsMX * gxs[k] + gcT * gsMY * gys[k];
            var y0 = gbT * gsMX * gxs[k] + gsMY * gys[k];
            var rotX = x0 * gcR - y0 * gsR;
            var rotY = x0 * gsR + y0 * gcR;
            childXs.Add((gce.OffsetX + rotX) * childGroup.ScaleX);
            childYs.Add((gce.OffsetY + rotY) * childGroup.ScaleY);
          }
        }
      } else {
        GetBRepSamplePoints(e.Shape, out var csx, out var csy);
        childXs.AddRange(csx);
        childYs.AddRange(csy);
      }
      var worldCorners = new Pnt[childXs.Count];
      for (int k = 0; k < childXs.Count; k++) {
        var x0 = sMX * childXs[k] + cT * sMY * childYs[k];
        var y0 = bT * sMX * childXs[k] + sMY * childYs[k];
        var px = x0 * cR - y0 * sR;
        var py = x0 * sR + y0 * cR;
        var (gx, gy) = _AccTrsf.TransformPoint(px, py);
        // Then apply outermost body transform to get final world position.
        worldCorners[k] = new Pnt(gx, gy, 0).Transformed(bodyTransform);
      }

      var worldBox = new Bnd_Box();
      foreach (var c in worldCorners) worldBox.Add(c);
      _StartAabbMin = worldBox.CornerMin();
      _StartAabbMax = worldBox.CornerMax();

      // OBB corners in world space (for diamond rendering).
      // Group children are containers without a meaningful BRep; their drag box
      // stays axis-aligned.
      Pnt[] obbWorld = null;
      // An oriented box is built only for a non-group child whose box yields exactly four corners;
      // otherwise obbWorld stays null and the AABB path is used.
      if (!(e.Shape is Group2D)) {
        _GetBRepCorners(e.Shape, out var obbXs, out var obbYs);
        if (obbXs.Length == 4) {
          obbWorld = new Pnt[4];
          for (int k = 0; k < 4; k++) {
            var x0 = sMX * obbXs[k] + cT * sMY * obbYs[k];
            var y0 = bT * sMX * obbXs[k] + sMY * obbYs[k];
            var px = x0 * cR - y0 * sR;
            var py = x0 * sR + y0 * cR;
            var (gx, gy) = _AccTrsf.TransformPoint(px, py);
            obbWorld[k] = new Pnt(gx, gy, 0).Transformed(bodyTransform);
          }
        }
      }

      // Rotate mode uses the world AABB directly with an identity transformation, as in group
      // mode.
      if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate) {
        _ScaleAction.Box = new Bnd_Box(_StartAabbMin, _StartAabbMax);
        _ScaleAction.Transformation = default;
        _ScaleAction.SkewX = 0;
        _ScaleAction.SkewY = 0;
      } else if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.OBB
          && obbWorld != null) {
        // Decomposes the world parallelogram. Edge 0→1 gives the box angle, and both edges are
        // rotated back by it. The local X length is the width, the Y component of edge 0→3 is the
        // height (negative means mirrored), and its X component is the shear. Example: corners
        // (0,0),(4,0),(5,2),(1,2) give angle 0, width 4, height 2 and SkewX atan(1/2).
        var ox0 = new Vec(obbWorld[0], obbWorld[1]);
        var oy0 = new Vec(obbWorld[0], obbWorld[3]);
        var boxAngle = Math.Atan2(ox0.Y, ox0.X);
        var oLocalX = ox0.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -boxAngle);
        var oLocalY = oy0.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -boxAngle);
        // Keeps the gizmo box from collapsing to zero size on a degenerate edge.
        const double minDim = 0.001;
        double oLX = oLocalX.X;
        double oLY = oLocalY.Y;
        double oLocalSkew = oLocalY.X;
        bool obbMirrorY = oLY < 0;
        if (obbMirrorY) oLY = -oLY;
        double obbFinalX = Math.Max(Math.Abs(oLX), minDim);
        double obbFinalY = Math.Max(oLY, minDim);
        _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(obbFinalX, obbFinalY, 0));
        _ScaleAction.SkewX = Math.Atan(oLocalSkew / obbFinalY);
        _ScaleAction.SkewY = 0;
        var oMir = new Trsf();
        if (obbMirrorY) oMir.SetMirror(Ax2.ZOX);
        var oRot = new Trsf();
        oRot.SetRotation(Ax1.OZ, boxAngle);
        // The OCCT product applies the mirror first, then the rotation, then the translation to
        // corner 0.
        oMir = oRot.Multiplied(oMir);
        var oTrsl = new Trsf();
        oTrsl.SetTranslation(obbWorld[0].ToVec());
        _ScaleAction.Transformation = oTrsl.Multiplied(oMir);
      } else {
        var aabbW = _StartAabbMax.X - _StartAabbMin.X;
        var aabbH = _StartAabbMax.Y - _StartAabbMin.Y;
        _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(aabbW, aabbH, 0));
        _ScaleAction.Transformation = new Trsf(_StartAabbMin.ToVec());
        _ScaleAction.SkewX = 0;
        _ScaleAction.SkewY = 0;
      }
    }

    /// <summary>
    /// Drag-in-progress flags. Each is set by the first preview of its operation and cleared by the
    /// matching Finished handler or OnToolsStop.
    /// </summary>
    private bool _IsScaling, _IsMoving, _IsRotating, _IsSkewing;
    /// <summary>
    /// Set when the target contains a vector-union object. Scale and skew previews then return
    /// without changing anything, and the Finished handler only warns and rebuilds.
    /// </summary>
    private bool _VectorUnionAffineBlocked;
    // First preview after a new capture: lock each axis's mirror state from the
    // drag direction so the user's intent survives crossing the shape's centre.
    private bool _IsDragInitialized;
    private bool _IsDragInvertedX;
    private bool _IsDragInvertedY;
    /// <summary>
    /// Captures the start values for a drag. For a resizable child it records the lengths of the
    /// images of (lw,0) and (0,lh) under _AccTrsf; images (6,8) and (0,5) would give 10 and 5. It
    /// also records body-local box corners, the parent inverse, mirror flags and rotation. Group
    /// mode records the group's dimensions.
    /// </summary>
    private void _CaptureStartState() {
      _StartPosition = Entity.Body.Position;
      if (_IsChildMode) {
        var e = _DeepChild;
        _StartChildOffsetX = e.OffsetX; _StartChildOffsetY = e.OffsetY;
        if (e.Shape is IResizableShape irs) {
          irs.GetDimensions(out var lw, out var lh);
          // Project the child's local X/Y axes via the accumulated parent transform to display space.
          var wdx = _AccTrsf.TransformVector(lw, 0); var wdy = _AccTrsf.TransformVector(0, lh);
          _StartWidth = Math.Sqrt(wdx.Item1 * wdx.Item1 + wdx.Item2 * wdx.Item2);
          _StartHeight = Math.Sqrt(wdy.Item1 * wdy.Item1 + wdy.Item2 * wdy.Item2);
          _StartChildLocalW = lw; _StartChildLocalH = lh;
          // Corners come in the order of _GetBRepCorners, so corner 0→1 is the X edge and 0→3 the
          // Y edge, which the scale paths rely on.
          _GetBRepCorners(e.Shape, out var cxs, out var cys);
          double cT = Math.Tan(e.SkewX), bT = Math.Tan(e.SkewY);
          double cosR = Math.Cos(e.Rotation), sinR = Math.Sin(e.Rotation);
          double sX = e.MirrorX ? -1 : 1, sY = e.MirrorY ? -1 : 1;
          _StartChildCorners = new Pnt[cxs.Length];
          for (int i = 0; i < cxs.Length; i++) {
            double lx = sX * cxs[i] + cT * sY * cys[i];
            double ly = bT * sX * cxs[i] + sY * cys[i];
            double rx = lx * cosR - ly * sinR, ry = lx * sinR + ly * cosR;
            var (wcx, wcy) = _AccTrsf.TransformPoint(rx, ry);
            _StartChildCorners[i] = new Pnt(wcx, wcy, 0);
          }
          _StartParentAccTrsfInv = _ParentAccTrsfInv;
          _StartChildMirrorX = e.MirrorX; _StartChildMirrorY = e.MirrorY;
          _StartChildRotation = e.Rotation;
        } else {
          // A non-resizable child uses _AccTrsf.ScaleX/ScaleY as width and height.
          _StartWidth = _AccTrsf.ScaleX;
          _StartHeight = _AccTrsf.ScaleY;
          if (!(e.Shape is Group2D)) _StartChildCorners = null;
        }
      } else {
        Entity.GetDimensions(out _StartWidth, out _StartHeight);
      }
    }

    /// <summary>
    /// The first scale event captures state. In group mode it then replaces the width and height
    /// with the world AABB extents and keeps a copy of that box as the anchor reference. When the
    /// body has a Z rotation above 1e-10 rad, it also snapshots per-child state for
    /// _ProcessAABBScale_RotatedGroup.
    /// </summary>
    private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args) {
      if (VectorUnionTransformGuard.ContainsVectorUnionObject(_IsChildMode ? _DeepChild?.Shape : (Shape)Entity)) {
        _IsScaling = true; _VectorUnionAffineBlocked = true; return;
      }
      if (!_IsScaling) {
        _CaptureStartState();
        _IsDragInitialized = false;
        _IsScaling = true;
        if (!_IsChildMode) {
          Entity.GetDimensions(out _StartGroupWidth, out _StartGroupHeight);
          _StartWidth = _StartAabbMax.X - _StartAabbMin.X;
          _StartHeight = _StartAabbMax.Y - _StartAabbMin.Y;
          _OrigStartAabbMin = _StartAabbMin;
          _OrigStartAabbMax = _StartAabbMax;
          var eBodyRot = Entity.Body.Rotation;
          var eZAngle = Group2D.ExtractZRotation(eBodyRot);
          if (Math.Abs(eZAngle) > 1e-10) {
            _CaptureGroupSkewStartState();
          }
        }
      }

      // Child-mode scaling: delegate to helpers that work with body-local corners.
      if (_IsChildMode) {
        // Child mode takes the oriented path only for a non-group child with the gizmo in OBB
        // mode. The arguments are kept so the finish can replay them.
        _LastChildScaleArgs = args;
        _LastChildScaleWasOBB = _ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.OBB && !(_DeepChild?.Shape is Group2D);
        if (_LastChildScaleWasOBB) {
          _ProcessOBBScale_Child(args, false);
          return;
        }
        _ProcessAABBScale_Child(args, false);
        return;
      }

      // The first preview latches which side is being pulled, from the sign of the handle
      // direction on each axis.
      if (!_IsDragInitialized) {
        _IsDragInvertedX = args.Direction.X < 0;
        _IsDragInvertedY = args.Direction.Y < 0;
        _IsDragInitialized = true;
      }

      // The inversion flag cancels the direction sign, so pulling outward grows the size on either
      // side. Example: direction.X -1 and DeltaSum 5 give -5, which is flipped to +5, so a width
      // of 30 becomes 35.
      var signedDelta = new XY(
          args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
          args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));
      double newW = _StartWidth + signedDelta.X;
      double newH = _StartHeight + signedDelta.Y;

      // Guard against zero/negative dimensions during AABB preview
      if (Math.Abs(newW) < 0.001) newW = 0.001 * Math.Sign(newW);
      if (Math.Abs(newH) < 0.001) newH = 0.001 * Math.Sign(newH);
      if (newW == 0) newW = 0.001;
      if (newH == 0) newH = 0.001;

      double displayW = Math.Abs(newW);
      double displayH = Math.Abs(newH);

      // Offset of the box origin when pulling toward the negative direction.
      var scaleDelta = new Vec(0, 0, 0);
      if (signedDelta.X != 0 && _IsDragInvertedX)
        scaleDelta.X -= signedDelta.X;
      if (signedDelta.Y != 0 && _IsDragInvertedY)
        scaleDelta.Y -= signedDelta.Y;

      if (_IsChildMode) {
        _ScaleAction_Preview_Child(displayW, displayH, scaleDelta);
        _ResolveDeepChild();
        _UpdateActions_Child();
        // Negative-sign markers are meaningless in child mode, so the label has no flip suffix.
      } else {
        // Compute per-axis scale factors for line positioning.
        double newWActual = newW;
        double newHActual = newH;
        // Stored because the finish handler applies the last previewed size instead of recomputing
        // it from its own arguments.
        _LastPreviewNewW = newWActual;
        _LastPreviewNewH = newHActual;
        // A start extent of 0.001 or less gives factor 1, so a flat box is not divided by zero.
        double scaleFactorX = _StartWidth > 0.001 ? newWActual / _StartWidth : 1.0;
        double scaleFactorY = _StartHeight > 0.001 ? newHActual / _StartHeight : 1.0;

        // Compute scaled AABB using anchor-based scaling:
        // Anchor stays at the corner farthest from mouse; moving corner scales.
        var anchorX = _IsDragInvertedX ? _OrigStartAabbMax.X : _OrigStartAabbMin.X;
        var anchorY = _IsDragInvertedY ? _OrigStartAabbMax.Y : _OrigStartAabbMin.Y;
        var scaledAabbMin = new Pnt(
            anchorX + (_OrigStartAabbMin.X - anchorX) * scaleFactorX,
            anchorY + (_OrigStartAabbMin.Y - anchorY) * scaleFactorY, 0);
        var scaledAabbMax = new Pnt(
            anchorX + (_OrigStartAabbMax.X - anchorX) * scaleFactorX,
            anchorY + (_OrigStartAabbMax.Y - anchorY) * scaleFactorY, 0);
        var displayAabbMin = new Pnt(Math.Min(scaledAabbMin.X, scaledAabbMax.X), Math.Min(scaledAabbMin.Y, scaledAabbMax.Y), 0);
        var displayAabbMax = new Pnt(Math.Max(scaledAabbMin.X, scaledAabbMax.X), Math.Max(scaledAabbMin.Y, scaledAabbMax.Y), 0);

        // Standard AABB path: draw the preview as four straight HintLines around
        // the scaled AABB.
        _EnsurePreviewLines();
        _UpdatePreviewLinesFromAABB(displayAabbMin, displayAabbMax);

        // BoxScaleLiveAction box at the origin, translated to the scaled AABB minimum.
        var boundingSize = new Pnt(scaledAabbMax.X - scaledAabbMin.X,
            scaledAabbMax.Y - scaledAabbMin.Y, 0);
        // The gizmo box uses absolute sizes at the reordered minimum, so it stays valid while the
        // drag crosses the anchor.
        _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(Math.Abs(boundingSize.X), Math.Abs(boundingSize.Y), 0));
        var minPoint = new Pnt(Math.Min(scaledAabbMin.X, scaledAabbMax.X), Math.Min(scaledAabbMin.Y, scaledAabbMax.Y), 0);
        _ScaleAction.Transformation = new Trsf(minPoint.ToVec());
        _ScaleAction.SkewX = 0;
        _ScaleAction.SkewY = 0;
      }
      // Flip suffixes appear only in group mode, when the signed width or height went negative.
      bool dragInvX = newW < 0 && !_IsChildMode;
      bool dragInvY = newH < 0 && !_IsChildMode;
      string signLabel = "";
      if (dragInvX && dragInvY) signLabel = $" {Tr.T("Common_FlipXY")}";
      else if (dragInvX) signLabel = $" {Tr.T("Common_FlipX")}";
      else if (dragInvY) signLabel = $" {Tr.T("Common_FlipY")}";

      string label = _IsChildMode ? $"{Tr.T("Common_SubObjects")}: {displayW:F2} x {displayH:F2}" :
          $"{Tr.T("Common_Group")}: {displayW:F2} x {displayH:F2}{signLabel}";

      if (_HudElements[0] == null) {
        _HudElements[0] = new LabelHudElement();
        Add(_HudElements[0]);
      }
      // The label shows absolute sizes with two decimals.
      _HudElements[0].SetValue(label);
    }

    private double _LastPreviewNewW, _LastPreviewNewH;

    private void _ScaleAction_Preview_Child(double displayW, double displayH, Vec aabbOffset) {
      var e = _DeepChild;
      if (!(e?.Shape is IResizableShape irs)) return;
      var (lox, loy) = _ParentAccTrsfInv.TransformVector(aabbOffset.X, aabbOffset.Y);
      e.OffsetX = _StartChildOffsetX + lox;
      e.OffsetY = _StartChildOffsetY + loy;
      var (lw, lh) = _ParentAccTrsfInv.TransformVector(displayW, displayH);
      irs.SetDimensions(Math.Abs(lw), Math.Abs(lh));
      _InvalidateChain();
    }

    /// <summary>
    /// Scales the child along its own box axes, using the body-local start corners. Corner 0 plus
    /// the X and Y edges define a frame, and each corner is expressed in that frame by Cramer's
    /// rule, scaled per axis about the anchor, and rebuilt. With apply false it only previews; with
    /// apply true it also writes mirror, dimensions and offset.
    /// </summary>
    private void _ProcessOBBScale_Child(BoxScaleLiveAction.EventArgs args, bool apply) {
      if (_StartChildCorners == null || _StartChildCorners.Length < 4) return;
      var e = _DeepChild;
      if (!(e?.Shape is IResizableShape irs)) return;
      var oc = _StartChildCorners;
      var o = oc[0]; var ax = oc[1]; var ay = oc[3];
      var axV = new Vec(o, ax);
      var ayV = new Vec(o, ay);
      double sW = Math.Max(axV.Magnitude(), 0.001);
      double sH = Math.Max(ayV.Magnitude(), 0.001);

      if (!_IsDragInitialized) {
        _IsDragInvertedX = args.Direction.X < 0;
        _IsDragInvertedY = args.Direction.Y < 0;
        _IsDragInitialized = true;
      }
      var signedDelta = new XY(
          args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
          args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));
      double previewAbsW = sW + signedDelta.X;
      double previewAbsH = sH + signedDelta.Y;
      if (Math.Abs(previewAbsW) < 0.001)
        previewAbsW = Math.Sign(previewAbsW) == 0 ? 0.001 : 0.001 * Math.Sign(previewAbsW);
      if (Math.Abs(previewAbsH) < 0.001)
        previewAbsH = Math.Sign(previewAbsH) == 0 ? 0.001 : 0.001 * Math.Sign(previewAbsH);

      double scaleFactorX = previewAbsW / sW;
      double scaleFactorY = previewAbsH / sH;
      // The anchor parameter on each axis is 0 at corner 0's side for a positive direction, 1 at
      // the far side for a negative one, and 0.5 (the midpoint) when that axis is not dragged.
      double anchorU = args.Direction.X > 0 ? 0.0 : args.Direction.X < 0 ? 1.0 : 0.5;
      double anchorV = args.Direction.Y > 0 ? 0.0 : args.Direction.Y < 0 ? 1.0 : 0.5;
      var anchor = o.Translated(axV.Multiplied(anchorU).Added(ayV.Multiplied(anchorV)));
      // Determinant of the two edges; near zero means they are parallel or degenerate.
      double denom = axV.X * ayV.Y - axV.Y * ayV.X;
      Pnt[] scaledWorld = new Pnt[4];
      // Degenerate edges fall back to an orthonormal frame built from the X edge, or from +X if
      // that edge has no length.
      if (Math.Abs(denom) < 1e-10) {
        var axN = axV.Magnitude() > 1e-10 ? axV.Normalized() : new Vec(1, 0, 0);
        var ayN = new Vec(-axN.Y, axN.X, 0);
        for (int k = 0; k < 4; k++) {
          var v = new Vec(anchor, oc[k]);
          scaledWorld[k] = anchor.Translated(axN.Multiplied(v.Dot(axN) * scaleFactorX)
              .Added(ayN.Multiplied(v.Dot(ayN) * scaleFactorY)));
        }
      } else {
        for (int k = 0; k < 4; k++) {
          var v = new Vec(anchor, oc[k]);
          // Cramer's rule for v = uF·axV + vF·ayV. Example: axV (4,0), ayV (0,2) and v (2,1) give
          // denom 8, uF 0.5 and vF 0.5.
          double uF = (v.X * ayV.Y - v.Y * ayV.X) / denom;
          double vF = (axV.X * v.Y - axV.Y * v.X) / denom;
          scaledWorld[k] = anchor.Translated(axV.Multiplied(uF * scaleFactorX).Added(ayV.Multiplied(vF * scaleFactorY)));
        }
      }
      // The scaled corners are body-local; they are moved to world space for the hint lines and
      // the gizmo box.
      var _worldBodyTrsf = Entity.Body.GetTransformation();
      var ws0 = scaledWorld[0].Transformed(_worldBodyTrsf);
      var ws1 = scaledWorld[1].Transformed(_worldBodyTrsf);
      var ws2 = scaledWorld[2].Transformed(_worldBodyTrsf);
      var ws3 = scaledWorld[3].Transformed(_worldBodyTrsf);
      _EnsurePreviewLines();
      _UpdatePreviewLines(ws0, ws1, ws2, ws3);
      // Same parallelogram decomposition as _UpdateActions_Child, so the gizmo follows the scaled
      // oriented box.
      var wEdgeX = new Vec(ws0, ws1);
      var wEdgeY = new Vec(ws0, ws3);
      double boxAngle = Math.Atan2(wEdgeX.Y, wEdgeX.X);
      var localEdgeX = wEdgeX.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -boxAngle);
      var localEdgeY = wEdgeY.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -boxAngle);
      const double minDim = 0.001;
      double obbPBoxW = Math.Max(Math.Abs(localEdgeX.X), minDim);
      bool obbPBoxMirrY = localEdgeY.Y < 0;
      double obbPBoxH = localEdgeY.Y; if (obbPBoxH < 0) obbPBoxH = -obbPBoxH;
      obbPBoxH = Math.Max(obbPBoxH, minDim);
      _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(obbPBoxW, obbPBoxH, 0));
      _ScaleAction.SkewX = Math.Atan(localEdgeY.X / obbPBoxH);
      _ScaleAction.SkewY = 0;
      var obbPMir = new Trsf();
      if (obbPBoxMirrY) obbPMir.SetMirror(Ax2.ZOX);
      var obbPRot = new Trsf();
      obbPRot.SetRotation(Ax1.OZ, boxAngle);
      obbPMir = obbPRot.Multiplied(obbPMir);
      var obbPTrsl = new Trsf();
      obbPTrsl.SetTranslation(ws0.ToVec());
      _ScaleAction.Transformation = obbPTrsl.Multiplied(obbPMir);

      // A negative factor toggles the start mirror flag. The dimensions become the start local
      // size times the factor's magnitude, and the offset places the child's box minimum, after
      // its rotation, skew and mirror, on scaled corner 0 in the parent frame.
      if (apply) {
        _SaveDeepChildUndo();
        bool flipX = scaleFactorX < 0; bool flipY = scaleFactorY < 0;
        e.MirrorX = flipX ? !_StartChildMirrorX : _StartChildMirrorX;
        e.MirrorY = flipY ? !_StartChildMirrorY : _StartChildMirrorY;
        irs.SetDimensions(Math.Abs(_StartChildLocalW * scaleFactorX), Math.Abs(_StartChildLocalH * scaleFactorY));
        irs.GetBoundingBoxMin(out var bmMinX, out var bmMinY);
        var tGX = Math.Tan(e.SkewX); var tGY = Math.Tan(e.SkewY);
        double cosR = Math.Cos(e.Rotation), sinR = Math.Sin(e.Rotation);
        double gSX = e.MirrorX ? -1 : 1, gSY = e.MirrorY ? -1 : 1;
        double fBMX = gSX * bmMinX + tGX * gSY * bmMinY;
        double fBMY = tGY * gSX * bmMinX + gSY * bmMinY;
        double rBMX = fBMX * cosR - fBMY * sinR;
        double rBMY = fBMX * sinR + fBMY * cosR;
        // Uses the parent inverse captured at drag start, not the current one.
        var (parentCornerX, parentCornerY) = _StartParentAccTrsfInv.TransformPoint(scaledWorld[0].X, scaledWorld[0].Y);
        e.OffsetX = parentCornerX - rBMX;
        e.OffsetY = parentCornerY - rBMY;
        _InvalidateChain();
      }
      string label = $"{Tr.T("Common_SubObjects")}: {Math.Abs(previewAbsW):F2} x {Math.Abs(previewAbsH):F2}";
      if (_HudElements[0] == null) { _HudElements[0] = new LabelHudElement(); Add(_HudElements[0]); }
      _HudElements[0].SetValue(label);
    }

    /// <summary>
    /// Scales the child's world AABB about the anchor. The preview draws the scaled box; on apply,
    /// the child's own start corners are scaled about the same world anchor, and the resulting
    /// parallelogram is decomposed into new skew, mirror, dimensions and offset while the rotation
    /// is kept (negated for a single-axis flip).
    /// </summary>
    private void _ProcessAABBScale_Child(BoxScaleLiveAction.EventArgs args, bool apply) {
      if (_StartChildCorners == null || _StartChildCorners.Length < 4) return;
      var e = _DeepChild;
      if (!(e?.Shape is IResizableShape irs)) return;

      var startMin = _StartAabbMin;
      var startMax = _StartAabbMax;
      // Start extents below 0.001 are raised to 0.001, so the scale factors stay finite.
      double startAabbW = Math.Max(startMax.X - startMin.X, 0.001);
      double startAabbH = Math.Max(startMax.Y - startMin.Y, 0.001);

      if (!_IsDragInitialized) {
        _IsDragInvertedX = args.Direction.X < 0;
        _IsDragInvertedY = args.Direction.Y < 0;
        _IsDragInitialized = true;
      }
      var signedDelta = new XY(
          args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
          args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));
      double previewAbsW = startAabbW + signedDelta.X;
      double previewAbsH = startAabbH + signedDelta.Y;
      if (Math.Abs(previewAbsW) < 0.001) previewAbsW = Math.Sign(previewAbsW) == 0 ? 0.001 : 0.001 * Math.Sign(previewAbsW);
      if (Math.Abs(previewAbsH) < 0.001) previewAbsH = Math.Sign(previewAbsH) == 0 ? 0.001 : 0.001 * Math.Sign(previewAbsH);
      double scaleFactorX = previewAbsW / startAabbW;
      double scaleFactorY = previewAbsH / startAabbH;
      // The anchor is the world AABB side opposite the pulled handle.
      var anchorX = _IsDragInvertedX ? startMax.X : startMin.X;
      var anchorY = _IsDragInvertedY ? startMax.Y : startMin.Y;

      // Scale the displayed AABB corners about the anchor for the preview.
      var startCorners = new Pnt[] {
          new Pnt(startMin.X, startMin.Y, 0),
          new Pnt(startMax.X, startMin.Y, 0),
          new Pnt(startMax.X, startMax.Y, 0),
          new Pnt(startMin.X, startMax.Y, 0)
      };
      var scaledCorners = new Pnt[4];
      for (int k = 0; k < 4; k++) {
        scaledCorners[k] = new Pnt(
            anchorX + (startCorners[k].X - anchorX) * scaleFactorX,
            anchorY + (startCorners[k].Y - anchorY) * scaleFactorY, 0);
      }
      var scaledBox = new Bnd_Box();
      foreach (var c in scaledCorners) scaledBox.Add(c);
      var scaledMin = scaledBox.CornerMin();
      var scaledMax = scaledBox.CornerMax();

      _EnsurePreviewLines();
      // A child group is drawn as its axis-aligned box; other children are drawn from the four
      // scaled corners.
      if (_DeepChild?.Shape is Group2D)
        _UpdatePreviewLinesFromAABB(scaledMin, scaledMax);
      else
        _UpdatePreviewLines(scaledCorners[0], scaledCorners[1], scaledCorners[2], scaledCorners[3]);

      _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(scaledMax.X - scaledMin.X, scaledMax.Y - scaledMin.Y, 0));
      _ScaleAction.Transformation = new Trsf(scaledMin.ToVec());
      _ScaleAction.SkewX = 0;
      _ScaleAction.SkewY = 0;

      if (apply) {
        _SaveDeepChildUndo();
        var bodyTransform = Entity.Body.GetTransformation();
        var bodyTransformInv = bodyTransform.Inverted();
        // A negative previewed size on an axis means that axis was dragged through the anchor.
        bool flipX = previewAbsW < 0; bool flipY = previewAbsH < 0;
        // A flip on a single axis reverses the sense of rotation.
        double newRotation = flipX ^ flipY ? -_StartChildRotation : _StartChildRotation;

        // Scale the child's corners about the anchor in world space,
        // then transform them back to body-local space.
        var scaledChildCorners = new Pnt[4];
        // Corners go to world, are scaled there about the anchor, and return to body-local, so the
        // scale acts in the same frame as the preview.
        for (int k = 0; k < 4; k++) {
          var oldWC = _StartChildCorners[k].Transformed(bodyTransform);
          var scaledWC = new Pnt(
              anchorX + (oldWC.X - anchorX) * scaleFactorX,
              anchorY + (oldWC.Y - anchorY) * scaleFactorY, 0);
          scaledChildCorners[k] = scaledWC.Transformed(bodyTransformInv);
        }

        // Child edge vectors in parent-group local coordinates.
        var (lgEd0x, lgEd0y) = _StartParentAccTrsfInv.TransformVector(
            scaledChildCorners[1].X - scaledChildCorners[0].X, scaledChildCorners[1].Y - scaledChildCorners[0].Y);
        var (lgEd1x, lgEd1y) = _StartParentAccTrsfInv.TransformVector(
            scaledChildCorners[3].X - scaledChildCorners[0].X, scaledChildCorners[3].Y - scaledChildCorners[0].Y);

        var childOrigW = Math.Max(_StartChildLocalW, 0.001);
        var childOrigH = Math.Max(_StartChildLocalH, 0.001);

        // Decompose cornerTrsf (child-local axis → parent frame) around the new rotation.
        Affine2D cornerTrsf = new Affine2D {
          M11 = lgEd0x / childOrigW, M12 = lgEd1x / childOrigH,
          M21 = lgEd0y / childOrigW, M22 = lgEd1y / childOrigH,
        };
        var (dSkewX, dSkewY, dMirX, dMirY, dScaleW, dScaleH) = cornerTrsf.DecomposeWithRotation(newRotation);
        double newW = Math.Max(childOrigW * dScaleW, 0.001);
        double newH = Math.Max(childOrigH * dScaleH, 0.001);

        e.Rotation = newRotation;
        e.SkewX = dSkewX; e.SkewY = dSkewY;
        e.MirrorX = dMirX; e.MirrorY = dMirY;
        irs.SetDimensions(newW, newH);

        // Translate so the shape's bounding-box minimum lands on the first scaled corner.
        var (pLg0x, pLg0y) = _StartParentAccTrsfInv.TransformPoint(scaledChildCorners[0].X, scaledChildCorners[0].Y);
        irs.GetBoundingBoxMin(out var bmMinX, out var bmMinY);
        var m = Affine2D.RotSkewMirror(newRotation, dSkewX, dSkewY, dMirX, dMirY);
        e.OffsetX = pLg0x - m.M11 * bmMinX - m.M12 * bmMinY;
        e.OffsetY = pLg0y - m.M21 * bmMinX - m.M22 * bmMinY;
        _InvalidateChain();
      }
      string label = $"{Tr.T("Common_SubObjects")}: {Math.Abs(previewAbsW):F2} x {Math.Abs(previewAbsH):F2}";
      if (_HudElements[0] == null) { _HudElements[0] = new LabelHudElement(); Add(_HudElements[0]); }
      _HudElements[0].SetValue(label);
    }

    /// <summary>
    /// Ends a scale drag. A blocked vector-union drag only warns and rebuilds. Otherwise child mode
    /// replays the last preview with apply, and group mode resizes from the last previewed size and
    /// then restores the anchor. Negative scale is baked, bounds are recalculated, the gizmo is
    /// rebuilt and undo is committed.
    /// </summary>
    private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args) {
      _RemovePreviewLines();
      // A total delta within 1e-10 counts as a click: nothing changes and nothing is committed.
      var effectiveDelta = Math.Abs(args.DeltaSum) > 1e-10;
      if (_VectorUnionAffineBlocked) {
        _VectorUnionAffineBlocked = false;
        _IsScaling = false; _LastChildScaleArgs = null;
        VectorUnionTransformGuard.Warn();
        _UpdateActions(); return;
      }
      if (_IsChildMode && _LastChildScaleArgs != null && effectiveDelta) {
        if (_LastChildScaleWasOBB)
          _ProcessOBBScale_Child(_LastChildScaleArgs, true);
        else
          _ProcessAABBScale_Child(_LastChildScaleArgs, true);
        _LastChildScaleArgs = null;
      } else if (!_IsChildMode && effectiveDelta) {
        var newW = _LastPreviewNewW;
        var newH = _LastPreviewNewH;
        var bodyRot = Entity.Body.Rotation;
        var zAngle = Group2D.ExtractZRotation(bodyRot);
        bool hasRotation = Math.Abs(zAngle) > 1e-10;
        // Restore original body position so SetDimensions works in body-space coordinates.
        Entity.Body.Position = _StartPosition;
        // A rotated group with a snapshot is resized child by child. Otherwise the group
        // dimensions scale by the ratio of world AABB sizes; for example, start AABB width 30,
        // group width 20 and final width 45 give 20·1.5 = 30.
        if (hasRotation && _StartGroupSkewChildCorners != null) {
          Entity.SaveChildrenUndo();
          _ProcessAABBScale_RotatedGroup(newW, newH);
        } else {
          double factorX = _StartWidth > 0.001 ? newW / _StartWidth : 1.0;
          double factorY = _StartHeight > 0.001 ? newH / _StartHeight : 1.0;
          Entity.SetDimensionsSigned(_StartGroupWidth * factorX, _StartGroupHeight * factorY);
        }
        // After resizing non-rotated groups, recompute position so the anchor stays in place.
        if (!hasRotation || _StartGroupSkewChildCorners == null) {
          _UpdateActions_Group();
          // dragInv: user was pulling toward negative direction (X- or Y-).
          bool dragInvX = newW < 0;
          bool dragInvY = newH < 0;
          double anchorX = !_IsDragInvertedX ? _OrigStartAabbMin.X : _OrigStartAabbMax.X;
          double mx = !_IsDragInvertedX ? (dragInvX ? _StartAabbMax.X : _StartAabbMin.X) : (dragInvX ? _StartAabbMin.X : _StartAabbMax.X);
          double anchorY = !_IsDragInvertedY ? _OrigStartAabbMin.Y : _OrigStartAabbMax.Y;
          double my = !_IsDragInvertedY ? (dragInvY ? _StartAabbMax.Y : _StartAabbMin.Y) : (dragInvY ? _StartAabbMin.Y : _StartAabbMax.Y);
          Entity.Body.Position = new Pnt(_StartPosition.X + anchorX - mx, _StartPosition.Y + anchorY - my, _StartPosition.Z);
        }
      }
      // Resets all per-drag scale state, so the next drag captures fresh values.
      _IsScaling = false;
      _IsDragInitialized = false;
      _LastChildScaleArgs = null;
      _StartChildCorners = null;
      _StartGroupSkewChildCorners = null;
      _StartGroupSkewChildObbCorners = null;
      _StartGroupSkewChildParams = null;
      // Bake negative scale before commit, so undo captures the shown geometry.
      bool hasDrag = Math.Abs(args.DeltaSum) > 1e-10;
      if (hasDrag) {
        Entity.BakeNegativeScale();
        _RecalculateChainBounds();
      }

      _HudElements.ForEach(Remove);
      _HudElements.Fill(null);
      _ResolveDeepChild();
      _UpdateActions();
      // Committed only after the gizmo is rebuilt, and only for a real drag.
      if (hasDrag) CoreContext.Current.UndoHandler.Commit();
      WorkspaceController.Invalidate();
    }
    /// <summary>
    /// Callback handed to UpdateSurfaceArtworkPreview. It ends the move or rotate without applying
    /// anything, clears the lines and label, and rebuilds the gizmo.
    /// </summary>
    private void _CancelSurfaceArtwork() {
      _IsMoving = _IsRotating = false;
      _RemovePreviewLines();
      _HudElements.ForEach(Remove); _HudElements.Fill(null);
      _UpdateActions();
    }

    /// <summary>
    /// The first move event captures start state and the gizmo transformation; every later event
    /// works from them and the accumulated delta.
    /// </summary>
    private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args) {
      if (!_IsMoving) {
        _CaptureStartState();
        _IsMoving = true;
        _StartGizmoTransformation = _ScaleAction.Transformation;
      }

      if (_IsChildMode) {
        _MovePreview_Child(args);
        return;
      }

      _MovePreview_Group(args);
    }

    /// <summary>
    /// Group move preview. The surface projection and artwork preview get the translation, and the
    /// start AABB is shifted by the same delta for the lines and the gizmo box.
    /// </summary>
    private void _MovePreview_Group(BoxScaleLiveAction.MoveEventArgs args) {
      _SurfaceProjection?.SetAnalyticBodyPreview(new Trsf(new Vec(args.DeltaSum.X, args.DeltaSum.Y, 0)));
      _ScaleAction.UpdateSurfaceArtworkPreview(new Trsf(new Vec(args.DeltaSum.X, args.DeltaSum.Y, 0)),
        _CancelSurfaceArtwork);
      var newStart = new Pnt(_StartAabbMin.X + args.DeltaSum.X, _StartAabbMin.Y + args.DeltaSum.Y, 0);
      var newEnd = new Pnt(_StartAabbMax.X + args.DeltaSum.X, _StartAabbMax.Y + args.DeltaSum.Y, 0);

      _EnsurePreviewLines();
      _UpdatePreviewLinesFromAABB(newStart, newEnd);

      var newW = newEnd.X - newStart.X;
      var newH = newEnd.Y - newStart.Y;
      _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(newW, newH, 0));
      _ScaleAction.Transformation = new Trsf(newStart.ToVec());
    }

    /// <summary>
    /// Child move preview. Lines follow the child's own corners (or the AABB for a child group),
    /// and the gizmo keeps its start transformation with the delta applied after it.
    /// </summary>
    private void _MovePreview_Child(BoxScaleLiveAction.MoveEventArgs args) {
      var e = _DeepChild;
      if (e == null) return;
      var delta = new Vec(args.DeltaSum.X, args.DeltaSum.Y, 0);
      var bodyTransform = Entity.Body.GetTransformation();

      // Preview lines from child's own corners + delta (not parent AABB)
      if (_StartChildCorners != null && _StartChildCorners.Length >= 4) {
        _EnsurePreviewLines();
        if (_DeepChild?.Shape is Group2D) {
          _UpdatePreviewLinesFromAABB(
              new Pnt(_StartAabbMin.X + delta.X, _StartAabbMin.Y + delta.Y, 0),
              new Pnt(_StartAabbMax.X + delta.X, _StartAabbMax.Y + delta.Y, 0));
        } else {
          var movedC = new Pnt[4];
          for (int k = 0; k < 4; k++)
            movedC[k] = _StartChildCorners[k].Transformed(bodyTransform).Translated(delta);
          _UpdatePreviewLines(movedC[0], movedC[1], movedC[2], movedC[3]);
        }
      }

      var deltaTrsl = new Trsf(delta);
      _ScaleAction.Transformation = deltaTrsl.Multiplied(_StartGizmoTransformation);
    }

    /// <summary>
    /// Ends a move; a zero delta commits nothing. Child mode maps the child's origin to world, adds
    /// the delta, maps it back to body-local and then into the parent frame as the new offset.
    /// Group mode first lets the gizmo try surface placement; if that handles the move, no position
    /// is set and no commit happens here.
    /// </summary>
    private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args) {
      _IsMoving = false;
      _RemovePreviewLines();
      var handler = Entity.Body.Model.UndoHandler;
      bool moved = false;
      var totalDelta = args.DeltaSum;
      if (!totalDelta.IsEqual(default(Vec), 1e-10, 1e-10)) {
        if (_IsChildMode) {
          _SaveDeepChildUndo();
          var e = _DeepChild;
          if (e != null) {
            // The translation of _AccTrsf is the child's origin in body-local space.
            var bodyTransform = Entity.Body.GetTransformation();
            // The translation of _AccTrsf is the child's origin in body-local space, moved to
            // world by the body transform.
            var groupCenter = new Pnt(_AccTrsf.Tx, _AccTrsf.Ty, 0).Transformed(bodyTransform);
            var newWorldPos = new Pnt(groupCenter.X + totalDelta.X,
                                       groupCenter.Y + totalDelta.Y, groupCenter.Z);
            // Inverse-transform the new world position to body-local space.
            var newBodyLocal = newWorldPos.Transformed(bodyTransform.Inverted());
            var (lo, loy) = _ParentAccTrsfInv.TransformPoint(newBodyLocal.X, newBodyLocal.Y);
            e.OffsetX = lo;
            e.OffsetY = loy;
          }
          _InvalidateChain();
        } else {
          var newPos = new Pnt(_StartPosition.X + totalDelta.X,
                        _StartPosition.Y + totalDelta.Y, _StartPosition.Z);
          // Returns true when the surface handled the placement; the body position is then left as
          // it is.
          moved = sender.HandleSurfacePlacement(
              newPos, Entity.Body.Rotation);
          if (!moved) {
            Entity.Body.Position = newPos;
          }
        }
        if (!moved) {
          _RecalculateChainBounds();
          handler.Commit();
        }
      }
      _HudElements.ForEach(Remove);
      _HudElements.Fill(null);
      _ResolveDeepChild();
      _UpdateActions();
      WorkspaceController.Invalidate();
    }

    /// <summary>
    /// The first rotate event captures the pivot and start values, including the child's transform
    /// for child mode. Shift snaps to 15°: 0.3 rad (17.2°) divided by 15° rounds to 1, giving 15°.
    /// </summary>
    private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args) {
      if (!_IsRotating) {
        _IsRotating = true;
        _CaptureStartState();
        _StartRotation = Entity.Body.Rotation;
        // The pivot arrives in gizmo-local coordinates and is moved to world by the gizmo's
        // current transformation.
        _StartWorldRotationCenter = args.RotationCenter.Transformed(_ScaleAction.Transformation);
        if (_IsChildMode) {
          _StartChildRotation = _DeepChild.Rotation;
          _StartChildSkewX = _DeepChild.SkewX;
          _StartChildSkewY = _DeepChild.SkewY;
          _StartRotAccOriginX = _AccTrsf.Tx;
          _StartRotAccOriginY = _AccTrsf.Ty;
          _StartRotParentAccTrsfInv = _ParentAccTrsfInv;
        }
      }

      double angle = args.DeltaSum;
      if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift)) {
        const double snapAngle = 15.0 * Math.PI / 180.0; // 15 degrees
        angle = Math.Round(angle / snapAngle) * snapAngle;
      }
      _LastRotateAngle = angle;

      if (_IsChildMode) {
        _RotatePreview_Child(angle, _StartWorldRotationCenter);
      } else {
        _RotatePreview_Group(angle, _StartWorldRotationCenter);
      }

      if (_HudElements[0] == null) {
        _HudElements[0] = new LabelHudElement();
        Add(_HudElements[0]);
      }
      _HudElements[0].SetValue($"{Tr.T("Common_Rotation")}: {angle * 180.0 / Math.PI:F1}°");
    }

    /// <summary>
    /// Rotates the four start AABB corners about the pivot for the lines. The gizmo box becomes the
    /// AABB of the rotated corners, in world coordinates, with an identity transformation.
    /// </summary>
    private void _RotatePreview_Group(double angle, Pnt rotationCenter) {
      // Rotate the AABB corners around rotationCenter
      var tempTrsf = new Trsf();
      tempTrsf.SetRotation(new Ax1(rotationCenter, Dir.DZ), angle);
      _ScaleAction.UpdateSurfaceArtworkPreview(tempTrsf,
        _CancelSurfaceArtwork);

      // Rotate the AABB corners (_StartAabbMin, _StartAabbMax)
      var aabb0 = _StartAabbMin.Transformed(tempTrsf);
      var aabb1 = new Pnt(_StartAabbMax.X, _StartAabbMin.Y, 0).Transformed(tempTrsf);
      var aabb2 = _StartAabbMax.Transformed(tempTrsf);
      var aabb3 = new Pnt(_StartAabbMin.X, _StartAabbMax.Y, 0).Transformed(tempTrsf);

      _EnsurePreviewLines();
      _UpdatePreviewLines(aabb0, aabb1, aabb2, aabb3);

      // The box follows the rotated corners so corner markers track the geometry
      var rotatedAABB = new Bnd_Box();
      rotatedAABB.Add(aabb0);
      rotatedAABB.Add(aabb1);
      rotatedAABB.Add(aabb2);
      rotatedAABB.Add(aabb3);

      _ScaleAction.Box = rotatedAABB;
      _ScaleAction.Transformation = default;  // No translation needed, corners already rotated
      _ScaleAction.RotationCenter = rotationCenter;

    }

    /// <summary>
    /// Child rotate preview. A child group rotates its world AABB; other children rotate their own
    /// world corners. Either way the gizmo box is the AABB of the result, and the pivot stays at
    /// the start centre.
    /// </summary>
    private void _RotatePreview_Child(double angle, Pnt rotationCenter) {
      var e = _DeepChild;
      if (e == null) return;

      // Rotated preview around the rotation center
      var rotTemp = new Trsf();
      rotTemp.SetRotation(new Ax1(rotationCenter, Dir.DZ), angle);

      if (e.Shape is Group2D) {
        var aabbCs = new Pnt[] {
            new Pnt(_StartAabbMin.X, _StartAabbMin.Y, 0),
            new Pnt(_StartAabbMax.X, _StartAabbMin.Y, 0),
            new Pnt(_StartAabbMax.X, _StartAabbMax.Y, 0),
            new Pnt(_StartAabbMin.X, _StartAabbMax.Y, 0)
        };
        var rotBox = new Bnd_Box();
        for (int k = 0; k < 4; k++) {
          aabbCs[k] = aabbCs[k].Transformed(rotTemp);
          rotBox.Add(aabbCs[k]);
        }
        _EnsurePreviewLines();
        _UpdatePreviewLines(aabbCs[0], aabbCs[1], aabbCs[2], aabbCs[3]);
        _ScaleAction.Box = rotBox;
        _ScaleAction.Transformation = default;
      } else if (_StartChildCorners != null && _StartChildCorners.Length >= 4) {
        var bodyTransform = Entity.Body.GetTransformation();
        var rotatedCs = new Pnt[4];
        var rotBox = new Bnd_Box();
        for (int k = 0; k < 4; k++) {
          rotatedCs[k] = _StartChildCorners[k].Transformed(bodyTransform).Transformed(rotTemp);
          rotBox.Add(rotatedCs[k]);
        }
        _EnsurePreviewLines();
        _UpdatePreviewLines(rotatedCs[0], rotatedCs[1], rotatedCs[2], rotatedCs[3]);
        _ScaleAction.Box = rotBox;
        _ScaleAction.Transformation = default;
      }

      _ScaleAction.RotationCenter = _StartWorldRotationCenter;
    }

    /// <summary>
    /// Ends a rotate using the last snapped angle. Child mode rebuilds the child's linear map,
    /// rotates it in the parent frame, and splits the result into rotation, skew and dimensions.
    /// Group mode rotates the body position about the pivot and prefixes a Z rotation, unless
    /// surface placement takes over.
    /// </summary>
    private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args) {
      _IsRotating = false;
      _RemovePreviewLines();

      bool moved = false;
      var handler = Entity.Body.Model.UndoHandler;
      var angle = _LastRotateAngle;

      if (!args.DeltaSum.IsEqual(0, 1e-10)) {
        var pivot = _StartWorldRotationCenter;
        var rot = new Trsf();
        rot.SetRotation(new Ax1(pivot, Dir.DZ), angle);

        if (_IsChildMode) {
          _SaveDeepChildUndo();
          var e = _DeepChild;
          if (e != null) {
            // Rebuild the child's linear part after rotating in the parent frame,
            // then extract skew and per-axis magnitude factors.
            double cableSX = _StartChildMirrorX ? -1.0 : 1.0;
            double cableSY = _StartChildMirrorY ? -1.0 : 1.0;
            double ccR = Math.Cos(_StartChildRotation);
            double ssR = Math.Sin(_StartChildRotation);
            double cT  = Math.Tan(_StartChildSkewX);
            double bT  = Math.Tan(_StartChildSkewY);
            double sll = cableSX * (ccR - ssR * bT);
            double cll = cableSY * (ccR * cT - ssR);
            double slg = cableSX * (ssR + ccR * bT);
            double clg = cableSY * (ssR * cT + ccR);
            // Conjugates the world rotation by the parent's linear part, G⁻¹·R(angle)·G, so the
            // rotation is expressed in the parent frame, and applies it to the child's map.
            var _gl =_ParentAccTrsf.LinearPart;
            var _glInv =_gl.Inverted();
            double ccA = Math.Cos(angle);
            double ssA = Math.Sin(angle);
            double glm_11 = ccA * _gl.M11 - ssA * _gl.M21;
            double glm_12 = ccA * _gl.M12 - ssA * _gl.M22;
            double glm_21 = ssA * _gl.M11 + ccA * _gl.M21;
            double glm_22 = ssA * _gl.M12 + ccA * _gl.M22;
            double ILm_11 = _glInv.M11 * glm_11 + _glInv.M12 * glm_21;
            double ILm_12 = _glInv.M11 * glm_12 + _glInv.M12 * glm_22;
            double ILm_21 = _glInv.M21 * glm_11 + _glInv.M22 * glm_21;
            double ILm_22 = _glInv.M21 * glm_12 + _glInv.M22 * glm_22;
            double lwsm_11 = ILm_11 * sll + ILm_12 * slg;
            double lwsm_12 = ILm_11 * cll + ILm_12 * clg;
            double lwsm_21 = ILm_21 * sll + ILm_22 * slg;
            double lwsm_22 = ILm_21 * cll + ILm_22 * clg;
            // Removing R(finalAngle) leaves tm, the skew, mirror and scale part. Example: with an
            // identity parent, tm equals the start skew-mirror map, so skew and dimensions stay
            // unchanged and only the rotation grows by angle.
            double finalAngle = _StartChildRotation + angle;
            double ccF = Math.Cos(finalAngle);
            double ssF = Math.Sin(finalAngle);
            double tm_11 = ccF * lwsm_11 + ssF * lwsm_21;
            double tm_12 = ccF * lwsm_12 + ssF * lwsm_22;
            double tm_21 = -ssF * lwsm_11 + ccF * lwsm_21;
            double tm_22 = -ssF * lwsm_12 + ccF * lwsm_22;
            // Per-axis magnitude factors.
            double aMx = tm_11 * cableSX;
            double aMy = tm_22 * cableSY;
            // Extract sign-corrected skew ratios.
            double corrSkewX = Math.Abs(tm_11) > 1e-10 ? tm_21 / tm_11 : 0;
            double corrSkewY = Math.Abs(tm_22) > 1e-10 ? tm_12 / tm_22 : 0;
            e.Rotation   = finalAngle;
            e.SkewX      = Math.Atan(corrSkewY);
            e.SkewY      = Math.Atan(corrSkewX);
            if (e.Shape is IResizableShape irs2) {
              double cableW = Math.Max(Math.Abs(aMx * _StartChildLocalW), 0.001);
              double cableH = Math.Max(Math.Abs(aMy * _StartChildLocalH), 0.001);
              irs2.SetDimensions(cableW, cableH);
            }

            // Set offset from the child origin rotated around the pivot.
            var cableBT = Entity.Body.GetTransformation();
            var  cablePivot = new Pnt(_StartRotAccOriginX, _StartRotAccOriginY, 0).Transformed(cableBT);
            var cableRotated = cablePivot.Transformed(rot);
            var cableNew = cableRotated.Transformed(cableBT.Inverted());
            var (clox, cloy) = _StartRotParentAccTrsfInv.TransformPoint(cableNew.X, cableNew.Y);
            e.OffsetX = clox;
            e.OffsetY = cloy;
          }
          _InvalidateChain();
        } else {
          // The body position rotates about the pivot, and the world Z rotation is multiplied onto
          // the start rotation quaternion.
          var newPos = _StartPosition.Transformed(rot);
          var totalAngle = new Quaternion(Dir.DZ.ToVec(), angle).Multiplied(_StartRotation);
          moved = sender.HandleSurfacePlacement(newPos, totalAngle);
          if (!moved) {
            Entity.Body.Position = newPos;
            Entity.Body.Rotation = totalAngle;
          }
        }
        if (!moved) {
          _RecalculateChainBounds();
          handler.Commit();
        }
      }

      _HudElements.ForEach(Remove);
      _HudElements.Fill(null);
      _ResolveDeepChild();
      _UpdateActions();
      WorkspaceController.Invalidate();
    }

    /// <summary>Returns world corners for the current selection target.</summary>
    private Pnt[] _GetWorldCorners() {
      // Child group: the start AABB corners. Other children: their box corners through their own
      // transform, _AccTrsf and the body transform. Group mode: the stored world AABB corners.
      // Returns null when the child has no shape.
      var tBody = Entity.Body.GetTransformation();
      if (_IsChildMode) {
        var e = _DeepChild;
        if (e?.Shape == null) return null;
        if (e.Shape is Group2D) {
          return new Pnt[] {
              new Pnt(_StartAabbMin.X, _StartAabbMin.Y, 0),
              new Pnt(_StartAabbMax.X, _StartAabbMin.Y, 0),
              new Pnt(_StartAabbMax.X, _StartAabbMax.Y, 0),
              new Pnt(_StartAabbMin.X, _StartAabbMax.Y, 0)
          };
        }
        _GetBRepCorners(e.Shape, out var oXs, out var oYs);
        double cR = Math.Cos(e.Rotation), sR = Math.Sin(e.Rotation);
        double cT = Math.Tan(e.SkewX), bT = Math.Tan(e.SkewY);
        double sX = e.MirrorX ? -1 : 1, sY = e.MirrorY ? -1 : 1;
        var corners = new Pnt[oXs.Length];
        for (int k = 0; k < oXs.Length; k++) {
          double lx = sX * oXs[k] + cT * sY * oYs[k];
          double ly = bT * sX * oXs[k] + sY * oYs[k];
          double rx = lx * cR - ly * sR, ry = lx * sR + ly * cR;
          var (gx, gy) = _AccTrsf.TransformPoint(rx, ry);
          corners[k] = new Pnt(gx, gy, 0).Transformed(tBody);
        }
        return corners;
      } else {
        // _StartAabbMin/Max are already world-space (captured by _UpdateActions)
        return new Pnt[] {
            _StartAabbMin,
            new Pnt(_StartAabbMax.X, _StartAabbMin.Y, 0),
            _StartAabbMax,
            new Pnt(_StartAabbMin.X, _StartAabbMax.Y, 0)
        };
      }
    }

    /// <summary>
    /// Returns world OBB corners for a child Group2D: the group's local box corners →
    /// skew/rotate → accumulated parent transform → body transform.
    /// </summary>
    private Pnt[] _GetChildGroupObbCorners() {
      var e = _DeepChild;
      if (!(e?.Shape is Group2D childGroup)) return null;

      // Corners run from the box minimum around to (left, top), matching the corner order used
      // elsewhere.
      childGroup.GetDimensions(out var lw, out var lh);
      childGroup.GetBoundingBoxMin(out var lLeft, out var lBottom);

      double cR = Math.Cos(e.Rotation);
      double sR = Math.Sin(e.Rotation);
      double cT = Math.Tan(e.SkewX);
      double bT = Math.Tan(e.SkewY);
      double sX = e.MirrorX ? -1 : 1;
      double sY = e.MirrorY ? -1 : 1;

      var localXs = new double[] { lLeft, lLeft + lw, lLeft + lw, lLeft };
      var localYs = new double[] { lBottom, lBottom, lBottom + lh, lBottom + lh };

      var bodyTransform = Entity.Body.GetTransformation();
      var worldCorners = new Pnt[4];
      for (int k = 0; k < 4; k++) {
        double lx = sX * localXs[k] + cT * sY * localYs[k];
        double ly = bT * sX * localXs[k] + sY * localYs[k];
        double rx = lx * cR - ly * sR;
        double ry = lx * sR + ly * cR;
        var (gx, gy) = _AccTrsf.TransformPoint(rx, ry);
        worldCorners[k] = new Pnt(gx, gy, 0).Transformed(bodyTransform);
      }
      return worldCorners;
    }

    /// <summary>
    /// The first skew event captures corners, the start box and the outline lines. Handle 4 shears
    /// X with the top edge fixed, 6 shears X with the bottom fixed, 5 shears Y with the right edge
    /// fixed and 7 with the left fixed. Example for handle 7: box x 0..10 and tan 0.5 move the
    /// corner at x = 10 up by 5.
    /// </summary>
    private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args) {
      if (VectorUnionTransformGuard.ContainsVectorUnionObject(_IsChildMode ? _DeepChild?.Shape : (Shape)Entity)) {
        _IsSkewing = true; _VectorUnionAffineBlocked = true; return;
      }
      if (!_IsSkewing) {
        _IsSkewing = true;
        _CaptureStartState();
        if (_IsChildMode) {
          _StartChildSkewX = _DeepChild.SkewX;
          _StartChildSkewY = _DeepChild.SkewY;
          _StartChildGroupObbCorners = null;
          if (_DeepChild.Shape is Group2D) {
            // A child group also keeps its oriented corners, which the skew apply shears instead
            // of the AABB.
            _StartChildGroupObbCorners = _GetChildGroupObbCorners();
          }
        } else {
          _CaptureGroupSkewStartState();
        }
        _StartSkewCorners = _GetWorldCorners();
        _StartSkewBox = new Bnd_Box();
        if (_StartSkewCorners != null)
          foreach (var sc in _StartSkewCorners)
            _StartSkewBox.Add(sc);
        // Outline lines are created once per drag and removed in SkewFinished.
        _SkewObbLines = new HintLine[4];
        for (int i = 0; i < 4; i++) {
          _SkewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid) { Color = Colors.ActionBlue };
          Add(_SkewObbLines[i]);
        }
      }

      SetHintMessage(Strings.Hint_DragMidpoints_Skew);

      double skewAngle = args.DeltaSum;
      // Shift snaps to 5° steps.
      if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift)) {
        const double snapAngle = 5.0 * Math.PI / 180.0;
        skewAngle = Math.Round(skewAngle / snapAngle) * snapAngle;
      }
      // Handles 5 and 6 measure the angle in the opposite sense, so their sign is reversed.
      if (args.HandleIndex == 5 || args.HandleIndex == 6) skewAngle = -skewAngle;
      _CurrentSkewAngle = skewAngle;
      _LastSkewHandleIndex = args.HandleIndex;

      // Returns after updating the angle state when there are no start corners.
      if (_StartSkewCorners == null || _StartSkewBox.IsVoid()) return;

      var oMin = _StartSkewBox.CornerMin();
      var oMax = _StartSkewBox.CornerMax();
      var tanA = Math.Tan(skewAngle);

      // Skew: shift opposite corners by tan(angle) * extent
      var skewedCorners = new Pnt[4];
      for (int k = 0; k < 4; k++) {
        var c = _StartSkewCorners[k];
        double newX = c.X, newY = c.Y;
        switch (args.HandleIndex) {
          case 4: newX = c.X + (oMax.Y - c.Y) * tanA; break;
          case 5: newY = c.Y + (oMax.X - c.X) * tanA; break;
          case 6: newX = c.X + (c.Y - oMin.Y) * tanA; break;
          case 7: newY = c.Y + (c.X - oMin.X) * tanA; break;
        }
        skewedCorners[k] = new Pnt(newX, newY, 0);
      }

      // Draws the sheared outline as a closed quadrilateral.
      for (int k = 0; k < 4; k++)
        _SkewObbLines[k].Set(skewedCorners[k], skewedCorners[(k + 1) % 4]);

      var skewBox = new Bnd_Box();
      foreach (var sc in skewedCorners) skewBox.Add(sc);

      // The gizmo box becomes the AABB of the sheared corners, in world coordinates with no
      // transformation.
      _ScaleAction.Box = skewBox;
      _ScaleAction.Transformation = default;
      _ScaleAction.SkewX = 0;
      _ScaleAction.SkewY = 0;

      if (_HudElements[0] == null) {
        _HudElements[0] = new LabelHudElement();
        Add(_HudElements[0]);
      }
      _HudElements[0].SetValue($"{Tr.T("Common_Shear")}: {skewAngle * 180.0 / Math.PI:F1}°");
    }

    /// <summary>Applies skew distortion from drag corners back to the child's local OBB.</summary>
    private void _ApplySkewToChild(Pnt[] skewedCorners) {
      var e = _DeepChild;
      if (!(e?.Shape is IResizableShape irs)) return;
      // Current dimensions are the unit for the edge ratios; anything below 1e-10 is raised to
      // 0.001 so the division stays finite.
      irs.GetDimensions(out var currentWidth, out var currentHeight);
      if (currentWidth < 1e-10) currentWidth = 0.001;
      if (currentHeight < 1e-10) currentHeight = 0.001;

      var bodyTransform = Entity.Body.GetTransformation();
      var bodyTransformInv = bodyTransform.Inverted();

      // World corners to decompose; a child group uses its own skewed OBB.
      var corners = skewedCorners;
      // For a child group, its own oriented box is sheared with the same start box, angle and
      // handle.
      if (e.Shape is Group2D && _StartChildGroupObbCorners != null) {
        var oC = _StartChildGroupObbCorners;
        var mMin = _StartSkewBox.CornerMin();
        var mMax = _StartSkewBox.CornerMax();
        var tanG = Math.Tan(_CurrentSkewAngle);
        corners = new Pnt[4];
        for (int k = 0; k < 4; k++) {
          var c = oC[k];
          double nX = c.X, nY = c.Y;
          switch (_LastSkewHandleIndex) {
            case 4: nX = c.X + (mMax.Y - c.Y) * tanG; break;
            case 5: nY = c.Y + (mMax.X - c.X) * tanG; break;
            case 6: nX = c.X + (c.Y - mMin.Y) * tanG; break;
            case 7: nY = c.Y + (c.X - mMin.X) * tanG; break;
          }
          corners[k] = new Pnt(nX, nY, 0);
        }
      }

      // Transform to body-local space
      var localOrigin = corners[0].Transformed(bodyTransformInv);
      var localXEnd = corners[1].Transformed(bodyTransformInv);
      var localYEnd = corners[3].Transformed(bodyTransformInv);

      // Transform to the parent group frame
      var (poLX, poLY) = _ParentAccTrsfInv.TransformPoint(localOrigin.X, localOrigin.Y);
      var (poRX, poRY) = _ParentAccTrsfInv.TransformPoint(localXEnd.X, localXEnd.Y);
      var (poTX, poTY) = _ParentAccTrsfInv.TransformPoint(localYEnd.X, localYEnd.Y);

      // cornerTrsf
      Affine2D stcTrsf = new Affine2D {
        M11 = (poRX - poLX) / currentWidth,
        M12 = (poTX - poLX) / currentHeight,
        M21 = (poRY - poLY) / currentWidth,
        M22 = (poTY - poLY) / currentHeight,
      };
      // The rotation is kept, and the new skew, mirror and scale factors come from the
      // decomposition.
      var (skewX, skewY, mirrorX, mirrorY, scaleW, scaleH) = stcTrsf.DecomposeWithRotation(e.Rotation);
      double newW = Math.Max(currentWidth * scaleW, 0.001);
      double newH = Math.Max(currentHeight * scaleH, 0.001);
      irs.SetDimensions(newW, newH);
      irs.GetBoundingBoxMin(out var bmMinX, out var bmMinY);
      var bxh = Affine2D.RotSkewMirror(e.Rotation, skewX, skewY, mirrorX, mirrorY);
      e.SkewX = skewX;
      e.SkewY = skewY;
      e.MirrorX = mirrorX;
      e.MirrorY = mirrorY;
      // Places the box minimum on sheared corner 0, as in the scale apply.
      e.OffsetX = poLX - bxh.M11 * bmMinX - bxh.M12 * bmMinY;
      e.OffsetY = poLY - bxh.M21 * bmMinX - bxh.M22 * bmMinY;
      _InvalidateChain();
    }

    /// <summary>Captures each child's start params and world corners for group skew/scale.</summary>
    private void _CaptureGroupSkewStartState() {
      // Snapshots every direct child in the same order as Entity.Children. Points map through the
      // child's transform, Entity's scale and the body transform. A nested group stores the world
      // AABB of its grandchildren plus its oriented box corners; other children store sample
      // points and box corners.
      var children = Entity.Children;
      int n = children.Count;
      var trsf = Entity.Body.GetTransformation();
      double sX = Entity.ScaleX;
      double sY = Entity.ScaleY;
      _StartGroupSkewChildCorners = new Pnt[n][];
      _StartGroupSkewChildObbCorners = new Pnt[n][];
      _StartGroupSkewChildParams = new (double, double, double, double, double, bool, bool, double, double)[n];
      for (int k = 0; k < n; k++) {
        var e = children[k];
        double lw = 0, lh = 0;
        if (e.Shape is IResizableShape irs) irs.GetDimensions(out lw, out lh);
        _StartGroupSkewChildParams[k] = (e.OffsetX, e.OffsetY, e.Rotation, e.SkewX, e.SkewY,
            e.MirrorX, e.MirrorY, lw, lh);
        // An empty child group takes the else branch and is treated like a plain shape.
        if (e.Shape is Group2D childGroup && childGroup.Children.Count > 0) {
          // For nested groups: compute corners as AABB of all grandchildren in world space.
          double cR = Math.Cos(e.Rotation), sR = Math.Sin(e.Rotation);
          double cT = Math.Tan(e.SkewX), bT = Math.Tan(e.SkewY);
          double sX2 = e.MirrorX ? -1 : 1, sY2 = e.MirrorY ? -1 : 1;
          var groupAABB = new Bnd_Box();
          foreach (var gc in childGroup.Children) {
            GetBRepSamplePoints(gc.Shape, out var gxs, out var gys);
            var gcR = Math.Cos(gc.Rotation);
            var gsR = Math.Sin(gc.Rotation);
            var gcT = Math.Tan(gc.SkewX);
            var gbT = Math.Tan(gc.SkewY);
            var gsMX = gc.MirrorX ? -1.0 : 1.0;
            var gsMY = gc.MirrorY ? -1.0 : 1.0;
            for (int j = 0; j < gxs.Length; j++) {
              var x0 = gsMX * gxs[j] + gcT * gsMY * gys[j];
              var y0 = gbT * gsMX * gxs[j] + gsMY * gys[j];
              var rotX = x0 * gcR - y0 * gsR;
              var rotY = x0 * gsR + y0 * gcR;
              var childX = (gc.OffsetX + rotX) * childGroup.ScaleX;
              var childY = (gc.OffsetY + rotY) * childGroup.ScaleY;
              var lx = sX2 * childX + cT * sY2 * childY;
              var ly = bT * sX2 * childX + sY2 * childY;
              var rx = lx * cR - ly * sR;
              var ry = lx * sR + ly * cR;
              groupAABB.Add(new Pnt((e.OffsetX + rx) * sX, (e.OffsetY + ry) * sY, 0).Transformed(trsf));
            }
          }
          var aMin = groupAABB.CornerMin();
          var aMax = groupAABB.CornerMax();
          _StartGroupSkewChildCorners[k] = new Pnt[] {
              new Pnt(aMin.X, aMin.Y, 0),
              new Pnt(aMax.X, aMin.Y, 0),
              new Pnt(aMax.X, aMax.Y, 0),
              new Pnt(aMin.X, aMax.Y, 0)
          };
          // Also store non-axis-aligned OBB corners for drag computation (from BREP corners)
          _GetBRepCorners(e.Shape, out var obbCxs, out var obbCys);
          double cosR = cR, sinR = sR;
          var obbCs = new Pnt[obbCxs.Length];
          for (int j = 0; j < obbCxs.Length; j++) {
            var scL = sX2 * obbCxs[j] + cT * sY2 * obbCys[j];
            var sgL = bT * sX2 * obbCxs[j] + sY2 * obbCys[j];
            var rot = scL * cosR - sgL * sinR;
            var rol = scL * sinR + sgL * cosR;
            obbCs[j] = new Pnt((e.OffsetX + rot) * sX, (e.OffsetY + rol) * sY, 0).Transformed(trsf);
          }
          _StartGroupSkewChildObbCorners[k] = obbCs;
        } else {
          double cR = Math.Cos(e.Rotation), sR = Math.Sin(e.Rotation);
          double cT = Math.Tan(e.SkewX), bT = Math.Tan(e.SkewY);
          double sX2 = e.MirrorX ? -1 : 1, sY2 = e.MirrorY ? -1 : 1;
          _GetBRepCorners(e.Shape, out var cxs2, out var cys2);
          var locsC = new Pnt[cxs2.Length];
          for (int j = 0; j < cxs2.Length; j++) {
            var scL = sX2 * cxs2[j] + cT * sY2 * cys2[j];
            var sgL = bT * sX2 * cxs2[j] + sY2 * cys2[j];
            var rot = scL * cR - sgL * sR;
            var rol = scL * sR + sgL * cR;
            locsC[j] = new Pnt((e.OffsetX + rot) * sX, (e.OffsetY + rol) * sY, 0).Transformed(trsf);
          }
          _StartGroupSkewChildObbCorners[k] = locsC;

          // Sample points for AABB
          GetBRepSamplePoints(e.Shape, out var sxs, out var sys);
          var locsS = new Pnt[sxs.Length];
          for (int j = 0; j < sxs.Length; j++) {
            var scL = sX2 * sxs[j] + cT * sY2 * sys[j];
            var sgL = bT * sX2 * sxs[j] + sY2 * sys[j];
            var rot = scL * cR - sgL * sR;
            var rol = scL * sR + sgL * cR;
            locsS[j] = new Pnt((e.OffsetX + rot) * sX, (e.OffsetY + rol) * sY, 0).Transformed(trsf);
          }
          _StartGroupSkewChildCorners[k] = locsS;
        }
      }
    }

    /// <summary>Scales the children of a rotated group about the drag anchor.</summary>
    private void _ProcessAABBScale_RotatedGroup(double newW, double newH) {
      if (_StartGroupSkewChildCorners == null) return;

      double factorX = _StartWidth > 0.001 ? newW / _StartWidth : 1.0;
      double factorY = _StartHeight > 0.001 ? newH / _StartHeight : 1.0;
      double anchorX = _IsDragInvertedX ? _OrigStartAabbMax.X : _OrigStartAabbMin.X;
      double anchorY = _IsDragInvertedY ? _OrigStartAabbMax.Y : _OrigStartAabbMin.Y;
      var inv = Entity.Body.GetTransformation().Inverted();
      double sX = Entity.ScaleX;
      double sY = Entity.ScaleY;
      // A group scale within 1e-10 of zero is treated as 1, so the division stays finite.
      double invSX = Math.Abs(sX) > 1e-10 ? 1.0 / sX : 1.0;
      double invSY = Math.Abs(sY) > 1e-10 ? 1.0 / sY : 1.0;

      // Stops if the children outnumber the snapshot taken at drag start.
      for (int k = 0; k < Entity.Children.Count; k++) {
        if (k >= _StartGroupSkewChildCorners.Length) break;
        var e = Entity.Children[k];
        var origP = _StartGroupSkewChildParams[k];
        double oR = origP.rot, oSX = origP.skX, oSY = origP.skY;
        bool oMX = origP.mirX, oMY = origP.mirY;
        var origD = (Width: origP.dimW, Height: origP.dimH);
        // For a PolyLine in stroke-fill mode (StrokeWidth == 0), preserve geometry by replacing
        // Points with transformed coordinates and resetting transform params to identity.
        if (e.Shape is PolyLine pl && pl.StrokeWidth == 0) {
          var elementRotationZ = Group2D.ExtractZRotation(Entity.Body.Rotation);
          var P0 = Entity.Body.Position;
          var groupTrsf_loop = Affine2D.Translate(P0.X, P0.Y)
              .Multiply(Affine2D.RotSkewMirror(elementRotationZ, 0, 0, false, false));
          var anchorTrsf = Affine2D.Translate(anchorX, anchorY)
              .Multiply(Affine2D.Scale(factorX, factorY))
              .Multiply(Affine2D.Translate(-anchorX, -anchorY));
          var childTrsf = Affine2D.Translate(e.OffsetX, e.OffsetY)
              .Multiply(Affine2D.RotSkewMirror(oR, oSX, oSY, oMX, oMY));
          var scaleTrsf = Affine2D.Scale(invSX, invSY);
          var total = scaleTrsf
              .Multiply(groupTrsf_loop.Inverted())
              .Multiply(anchorTrsf)
              .Multiply(groupTrsf_loop)
              .Multiply(Affine2D.Scale(sX, sY))
              .Multiply(childTrsf);
          pl.Points = new System.Collections.ObjectModel.ObservableCollection<Pnt2d>(
              pl.Points.Select(point => {
                var (nx, ny) = total.TransformPoint(point.X, point.Y);
                return new Pnt2d(nx, ny);
              }));
          // Identity transform: rotation, skew, mirror, and translation all stay at zero
          // since the geometry is now explicit in Points.
          e.OffsetX = e.OffsetY = e.Rotation = e.SkewX = e.SkewY = 0;
          e.MirrorX = e.MirrorY = false;
          continue;
        }
        // Zero start dimensions are raised to 0.001 so the edge ratios stay finite.
        if (origD.Width < 1e-10) origD = (0.001, origD.Height);
        if (origD.Height < 1e-10) origD = (origD.Width, 0.001);

        // Uses the oriented corners when available, falling back to the sample or AABB corners.
        var ocs = _StartGroupSkewChildObbCorners?[k] ?? _StartGroupSkewChildCorners[k];
        var scaledExpr = new Pnt[ocs.Length];
        for (int j = 0; j < ocs.Length; j++) {
          var c = ocs[j];
          scaledExpr[j] = new Pnt(anchorX + (c.X - anchorX) * factorX,
                                  anchorY + (c.Y - anchorY) * factorY, 0);
        }
        var n0 = scaledExpr[0].Transformed(inv);
        var n1 = scaledExpr[1].Transformed(inv);
        var n3 = scaledExpr[3].Transformed(inv);
        // Dividing by the group scale turns body-local coordinates into the group's child frame.
        var lgEd0x = n0.X * invSX; var lgEd0y = n0.Y * invSY;
        var lgEd1x = n1.X * invSX; var lgEd1y = n1.Y * invSY;
        var lgEd2x = n3.X * invSX; var lgEd2y = n3.Y * invSY;
        var cornerTrsfEx = new Affine2D {
          M11 = (lgEd1x - lgEd0x) / origD.Width,
          M12 = (lgEd2x - lgEd0x) / origD.Height,
          M21 = (lgEd1y - lgEd0y) / origD.Width,
          M22 = (lgEd2y - lgEd0y) / origD.Height,
        };
        var (dgSkX, dgSkY, dgMirX, dgMirY, bwAbsG, bhAbsG) = cornerTrsfEx.DecomposeWithRotation(oR);
        double previewBoxWG = Math.Max(origD.Width * bwAbsG, 0.001);
        double previewBoxHG = Math.Max(origD.Height * bhAbsG, 0.001);

        if (e.Shape is IResizableShape irsG)
          irsG.SetDimensions(previewBoxWG, previewBoxHG);

        {
          // Non-resizable children keep a zero box minimum, so their offset is just corner 0.
          double oLeft = 0, oBottom = 0;
          if (e.Shape is IResizableShape irsBM)
            irsBM.GetBoundingBoxMin(out oLeft, out oBottom);
          var mGM = Affine2D.RotSkewMirror(oR, dgSkX, dgSkY, dgMirX, dgMirY);
          e.SkewX = dgSkX;
          e.SkewY = dgSkY;
          e.MirrorX = dgMirX;
          e.MirrorY = dgMirY;
          e.OffsetX = lgEd0x - mGM.M11 * oLeft - mGM.M12 * oBottom;
          e.OffsetY = lgEd0y - mGM.M21 * oLeft - mGM.M22 * oBottom;
        }
      }
      Entity.Invalidate();  // text shapes need re-generation after dimension change
    }

    /// <summary>Applies skew proportionally to all children of the group.</summary>
    private void _ApplyGroupSkew(Pnt[] groupSkewedCorners, int handleIndex) {
      // Shears every direct child with the start box, angle and handle of the group drag. Each
      // child's snapshot corners are sheared, brought back into the group's child frame and
      // decomposed against the child's start rotation into skew, mirror, dimensions and offset.
      if (_StartGroupSkewChildCorners == null || _StartSkewBox == null) return;

      var oMin = _StartSkewBox.CornerMin();
      var oMax = _StartSkewBox.CornerMax();
      var tanA = Math.Tan(_CurrentSkewAngle);

      var inv = Entity.Body.GetTransformation().Inverted();

      // Pre-compute children world transform components
      double sX = Entity.ScaleX;
      double sY = Entity.ScaleY;
      double invSX = Math.Abs(sX) > 1e-10 ? 1.0 / sX : 1.0;
      double invSY = Math.Abs(sY) > 1e-10 ? 1.0 / sY : 1.0;

      var children = Entity.Children;
      for (int k = 0; k < children.Count; k++) {
        if (k >= _StartGroupSkewChildCorners.Length) break;
        var e = children[k];
        // Uses the oriented corners when captured, otherwise the sample or AABB corners.
        var ocs = _StartGroupSkewChildObbCorners?[k] ?? _StartGroupSkewChildCorners[k];
        var origP2 = _StartGroupSkewChildParams[k];
        double oR = origP2.rot;
        double oDW = origP2.dimW;
        double oDH = origP2.dimH;
        if (oDW < 1e-10) oDW = 0.001;
        if (oDH < 1e-10) oDH = 0.001;

        // Apply skew to each of the 4 corners of this child's world OBB
        var scaledWorld = new Pnt[4];
        for (int j = 0; j < 4; j++) {
          var c = ocs[j];
          double nX = c.X, nY = c.Y;
          // Same handle rules as the skew preview, so the result matches the drawn outline.
          switch (handleIndex) {
            case 4: nX = c.X + (oMax.Y - c.Y) * tanA; break;
            case 5: nY = c.Y + (oMax.X - c.X) * tanA; break;
            case 6: nX = c.X + (c.Y - oMin.Y) * tanA; break;
            case 7: nY = c.Y + (c.X - oMin.X) * tanA; break;
          }
          scaledWorld[j] = new Pnt(nX, nY, 0);
        }

        // Inverse-transform corners through group body first, then compute local space coordinates
        var n0 = scaledWorld[0].Transformed(inv);
        var n1 = scaledWorld[1].Transformed(inv);
        var n3 = scaledWorld[3].Transformed(inv);
        var lgEd0x = n0.X * invSX; var lgEd0y = n0.Y * invSY;
        var lgEd1x = n1.X * invSX; var lgEd1y = n1.Y * invSY;
        var lgEd2x = n3.X * invSX; var lgEd2y = n3.Y * invSY;
        var cornerTrsfFx = new Affine2D {
          M11 = (lgEd1x - lgEd0x) / oDW, M12 = (lgEd2x - lgEd0x) / oDH,
          M21 = (lgEd1y - lgEd0y) / oDW, M22 = (lgEd2y - lgEd0y) / oDH,
        };
        // The start rotation is kept; only skew, mirror and size change.
        var (dfSkX, dfSkY, dfMirX, dfMirY, bwAbsF, bhAbsF) = cornerTrsfFx.DecomposeWithRotation(oR);
        double previewW = Math.Max(oDW * bwAbsF, 0.001);
        double previewH = Math.Max(oDH * bhAbsF, 0.001);

        if (e.Shape is IResizableShape irsF)
          irsF.SetDimensions(previewW, previewH);

        double fOLeft = 0, fOBottom = 0;
        if (e.Shape is IResizableShape irsBF)
          irsBF.GetBoundingBoxMin(out fOLeft, out fOBottom);
        var mF = Affine2D.RotSkewMirror(oR, dfSkX, dfSkY, dfMirX, dfMirY);
        e.SkewX = dfSkX;
        e.SkewY = dfSkY;
        e.MirrorX = dfMirX;
        e.MirrorY = dfMirY;
        e.OffsetX = lgEd0x - mF.M11 * fOLeft - mF.M12 * fOBottom;
        e.OffsetY = lgEd0y - mF.M21 * fOLeft - mF.M22 * fOBottom;
      }
      Entity.Invalidate();  // text shapes need re-generation after dimension change
    }

    /// <summary>
    /// Ends a skew. A blocked vector-union drag only warns. Otherwise the sheared corners are
    /// recomputed from the stored angle and handle, applied to the deep child or to all group
    /// children, bounds are recalculated and undo is committed, followed by cleanup.
    /// </summary>
    private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args) {
      if (_VectorUnionAffineBlocked) {
        _VectorUnionAffineBlocked = false; _IsSkewing = false;
        VectorUnionTransformGuard.Warn(); _UpdateActions(); return;
      }
      if (!args.DeltaSum.IsEqual(0, 1e-10) && _StartSkewCorners != null && !_StartSkewBox.IsVoid()) {
        var oMin = _StartSkewBox.CornerMin();
        var oMax = _StartSkewBox.CornerMax();
        var tanA = Math.Tan(_CurrentSkewAngle);
        int hi = _LastSkewHandleIndex;

        var skewedCorners = new Pnt[_StartSkewCorners.Length];
        for (int k = 0; k < _StartSkewCorners.Length; k++) {
          var c = _StartSkewCorners[k];
          double newX = c.X, newY = c.Y;
          switch (hi) {
            case 4: newX = c.X + (oMax.Y - c.Y) * tanA; break;
            case 5: newY = c.Y + (oMax.X - c.X) * tanA; break;
            case 6: newX = c.X + (c.Y - oMin.Y) * tanA; break;
            case 7: newY = c.Y + (c.X - oMin.X) * tanA; break;
          }
          skewedCorners[k] = new Pnt(newX, newY, 0);
        }

        // Child mode snapshots the parent group's children for undo; group mode snapshots Entity's
        // children.
        if (_IsChildMode) {
          _SaveDeepChildUndo();
          _ApplySkewToChild(skewedCorners);
        } else {
          Entity.SaveChildrenUndo();
          _ApplyGroupSkew(skewedCorners, hi);
        }
        _RecalculateChainBounds();

        CoreContext.Current.UndoHandler.Commit();
      }
      // Cleared on every finish, applied or not, so a later drag cannot reuse stale snapshots.
      _IsSkewing = false;
      _StartGroupSkewChildCorners = null;
      _StartGroupSkewChildObbCorners = null;
      _StartGroupSkewChildParams = null;
      _StartChildGroupObbCorners = null;

      // Clean up preview lines
      if (_SkewObbLines != null) {
        foreach (var line in _SkewObbLines) {
          if (line != null) Remove(line);
        }
        _SkewObbLines = null;
      }

      _StartSkewCorners = null;
      _HudElements.ForEach(Remove);
      _HudElements.Fill(null);
      RemoveHintMessage();
      _ResolveDeepChild();
      _UpdateActions();
      WorkspaceController.Invalidate();
    }

    /// <summary>
    /// Mode and box-type changes rebuild the gizmo box; during a drag _UpdateActions ignores them.
    /// </summary>
    private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode mode) {
      _UpdateActions();
    }

    private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType boxType) {
      _UpdateActions();
    }

    /// <summary>Restores the group's body, dimensions and child params to the start-state values.</summary>
    private void _RestoreGroupStartState() {
      Entity.Body.Position = _StartPosition;
      Entity.SetDimensions(_StartGroupWidth, _StartGroupHeight);
      if (_StartGroupSkewChildParams == null) return;
      var children = Entity.Children;
      for (int k = 0; k < children.Count && k < _StartGroupSkewChildParams.Length; k++) {
        var e = children[k];
        var p = _StartGroupSkewChildParams[k];
        e.OffsetX = p.offX; e.OffsetY = p.offY;
        e.Rotation = p.rot; e.SkewX = p.skX; e.SkewY = p.skY;
        e.MirrorX = p.mirX; e.MirrorY = p.mirY;
        if (e.Shape is IResizableShape irs) irs.SetDimensions(p.dimW, p.dimH);
      }
      Entity.Invalidate();  // texts must regenerate after saved-state restore
    }

    /// <summary>
    /// No flat lines are made while a surface projection exists. Otherwise the four lines are
    /// created once and reused until _RemovePreviewLines.
    /// </summary>
    private void _EnsurePreviewLines() {
      if (_SurfaceProjection != null) return;
      if (_PreviewLines != null) return;
      _PreviewLines = new HintLine[4];
      for (int i = 0; i < 4; i++) {
        _PreviewLines[i] = new HintLine(WorkspaceController, HintStyle.Solid) { Color = Colors.ActionBlue };
        Add(_PreviewLines[i]);
      }
    }
    /// <summary>
    /// Draws a closed quadrilateral in corner order; does nothing when the lines were never
    /// created.
    /// </summary>
    private void _UpdatePreviewLines(Pnt p0, Pnt p1, Pnt p2, Pnt p3) {
      if (_PreviewLines == null) return;
      _PreviewLines[0].Set(p0, p1); // bottom-left → bottom-right
      _PreviewLines[1].Set(p1, p2); // bottom-right → top-right
      _PreviewLines[2].Set(p2, p3); // top-right → top-left
      _PreviewLines[3].Set(p3, p0); // top-left → bottom-left
    }
    /// <summary>
    /// Expands a min and max into the four corners, counter-clockwise from the minimum.
    /// </summary>
    private void _UpdatePreviewLinesFromAABB(Pnt aabbMin, Pnt aabbMax) {
      _UpdatePreviewLines(aabbMin,
          new Pnt(aabbMax.X, aabbMin.Y, 0), aabbMax,
          new Pnt(aabbMin.X, aabbMax.Y, 0));
    }
    /// <summary>
    /// Removes the lines and nulls the array, so the next preview creates a new set.
    /// </summary>
    private void _RemovePreviewLines() {
      if (_PreviewLines != null) {
        foreach (var line in _PreviewLines) {
          if (line != null) Remove(line);
        }
        _PreviewLines = null;
      }
    }

    /// <summary>
    /// Registers this class as the editor for its entity type.
    /// </summary>
    [AutoRegister]
    internal static void Register() {
      RegisterEditor<Group2DEditor>();
    }

    /// <summary>
    /// Samples a Shape2D's boundary (or its corners when it can't be sampled)
    /// in child body-local X/Y, without transform.
    /// </summary>
    internal static void GetBRepSamplePoints(TELVIBEX.Core.Shapes.Shape2D shape, out double[] xs, out double[] ys) {
      _GetBRepSamplePoints(shape, out xs, out ys);
    }

    /// <summary>
    /// Picks the cheapest usable outline in order. A Rectangle gives its four points, and a group
    /// recursively samples its children through their transforms and the group scale, falling back
    /// to the group box when empty. After that come lightweight local bounds, then sampled BRep
    /// edges, and finally _GetBRepCorners.
    /// </summary>
    private static void _GetBRepSamplePoints(TELVIBEX.Core.Shapes.Shape2D shape, out double[] xs, out double[] ys) {
      if (shape is Rectangle) { _GetBRepCorners(shape, out xs, out ys); return; }
      if (shape is Group2D childGroup) {
        var xList = new List<double>();
        var yList = new List<double>();
        foreach (var gc in childGroup.Children) {
          if (gc.Shape == null) continue;
          _GetBRepSamplePoints(gc.Shape, out var gxs, out var gys);
          var cR = Math.Cos(gc.Rotation);
          var sR = Math.Sin(gc.Rotation);
          var cT = Math.Tan(gc.SkewX);
          var bT = Math.Tan(gc.SkewY);
          double sX = gc.MirrorX ? -1 : 1;
          double sY = gc.MirrorY ? -1 : 1;
          double gscX = childGroup.ScaleX;
          double gscY = childGroup.ScaleY;
          for (int k = 0; k < gxs.Length; k++) {
            double lx0 = gxs[k], ly0 = gys[k];
            double lxS = sX * lx0;
            double lyS = sY * ly0;
            double lxSK = lxS + cT * lyS;
            double lySK = bT * lxS + lyS;
            double lxSKR = lxSK * cR - lySK * sR;
            double lySKR = lxSK * sR + lySK * cR;
            xList.Add(gscX * (gc.OffsetX + lxSKR));
            yList.Add(gscY * (gc.OffsetY + lySKR));
          }
        }
        if (xList.Count > 0) { xs = xList.ToArray(); ys = yList.ToArray(); }
        else { _GetBRepCorners(shape, out xs, out ys); }
        return;
      }
      if (LightweightBoundsHelper.TryGetShapeLocalBounds(shape, out var lmx, out var lmy, out var lMx, out var lMy)) {
        xs = new[] { lmx, lMx, lMx, lmx };
        ys = new[] { lmy, lmy, lMy, lMy };
        return;
      }
      var brepShape = shape?.GetBRep();
      if (brepShape != null && !brepShape.IsNull()) {
        var edgesExp = brepShape.Edges(false);
        var expCount = edgesExp.Count;
        if (expCount > 0) {
          // More than 2000 edges are summarised by their bounding box instead of being sampled one
          // by one.
          if (expCount > 2000) {
            var bnd = new Bnd_Box();
            BRepBndLib.Add(brepShape, bnd);
            if (!bnd.IsVoid()) {
              var bmn = bnd.CornerMin();
              var bmx = bnd.CornerMax();
              xs = new[] { bmn.X, bmx.X, bmx.X, bmn.X };
              ys = new[] { bmn.Y, bmn.Y, bmx.Y, bmx.Y };
              return;
            }
          }
          var xList = new List<double>();
          var yList = new List<double>();
          foreach (var e in edgesExp) {
            if (BRep_Tool.Degenerated(e)) continue;
            var cv = new BRepAdaptor_Curve(e);
            double f = cv.FirstParameter(), l = cv.LastParameter();
            // Lines get their two end points (k = 0, 1); any other curve gets 17 evenly spaced
            // parameters (k = 0..16). Degenerated edges are skipped.
            int sampleCount = (cv.GetCurveType() == GeomAbs_CurveType.Line) ? 1 : 16;
            for (int k = 0; k <= sampleCount; k++) {
              double t = f + (l - f) * k / sampleCount;
              var pt = cv.Value(t);
              xList.Add(pt.X);
              yList.Add(pt.Y);
            }
          }
          if (xList.Count > 0) {
            xs = xList.ToArray();
            ys = yList.ToArray();
            return;
          }
        }
      }
      _GetBRepCorners(shape, out xs, out ys);
    }

    /// <summary>
    /// Returns the four local corners of a shape's box. Rectangles use their
    /// points; regular polygons use the box of their vertices within the frame.
    /// </summary>
    private static void _GetBRepCorners(Shape2D shape, out double[] xs, out double[] ys) {
      // Returns box corners in the order min, (max,min), max, (min,max), which the scale and skew
      // code uses as origin, X end and Y end.
      if (shape is Rectangle s) {
        xs = new double[] { s.Point0.X, s.Point1.X, s.Point2.X, s.Point3.X };
        ys = new double[] { s.Point0.Y, s.Point1.Y, s.Point2.Y, s.Point3.Y };
        return;
      }
      // The polygon frame spans Point0→Point1 and Point0→Point3, with vertices on a circle of
      // radius 0.5 centred at (0.5,0.5) starting at 90°. Example: three sides give angles 90°,
      // 210° and 330°, so u runs 0.067..0.933 and v runs 0.25..1.0.
      if (shape is Polygon p) {
        var angle0 = new Vec2d(p.Point0, p.Point1);
        var angle1 = new Vec2d(p.Point0, p.Point3);
        int n = Math.Max(p.Sides, 3);

        // Compute min/max of cos/sin for the centered polygon of radius 0.5
        double minCx = double.MaxValue, maxCx = double.MinValue;
        double minCy = double.MaxValue, maxCy = double.MinValue;
        for (int i = 0; i < n; i++) {
          double phi = 90.0 * Math.PI / 180.0 + (i * 2.0 * Math.PI / n);
          double cx = 0.5 * Math.Cos(phi);
          double cy = 0.5 * Math.Sin(phi);
          if (cx < minCx) minCx = cx;
          if (cx > maxCx) maxCx = cx;
          if (cy < minCy) minCy = cy;
          if (cy > maxCy) maxCy = cy;
        }

        // Polygon center is at (0.5, 0.5) of the frame.
        double p0 = 0.5 + minCx, p1 = 0.5 + maxCx;
        double p2 = 0.5 + minCy, p3 = 0.5 + maxCy;
        var p0p = p.Point0;
        var c0 = p0p.Translated(angle0.Multiplied(p0)).Translated(angle1.Multiplied(p2));
        var c1 = p0p.Translated(angle0.Multiplied(p1)).Translated(angle1.Multiplied(p2));
        var c2 = p0p.Translated(angle0.Multiplied(p1)).Translated(angle1.Multiplied(p3));
        var c3 = p0p.Translated(angle0.Multiplied(p0)).Translated(angle1.Multiplied(p3));

        xs = new double[] { c0.X, c1.X, c2.X, c3.X };
        ys = new double[] { c0.Y, c1.Y, c2.Y, c3.Y };
        return;
      }

      // Groups and resizable shapes use their dimensions from the bounding-box minimum.
      if (shape is Group2D grp) {
        grp.GetDimensions(out var gw, out var gh);
        grp.GetBoundingBoxMin(out var left, out var bottom);
        xs = new double[] { left, left + gw, left + gw, left };
        ys = new double[] { bottom, bottom, bottom + gh, bottom + gh };
        return;
      }

      if (shape is IResizableShape resizable) {
        resizable.GetDimensions(out var rw, out var rh);
        resizable.GetBoundingBoxMin(out var rLeft, out var rBottom);
        xs = new double[] { rLeft, rLeft + rw, rLeft + rw, rLeft };
        ys = new double[] { rBottom, rBottom, rBottom + rh, rBottom + rh };
        return;
      }

      if (LightweightBoundsHelper.TryGetShapeLocalBounds(shape, out var mx, out var my, out var oMx, out var oMy)) {
        xs = new double[] { mx, oMx, oMx, mx };
        ys = new double[] { my, my, oMy, oMy };
        return;
      }

      // Native BRep fallback
      var brepShape = shape?.GetBRep();
      if (brepShape != null && !brepShape.IsNull()) {
        var bbox = new Bnd_Box();
        BRepBndLib.Add(brepShape, bbox);
        if (!bbox.IsVoid()) {
          var bmin = bbox.CornerMin();
          var bmax = bbox.CornerMax();
          xs = new double[] { bmin.X, bmax.X, bmax.X, bmin.X };
          ys = new double[] { bmin.Y, bmin.Y, bmax.Y, bmax.Y };
          return;
        }
      }

      // Last resort: a single point at the local origin, so callers expecting four corners get a
      // shorter array and skip their oriented paths.
      xs = new double[] { 0.0 };
      ys = new double[] { 0.0 };
    }

    /// <summary>
    /// With preserveCurrent, a running nested editor that still edits the deep child's shape in
    /// this workspace is kept, and only body references are refreshed. Otherwise the old editor
    /// stops and, in child mode, a new one is created and started after body references are
    /// restored.
    /// </summary>
    private void _UpdateChildEditor(bool preserveCurrent = false) {
      if (preserveCurrent && _IsChildMode && _ChildEditor != null && _ChildEditor.Active
          && _ChildEditor.GetEntity() == _DeepChild?.Shape
          && ReferenceEquals(_ChildEditor.WorkspaceController, WorkspaceController)) {
        EnsureChildBodyReferences(Entity);
        return;
      }

      _StopChildEditor();
      if (_IsChildMode) {
        EnsureChildBodyReferences(Entity);
      }
      if (_IsChildMode) {
        var shape = _DeepChild?.Shape;
        if (shape != null) {
          _ChildEditor = Editor.CreateEditor(shape);
          if (_ChildEditor != null) {
            _ChildEditor.Start();
          }
        }
      }
    }

    /// <summary>
    /// Shape2D children expect a live body reference; loaded files can carry it only on
    /// the root model. Restore it before creating/updating nested editors.
    /// </summary>
    internal static void EnsureChildBodyReferences(Group2D group) {
      // Does nothing when the group or its body is null.
      if (group?.Body != null)
        group.UpdateChildBodies(group.Body);
    }

    /// <summary>
    /// Stops and forgets the nested editor if there is one.
    /// </summary>
    private void _StopChildEditor() {
      if (_ChildEditor != null) {
        _ChildEditor.Stop();
        _ChildEditor = null;
      }
    }

    /// <summary>
    /// Yields the base children first, then the nested editor, so it takes part in workspace
    /// traversal only while one exists.
    /// </summary>
    protected override IEnumerable<WorkspaceControl> GetChildren() {
      foreach (var child in base.GetChildren()) {
        yield return child;
      }
      if (_ChildEditor != null) {
        yield return _ChildEditor;
      }
    }
  }
}
