/*
 * Presents the selected leaf child of a body's nested Group2D hierarchy as if it were an ordinary
 * transformable object, with world position, rotation, bounds and oriented size. Each public
 * member re-resolves the selection by following SelectedChildIndex down from the root group, then
 * caches the owner group, its entry and two affine transforms. Setters convert world values back
 * into the entry's local offset, rotation or Z. They save the owner group's children undo before
 * writing, then refresh bounds and raise change events. The constructor subscribes to the body and
 * to the static Shape.ShapeChanged event, so every instance must be disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Editors.Topology;

/// <summary>Exposes a selected child inside a group as ordinary body transform data to shared editors and panels.</summary>
internal sealed class GroupChildTransformProxy : ITransformable, IPropertyTransformTarget, IDisposable
{
    private readonly Body _Body;
    private readonly Group2D _RootGroup;
    /// <summary>
    /// Groups walked from the root down to the owner group, in order; the last element is the group
    /// that directly holds the selected entry.
    /// </summary>
    private readonly List<Group2D> _GroupChain = [];
    private Group2D? _OwnerGroup;
    private Group2D.ChildEntry? _Entry;
    /// <summary>
    /// Maps owner-group coordinates, including every ancestor's scale and entry transform, into
    /// body-local space. _ChildToBody additionally applies the selected entry's offset, rotation,
    /// skew and mirror.
    /// </summary>
    private Affine2D _ParentToBody = Affine2D.Identity;
    private Affine2D _ChildToBody = Affine2D.Identity;
    private bool _Disposed;

    public event PropertyChangedEventHandler? PropertyChanged;

    private GroupChildTransformProxy(Body body, Group2D rootGroup)
    {
        _Body = body;
        _RootGroup = rootGroup;
        _Body.PropertyChanged += _BodyPropertyChanged;
        // This static event holds a reference to the proxy until Dispose unsubscribes it.
        Shape.ShapeChanged += _ShapeChanged;
    }

    public static bool TryCreate(Body? body, out GroupChildTransformProxy? proxy)
    {
        proxy = null;
        // Fails for a null body or a body whose shape is not a group.
        if (body?.Shape is not Group2D group) return false;

        // Selection bounds require current transformed child BReps; this query must not mutate undo state.
        group.UpdateChildBodies(body);
        var candidate = new GroupChildTransformProxy(body, group);
        // A group with no valid selected path yields no proxy, and the unused candidate is
        // disposed so its event subscriptions are released.
        if (!candidate._ResolveSelection())
        {
            candidate.Dispose();
            return false;
        }

        proxy = candidate;
        return true;
    }

    public Shape? Shape
    {
        get
        {
            // Resolved on every read so the value follows selection changes; null when nothing
            // resolves.
            _ResolveSelection();
            return _Entry?.Shape;
        }
    }

    /// <summary>Confirms that one selection-change transaction still targets its prepared child.</summary>
    internal bool MatchesPreparedChild(Body body, Shape2D child)
    {
        return !_Disposed && ReferenceEquals(body, _Body) && _ResolveSelection() && ReferenceEquals(_Entry!.Shape, child);
    }

    /// <summary>Copies one prepared child and its owner chain without rewriting ancestor selection records.</summary>
    internal Group2D.ChildPlacementCapture CapturePreparedPlacement(Shape2D child)
    {
        if (!MatchesPreparedChild(_Body, child))
            throw new InvalidOperationException("The selected group child changed.");
        return Group2D.CaptureSelectedChildPlacement(_Body, child);
    }

    public bool CanEditZ => true;

    /// <summary>Provides the body used by shared back-face placement calculations.</summary>
    public Body? PlacementBody => _Body;

    public Pnt Position
    {
        get
        {
            if (!_ResolveSelection()) return Pnt.Origin;
            // The child's local origin goes through the group chain and then the body transform. Z
            // comes straight from the entry and is not transformed.
            var (localX, localY) = _ChildToBody.TransformPoint(0.0, 0.0);
            var world = new Pnt(localX, localY, 0.0).Transformed(_Body.GetTransformation());
            return new Pnt(world.X, world.Y, _Entry!.Z);
        }
        set
        {
            if (!_ResolveSelection()) return;

            // Undoes the body transform and then parent-to-body to get an offset in owner-group
            // units. For example, with a root scale of 2 and a body-local target of (20,10), the
            // offset becomes (10,5).
            var local = value.Transformed(_Body.GetTransformation().Inverted());
            // A singular parent transform, such as a zero scale, cannot be inverted, so the write
            // is ignored.
            if (Math.Abs(_ParentToBody.Determinant) < 1e-20) return;
            var (offsetX, offsetY) = _ParentToBody.Inverted().TransformPoint(local.X, local.Y);
            bool xyChanged = Math.Abs(_Entry!.OffsetX - offsetX) > 1e-10 || Math.Abs(_Entry.OffsetY - offsetY) > 1e-10;
            bool zChanged = Math.Abs(_Entry.Z - value.Z) > 1e-10;
            // Writes within tolerance are dropped so no empty undo step is recorded.
            if (!xyChanged && !zChanged) return;

            _OwnerGroup!.SaveChildrenUndo();
            if (xyChanged)
            {
                _Entry.OffsetX = offsetX;
                _Entry.OffsetY = offsetY;
            }
            if (zChanged) _Entry.Z = value.Z;

            // An offset change moves geometry and needs bounds recalculation. A Z-only change just
            // raises the transform notifications.
            if (xyChanged)
                NotifyShapeGeometryChanged();
            else
                _RaiseTransformChanged();
        }
    }

    public Quaternion Rotation
    {
        get
        {
            if (!_ResolveSelection()) return Quaternion.Identity;
            // World rotation about Z is the body's Z rotation, plus each ancestor entry's
            // rotation, plus the entry's own rotation.
            return new Quaternion(Dir.DZ.ToVec(), _GetParentWorldRotation() + _Entry!.Rotation);
        }
        set
        {
            if (!_ResolveSelection()) return;
            // This is the inverse of the getter: ancestor rotations are subtracted so only the
            // entry's local rotation is stored.
            double localRotation = Group2D.ExtractZRotation(value) - _GetParentWorldRotation();
            if (Math.Abs(_Entry!.Rotation - localRotation) <= 1e-10) return;
            _OwnerGroup!.SaveChildrenUndo();
            _Entry.Rotation = localRotation;
            NotifyShapeGeometryChanged();
        }
    }

    private bool _ResolveSelection()
    {
        // Cached state is cleared first, so after a failed resolve _OwnerGroup and _Entry are null
        // and both transforms are identity.
        _GroupChain.Clear();
        _OwnerGroup = null;
        _Entry = null;
        _ParentToBody = Affine2D.Identity;
        _ChildToBody = Affine2D.Identity;

        // Walk from the body root to the leaf selected object, stopping before the
        // ordinary child transform at each level.
        var parentToBody = Affine2D.Identity;
        var group = _RootGroup;
        var visitedGroups = new HashSet<Group2D>();
        while (group != null
            && group.SelectedChildIndex >= 0
            && group.SelectedChildIndex < group.Children.Count)
        {
            // A group reached twice means the chain loops, and resolution fails instead of running
            // forever.
            if (!visitedGroups.Add(group)) return false;
            _GroupChain.Add(group);
            var entry = group.Children[group.SelectedChildIndex];
            if (entry?.Shape == null) return false;

            // The group's own scale is applied before the entry's offset and rotation within it.
            parentToBody = parentToBody.Multiply(Affine2D.Scale(group.ScaleX, group.ScaleY));
            var localTransform =
                Affine2D.Translate(entry.OffsetX, entry.OffsetY)
                    .Multiply(Affine2D.RotSkewMirror(entry.Rotation, entry.SkewX, entry.SkewY,
                        entry.MirrorX, entry.MirrorY));

            // A child group whose selection index is out of range, such as -1, is itself treated
            // as the selected leaf.
            if (entry.Shape is Group2D childGroup
                && childGroup.SelectedChildIndex >= 0
                && childGroup.SelectedChildIndex < childGroup.Children.Count)
            {
                // A nested group continues the transform chain. Including this
                // entry here prevents offsetting the nested child twice.
                parentToBody = parentToBody.Multiply(localTransform);
                group = childGroup;
                continue;
            }

            _OwnerGroup = group;
            _Entry = entry;
            _ParentToBody = parentToBody;
            _ChildToBody = parentToBody.Multiply(localTransform);
            return true;
        }

        // Reached when the root group's selection index is out of range.
        return false;
    }

    private double _GetParentWorldRotation()
    {
        double rotation = Group2D.ExtractZRotation(_Body.Rotation);
        // The final chain entry is the selected child's local rotation, not a
        // parent rotation. Shared rotate UI reads and writes the child's world
        // rotation; this gizmo converts between that value and its local entry.
        for (int i = 0; i < _GroupChain.Count - 1; i++)
        {
            var group = _GroupChain[i];
            int index = group.SelectedChildIndex;
            if (index >= 0 && index < group.Children.Count)
                rotation += group.Children[index].Rotation;
        }
        return rotation;
    }

    public bool TryGetWorldBounds(out Bnd_Box? box)
    {
        box = null;
        if (!_ResolveSelection()) return false;
        var child = _Entry!.Shape;
        if (child == null) return false;

        // Sample points are the child's own BRep points, which are then pushed through the
        // child-to-body transform and the body transform.
        Group2DEditor.GetBRepSamplePoints(child, out var xs, out var ys);
        // Mismatched arrays are truncated to the shorter length, and missing arrays count as
        // empty.
        int count = Math.Min(xs?.Length ?? 0, ys?.Length ?? 0);
        if (count == 0) return false;

        // Bounds include all parent group scale/rotation and skew.
        var result = new Bnd_Box();
        var bodyTransform = _Body.GetTransformation();
        for (int i = 0; i < count; i++)
        {
            var (localX, localY) = _ChildToBody.TransformPoint(xs![i], ys![i]);
            result.Add(new Pnt(localX, localY, 0.0).Transformed(bodyTransform));
        }
        box = result;
        return !result.IsVoid();
    }

    public bool TryGetOrientedDimensions(out double width, out double height)
    {
        width = 0;
        height = 0;
        double scaleX;
        if (!_ResolveSelection() || _Entry?.Shape is not IResizableShape resizable
            || !_TryGetOrientedScale(out scaleX, out double scaleY))
        {
            return false;
        }

        resizable.GetDimensions(out double nativeWidth, out double nativeHeight);
        // For example, a native width of 10 with an oriented scale of 2 reports a width of 20.
        width = nativeWidth * scaleX;
        height = nativeHeight * scaleY;
        return width > 0 && height > 0;
    }

    /// <summary>Converts an oriented size request into the child's local units.</summary>
    /// <remarks>Skew is deliberately non-uniform, so a screen X drag is divided by
    /// the source X component of the combined child/group scale, not absolute scale.</remarks>
    public bool TrySetOrientedDimensions(double width, double height)
    {
        if (!_ResolveSelection() || _Entry?.Shape is not IResizableShape resizable
            || width <= 0 || height <= 0 || !_TryGetOrientedScale(out double scaleX, out double scaleY))
        {
            return false;
        }

        // Dividing by the same oriented scale makes a later TryGetOrientedDimensions return the
        // requested width and height.
        resizable.SetDimensions(width / scaleX, height / scaleY);
        return true;
    }

    private bool _TryGetOrientedScale(out double scaleX, out double scaleY)
    {
        var linear = _ChildToBody.LinearPart;
        scaleX = linear.ScaleX;
        // scaleY is the area factor divided by scaleX, so the product of the two scales always
        // equals the absolute determinant. For a pure 2 by 3 scale where ScaleX reads 2, the
        // determinant of 6 gives scaleY = 3.
        scaleY = scaleX > 1e-12 ? Math.Abs(linear.Determinant) / scaleX : 0;
        return scaleX > 1e-12 && scaleY > 1e-12;
    }

    public void NotifyShapeGeometryChanged()
    {
        if (!_ResolveSelection()) return;
        // Update leaf-first so each owner's bounds see already-updated descendants.
        for (int i = _GroupChain.Count - 1; i >= 0; i--)
            _GroupChain[i].RecalculateBounds();
        // Invalidation runs only after every bounds value in the chain has been recalculated.
        for (int i = _GroupChain.Count - 1; i >= 0; i--)
            _GroupChain[i].Invalidate();
        _Body.Invalidate();
        _Body.RaiseVisualChanged();
        // A workspace redraw is requested only when an interactive context exists.
        InteractiveContext.Current?.WorkspaceController?.Invalidate(false, false);
        _RaiseTransformChanged();
    }

    /// <summary>
    /// Position and Rotation each resolve the selection independently.
    /// </summary>
    public Ax3 GetCoordinateSystem() => Rotation.ToAx3(Position);

    public IEnumerable<ITransformable> GetLinkedTransformables()
    {
        // A group child carries no linked transformables.
        yield break;
    }

    private void _BodyPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Moving, rotating or replacing the body's shape shifts the child's world transform, even
        // though its local entry is unchanged.
        if (e.PropertyName is "Position" or "Rotation" or "Shape") _RaiseTransformChanged();
    }

    private void _ShapeChanged(Shape shape)
    {
        if (_Disposed) return;
        // This uses the chain cached by the last resolve and does not re-resolve. A non-group
        // shape becomes null, and the chain never holds null.
        if (ReferenceEquals(shape, _Entry?.Shape) || _GroupChain.Contains(shape as Group2D))
            _RaiseTransformChanged();
    }

    private void _RaiseTransformChanged()
    {
        // All three notifications fire together, so listeners re-read the whole transform.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Position)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Rotation)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Shape)));
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_Disposed) return;
        _Disposed = true;
        _Body.PropertyChanged -= _BodyPropertyChanged;
        Shape.ShapeChanged -= _ShapeChanged;
        // Clearing subscribers stops later notifications from reaching old listeners.
        PropertyChanged = null;
    }
}
