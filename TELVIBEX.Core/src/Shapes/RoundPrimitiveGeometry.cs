/*
 * Captures a circle or ellipse as an immutable value holding its center, two rim points, sweep
 * angles, radius link and seam, and turns edits of that value into prepared edit parts. Read takes
 * the state from a shape, WithRadii produces a resized state, and Prepare optionally rescales it
 * to a requested width or height before wrapping the before and after states in a RoundEdit.
 * TryShiftCenter moves an already prepared edit. RoundEdit checks that the shape is unchanged,
 * installs or rolls back a state, publishes it and records the before state as History. Undo
 * rebuilds that history into a new RoundEdit from the shape's current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// A complete elliptical axis/radius state sampled by the round primitives.
/// Supplying no edit through <see cref="WithRadii"/> returns the existing
/// state unchanged.
/// </summary>
internal readonly record struct RoundPrimitiveGeometry(Pnt2d Center, Pnt2d First, Pnt2d Second,
    bool Equal, double StartAngle, double EndAngle, bool Clockwise)
{
    /// <summary>
    /// Copied from the shape's DrawingSeam by Read. Every `with` copy below carries it unchanged.
    /// </summary>
    internal double Seam { get; init; }

    // Captured for circles; overrides the rim-derived radii.
    internal double? CircleX { get; init; }
    internal double? CircleY { get; init; }

    /// <summary>
    /// A circle's rims are synthesized on the axes, at +Radius along X and +RadiusY along Y, and
    /// its KeepAspectRatio becomes Equal. Any other shape type throws.
    /// </summary>
    internal static RoundPrimitiveGeometry Read(Shape2D shape) => shape switch
    {
        Ellipse e => new(e.CenterPoint, e.RimPoint1, e.RimPoint2,
            e.EqualRadius, e.StartAngle, e.EndAngle, e.IsClockwise) { Seam = e.DrawingSeam },
        Circle c => new(c.CenterPoint, new(c.CenterPoint.X + c.Radius, c.CenterPoint.Y),
            new(c.CenterPoint.X, c.CenterPoint.Y + c.RadiusY),
            c.KeepAspectRatio, c.StartAngle, c.EndAngle, c.IsClockwise)
        { CircleX = c.Radius, CircleY = c.RadiusY, Seam = c.DrawingSeam },
        _ => throw new ArgumentException("A circle or ellipse is required.")
    };

    // X/Y roles derived from the two rims; a rim on the center makes First the X role.
    private bool FirstIsX
    {
        // Compares the absolute cosine of each rim direction, so the rim nearer to horizontal
        // takes the X role, and a tie goes to First. Example: center (0,0), First (0,3), Second
        // (2,0) gives 0 against 1, so Second is X.
        get
        {
            var f = Center.Distance(First);
            var s = Center.Distance(Second);
            return f == 0 || s == 0
                || Math.Abs((First.X - Center.X) / f) >= Math.Abs((Second.X - Center.X) / s);
        }
    }

    /// <summary>
    /// Circle-captured radii take precedence over rim distances, so circles report their stored
    /// radii exactly.
    /// </summary>
    internal double RadiusX => CircleX ?? Center.Distance(FirstIsX ? First : Second);
    internal double RadiusY => CircleY ?? Center.Distance(FirstIsX ? Second : First);

    /// <summary>
    /// Slides the rim along its ray from the center to the wanted radius. Example: center (0,0),
    /// rim (3,4), radius 10 gives (6,8). A rim sitting on the center is placed on the +X or +Y axis
    /// instead.
    /// </summary>
    private static Pnt2d AtRadius(Pnt2d center, Pnt2d rim, double radius, bool horizontal)
    {
        var distance = center.Distance(rim);
        if (distance == radius) return rim;
        if (distance <= 1e-14)
            return new(center.X + (horizontal ? radius : 0), center.Y + (horizontal ? 0 : radius));
        return new(center.X + (rim.X - center.X) * radius / distance,
            center.Y + (rim.Y - center.Y) * radius / distance);
    }

    /// <summary>Returns this existing state, or a positive edited radius state.</summary>
    internal RoundPrimitiveGeometry WithRadii(double? x, double? y, bool? link)
    {
        // With no edit the state comes back as is, and its radii are not rechecked.
        if (x == null && y == null && link == null)
            return this;
        var firstIsX = FirstIsX;
        var horizontal = firstIsX ? First : Second;
        var vertical = firstIsX ? Second : First;
        var radiusX = x ?? RadiusX;
        var radiusY = y ?? RadiusY;
        var equal = link ?? Equal;
        // In a linked state, a lone Y edit drives both radii unless the link was set to true in
        // the same call. In every other linked case the X radius is copied to Y on the next line.
        if (equal && x == null && y != null && link != true)
            radiusX = radiusY;
        if (equal) radiusY = radiusX;
        // Rejects NaN, infinite, zero and negative results. The parameter name is x even when Y is
        // the bad value.
        if (!double.IsFinite(radiusX) || !double.IsFinite(radiusY)
            || radiusX <= 0 || radiusY <= 0)
            throw new ArgumentOutOfRangeException(nameof(x), "Radii must be finite and positive.");
        var a = AtRadius(Center, horizontal, radiusX, true);
        var b = AtRadius(Center, vertical, radiusY, false);
        // When linked, the vertical rim is rebuilt as the new horizontal rim turned 90 degrees, so
        // both radii match exactly.
        if (equal)
        {
            // No asymmetric fallback: 90 degrees off the center/horizontal
            // segment selects one independent of current vertical length.
            var v = (a.X - Center.X, a.Y - Center.Y);
            var u = (horizontal.X - Center.X, horizontal.Y - Center.Y);
            // The cross-product sign keeps the rebuilt rim on the same side as the old vertical
            // rim. Example: horizontal (3,0), vertical (0,-2) and a = (5,0) give sign -1 and b =
            // (0,-5).
            var sign = u.Item1 * (vertical.Y - Center.Y) - u.Item2 * (vertical.X - Center.X) < 0 ? -1 : 1;
            b = new(Center.X - sign * v.Item2, Center.Y + sign * v.Item1);
        }
        // Center, angles and Seam carry over. The circle radii are updated only when the state
        // already held them.
        var next = this with
        {
            First = firstIsX ? a : b,
            Second = firstIsX ? b : a,
            Equal = equal,
            CircleX = CircleX is null ? null : radiusX,
            CircleY = CircleY is null ? null : radiusY
        };
        return next;
    }

    /// <summary>Installs this geometry on the given circle or ellipse.</summary>
    internal void Install(Shape2D shape)
    {
        // The shape's type must still match one of the two round types. Anything else throws.
        if (shape is Circle circle)
            circle.InstallRoundGeometry(this);
        else if (shape is Ellipse ellipse)
            ellipse.InstallRoundGeometry(this);
        else
            throw new InvalidOperationException("The round primitive changed type.");
    }

    internal Ellipse DetachedEllipse()
    {
        // The 1 by 1 preview size is replaced at once by installing this state, and the ellipse is
        // then used only for its display bounds.
        var ellipse = Ellipse.CreatePreview(1, 1);
        ellipse.InstallRoundGeometry(this);
        return ellipse;
    }

    internal DisplayBounds2D Bounds
    {
        get
        {
            // Full sweeps use the analytic envelope; partial arcs use the
            // detached ellipse's display bounds.
            if (Math.Abs(StartAngle) < 1e-5 && Math.Abs(EndAngle - 360) < 1e-5)
            {
                // The longer rim is treated as the X semi-axis, and the other rim is split into
                // components along and across that axis.
                var roleX = Center.Distance(First) >= Center.Distance(Second) ? First : Second;
                var roleY = roleX.Equals(First) ? Second : First;
                var rx = Center.Distance(roleX);
                if (rx <= 0 || !double.IsFinite(rx)) return DisplayBounds2D.Empty;
                var ax = (roleX.X - Center.X) / rx;
                var ay = (roleX.Y - Center.Y) / rx;
                var vx = roleY.X - Center.X;
                var vy = roleY.Y - Center.Y;
                // along is the other rim's offset along the axis as a fraction of rx, and across
                // is its perpendicular offset, giving ry = |across| / sqrt(1 - along²). Example:
                // roleX (4,0) and roleY (0,2) give along 0, ry 2, hx 4 and hy 2.
                var along = (vx * ax + vy * ay) / rx;
                var across = -vx * ay + vy * ax;
                var denom = 1 - along * along;
                // denom reaches zero or below when the second rim lies on the X axis line, or at a
                // distance of rx or more along it, and the bounds are then empty.
                if (denom <= 0) return DisplayBounds2D.Empty;
                var ry = Math.Abs(across) / Math.Sqrt(denom);
                if (ry <= 0 || !double.IsFinite(ry)) return DisplayBounds2D.Empty;
                // These are the half-extents of an ellipse rotated to the axis direction (ax, ay).
                var hx = Math.Sqrt(rx * rx * ax * ax + ry * ry * ay * ay);
                var hy = Math.Sqrt(rx * rx * ay * ay + ry * ry * ax * ax);
                return new(Center.X - hx, Center.Y - hy, Center.X + hx, Center.Y + hy);
            }
            // Any sweep that is not close to 0 through 360 degrees goes through the detached
            // ellipse.
            return ((IDisplay2DProvider)DetachedEllipse()).GetDisplayBounds();
        }
    }

    internal PreparedCurveGeometry Prepare(Model owner, Shape2D target,
        double? width = null, double? height = null)
    {
        // The before state always comes from the live target, not from this value, so
        // ValidateBeforeInstall can later detect concurrent changes.
        var before = Read(target);
        var after = this;
        var beforeBounds = before.Bounds;
        if (width != null || height != null)
        {
            var wholeBounds = after.Bounds;
            // A radius edit and a size draft for the same axis must describe the same extent,
            // within a relative tolerance of 1e-7.
            if (width != null && RadiusX != before.RadiusX
                && Math.Abs(width.Value - wholeBounds.Width) > 1e-7 * Math.Max(1, wholeBounds.Width)
                || height != null && RadiusY != before.RadiusY
                && Math.Abs(height.Value - wholeBounds.Height) > 1e-7 * Math.Max(1, wholeBounds.Height))
                throw new ArgumentException("The radius and size drafts specify different dimensions.");
            var sx = CurveGeometryBounds.ResizeRatio(width, wholeBounds.Width, nameof(width));
            var sy = CurveGeometryBounds.ResizeRatio(height, wholeBounds.Height, nameof(height));
            // Linked states scale uniformly, and width takes precedence when only one of the two
            // is given.
            if (after.Equal)
            {
                if (width != null && height != null && Math.Abs(sx - sy) > 1e-8 * Math.Max(1, Math.Max(sx, sy)))
                    throw new ArgumentException("Linked round dimensions conflict.");
                var common = width != null ? sx : sy;
                sx = sy = common;
            }
            var center = after.Center;
            // Scales each rim along the world axes about the center, so a rotated rim changes
            // direction when sx differs from sy.
            Pnt2d Scale(Pnt2d rim) => new(center.X + (rim.X - center.X) * sx,
                center.Y + (rim.Y - center.Y) * sy);
            after = after with { First = Scale(after.First), Second = Scale(after.Second),
                CircleX = after.CircleX is { } cx ? cx * sx : null,
                CircleY = after.CircleY is { } cy ? cy * sy : null };
        }
        // The bounds before the edit come from the live state and the bounds after it come from
        // the scaled state.
        return new(new RoundEdit(owner, target, before, after), beforeBounds, after.Bounds);
    }

    /// <summary>Shifts a prepared round edit by a world-space displacement,
    /// mapped back through the local frame at its center. Fails for other
    /// parts or a degenerate mapping.</summary>
    internal static bool TryShiftCenter(PreparedCurveGeometry geometry,
        Func<Pnt2d, Pnt2d> world, double dx, double dy, out PreparedCurveGeometry moved)
    {
        // moved keeps the input unless a shift succeeds. A zero displacement succeeds without
        // changing anything.
        moved = geometry;
        if (geometry.Part is not RoundEdit edit) return false;
        if (dx == 0 && dy == 0) return true;
        var after = edit.After;
        var centerBefore = after.Center;
        var center = world(centerBefore);
        // Maps unit steps from the center to obtain the local-to-world columns a = (ax, ay) and b
        // = (bx, by).
        var ux = world(new(centerBefore.X + 1, centerBefore.Y));
        var uy = world(new(centerBefore.X, centerBefore.Y + 1));
        var ax = ux.X - center.X; var ay = ux.Y - center.Y;
        var bx = uy.X - center.X; var by = uy.Y - center.Y;
        var det = ax * by - ay * bx;
        var scale = Math.Max(Math.Abs(ax) + Math.Abs(ay), Math.Abs(bx) + Math.Abs(by));
        // The threshold is relative to the squared column size, so uniformly large or small maps
        // are judged alike.
        if (!double.IsFinite(det) || Math.Abs(det) <= 1e-12 * Math.Max(1, scale * scale))
            return false;
        // Cramer's rule solves lx·a + ly·b = (dx, dy). Example: a = (2,0), b = (0,2), d = (6,2)
        // gives det 4, lx 3 and ly 1.
        var lx = (dx * by - dy * bx) / det;
        var ly = (ax * dy - ay * dx) / det;
        Pnt2d Shift(Pnt2d p) => new(p.X + lx, p.Y + ly);
        // Center and both rims move together, so the radii and orientation stay the same.
        var result = after with
        {
            Center = Shift(centerBefore),
            First = Shift(after.First),
            Second = Shift(after.Second)
        };
        // BeforeBounds stays that of the original preparation, and only the result bounds are
        // recomputed.
        moved = new PreparedCurveGeometry(edit.WithResult(result), geometry.BeforeBounds, result.Bounds);
        return true;
    }

    /// <summary>Prepared edit that switches one round primitive between two
    /// geometry states.</summary>
    private sealed class RoundEdit : PreparedObjectEditPart
    {
        private readonly Shape2D _shape;
        private readonly Body _body;
        private readonly EngravingConfig _config;
        private readonly RoundPrimitiveGeometry _before, _after;
        /// <summary>
        /// True for edits rebuilt from undo history. These skip the after-state validation and
        /// report no changed geometry shapes.
        /// </summary>
        private readonly bool _history;

        internal override Model Owner { get; }
        internal RoundPrimitiveGeometry After => _after;
        internal PreparedObjectEditPart WithResult(RoundPrimitiveGeometry next)
            => new RoundEdit(Owner, _shape, _before, next, _history);

        internal override string TargetKey => _shape.Guid + "/round-geometry";
        /// <summary>
        /// Record equality, which covers Seam and the circle radii as well as the points and
        /// angles.
        /// </summary>
        internal override bool IsNoOp => _before == _after;
        internal override IEnumerable<Shape> AffectedShapes { get { yield return _shape; } }
        internal override IEnumerable<Shape> ChangedGeometryShapes
            => !_history && !IsNoOp ? new Shape[] { _shape } : Array.Empty<Shape>();

        internal RoundEdit(Model owner, Shape2D shape,
            RoundPrimitiveGeometry before, RoundPrimitiveGeometry after, bool history = false)
        {
            // Body and config are captured here so that any later reassignment fails validation.
            Owner = owner; _shape = shape; _body = shape.Body; _config = ((IEngravable)shape).Engraving;
            _before = before; _after = after; _history = history;
            ValidateBeforeInstall();
        }

        internal override void ValidateBeforeInstall()
        {
            // Checks that the shape, its body and its engraving config still belong to Owner and
            // resolve to the same instances, and that the shape's state still equals _before.
            if (Owner == null || _body == null || _body.Model != Owner || !Owner.Contains(_body)
                || Owner.FindInstance(_body.Guid) != _body || _shape.Body != _body
                || Owner.FindInstance(_shape.Guid) != _shape || _shape.OwnerDocument != Owner
                || _config == null || ((IEngravable)_shape).Engraving != _config
                || Owner.FindInstance(_config.Guid) != _config
                || Read(_shape) != _before)
                throw new InvalidOperationException("The selected round primitive changed during the edit.");
            if (!_history && !IsNoOp
                && (!double.IsFinite(_after.StartAngle) || !double.IsFinite(_after.EndAngle)
                    || !_after.Bounds.IsValid || _after.RadiusX <= 0 || _after.RadiusY <= 0))
                throw new ArgumentException("Invalid round geometry.");
        }

        /// <summary>
        /// Undo stores the before state, keyed by the shape's source identity and the config Guid.
        /// </summary>
        internal override ObjectEditState CaptureUndoState()
            => new History(ObjectEditSourceIdentity.Capture(_shape), _config.Guid, _before);

        internal override void InstallRaw() => _after.Install(_shape);

        internal override void RollbackRaw() => _before.Install(_shape);

        internal override void Publish()
        {
            if (_shape is Ellipse ellipse)
                ellipse.NotifyRoundGeometry();
            else
                ((Circle)_shape).NotifyRoundGeometry();
        }

        internal override void ProjectToClone(Func<Guid, Entity> resolve)
        {
            // Clones that no longer resolve, or resolve to a non-2D shape, are skipped.
            if (resolve(_shape.Guid) is Shape2D clone)
                _after.Install(clone);
        }

        internal override bool HasSameResult(PreparedObjectEditPart other)
            => other is RoundEdit edit && edit._shape == _shape && edit._after == _after;

        /// <summary>
        /// Only answers for this edit's own shape.
        /// </summary>
        internal override bool TryGetPreparedArrayBounds(Shape source, Affine2D map, out DisplayBounds2D bounds)
        {
            bounds = DisplayBounds2D.Empty;
            if (source != _shape) return false;
            var box = _after.Bounds;
            // Bit 0 of corner picks XMin or XMax and bit 1 picks YMin or YMax, so the map is
            // applied to all four box corners.
            for (var corner = 0; corner < 4; corner++)
            {
                var (x, y) = map.TransformPoint((corner & 1) == 0 ? box.XMin : box.XMax,
                    (corner & 2) == 0 ? box.YMin : box.YMax);
                bounds = bounds.Union(new DisplayBounds2D(x, y, x, y));
            }
            return bounds.IsValid;
        }

        private sealed class History : ObjectEditState
        {
            private ObjectEditSourceIdentity _source;
            private Guid _config;
            private RoundPrimitiveGeometry _value;

            public History(ObjectEditSourceIdentity source, Guid config,
                RoundPrimitiveGeometry value)
            { _source = source; _config = config; _value = value; }

            /// <summary>
            /// Builds a history edit from the shape's current state back to the stored value, so it
            /// can be validated like any other edit.
            /// </summary>
            internal override PreparedObjectEditPart Prepare(Model owner)
            {
                // Resolves the shape through its engraving config; fails if it is gone.
                if (owner.FindInstance(_config) is EngravingConfig cfg
                        && _source.Resolve(owner, cfg) is Shape2D shape)
                    return new RoundEdit(owner, shape, Read(shape), _value, true);
                throw new InvalidOperationException("Round geometry history no longer has its original target.");
            }
        }
    }
}
