/*
 * Lets the user set a rectangle's corner fillet by dragging on-screen handles, then writes the
 * result back to the shape. OnStart creates four corner markers. _UpdateVisuals then shows either
 * those markers (no fillet and no drag) or a split preview: eight markers at the tangent points,
 * plus edge hint lines and arc hints while dragging. A drag runs through three handlers.
 * OnMouseDown snapshots the corner geometry and the starting offset, OnMouseMove turns mouse
 * travel into _PreviewPercent, and OnMouseUp stores that value in CornerRadius0 only if it
 * changed. Points are kept in the rectangle's 2D frame and mapped through the body transformation
 * for display and picking.
 */
using System;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Occt;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public sealed class RectangleNodeEditTool : Tool
{
    internal Rectangle TargetShape => _Rect;

    private readonly Rectangle _Rect;
    /// <summary>
    /// Index of the corner being dragged, 0 to 3, or -1 when no drag is in progress; _UpdateVisuals
    /// and the mouse handlers branch on its sign.
    /// </summary>
    private int _DraggingCorner = -1;
    /// <summary>
    /// Corner handles, one per rectangle point, shown only while the rectangle has no fillet and no
    /// drag is running.
    /// </summary>
    private Marker[] _CornerMarkers;
    /// <summary>
    /// Two handles per corner: [2i] sits on the edge toward corner i+1 and [2i+1] on the edge
    /// toward corner i-1. _HitTestCorner relies on this order to recover the corner and side.
    /// </summary>
    private Marker[] _SplitMarkers;
    private HintLine[] _EdgeLines;
    private HintCircle[] _ArcHints;
    private int _DraggingSplitSide;
    /// <summary>
    /// The corner and its two neighbours are captured at mouse down, so the whole drag measures
    /// against fixed geometry even if the shape updates.
    /// </summary>
    private Pnt2d _CornerLocal;
    private Pnt2d _PrevLocal;
    private Pnt2d _NextLocal;
    /// <summary>
    /// Mouse position on press, in the rectangle frame; it falls back to the corner itself when the
    /// screen point cannot be projected.
    /// </summary>
    private Pnt2d _InitialMouseLocal;
    /// <summary>
    /// Distance along an edge from the corner to the tangent point when the drag started; signed
    /// mouse travel is added to it.
    /// </summary>
    private double _InitialT;
    /// <summary>
    /// Half of the shorter side, the radius that 100 percent stands for; recomputed at mouse down
    /// and on every preview update.
    /// </summary>
    private double _BaseMaxR;
    /// <summary>
    /// Radius previewed during a drag, as a percent of _BaseMaxR, clamped to 0..100.
    /// </summary>
    private double _PreviewPercent;

    public RectangleNodeEditTool(Rectangle rect)
    {
        _Rect = rect ?? throw new ArgumentNullException(nameof(rect));
    }

    protected override bool OnStart()
    {
        // The markers are created once here and afterwards only repositioned or removed; Cleanup
        // detaches them from the tool.
        _CornerMarkers = new Marker[4];
        for (var i = 0; i < 4; i++)
        {
            var marker = new Marker(
                WorkspaceController,
                Marker.Styles.Bitmap | Marker.Styles.Topmost,
                Marker.RectImage) { Color = Core.Colors.ActionBlue, IsSelectable = true };
            _CornerMarkers[i] = marker;
            Add(marker);
        }

        _UpdateVisuals();
        SetHintMessage(Strings.Hint_RectangleNodeEdit);
        SetCursor(Cursors.WorkingPlane);
        WorkspaceController.Invalidate();
        return true;
    }

    protected override void Cleanup()
    {
        // The split preview is torn down first, then the corner markers, before base cleanup runs.
        _DisposeSplitPreview();
        if (_CornerMarkers != null)
        {
            foreach (var marker in _CornerMarkers)
            {
                if (marker != null)
                    Remove(marker);
            }
            _CornerMarkers = null;
        }
        base.Cleanup();
    }

    /// <summary>
    /// Maps 0..3 to Point0..Point3; any other index yields Point3, so callers wrap neighbour
    /// indices with modulo 4.
    /// </summary>
    private Pnt2d _Corner(int i) => i switch
    {
        0 => _Rect.Point0,
        1 => _Rect.Point1,
        2 => _Rect.Point2,
        _ => _Rect.Point3
    };

    /// <summary>
    /// Lifts a rectangle-frame point to z = 0 and applies the body transformation, skipping that
    /// step when there is no body or the transformation is the identity.
    /// </summary>
    private Pnt _LocalToWorld(Pnt2d p)
    {
        var p3 = new Pnt(p.X, p.Y, 0);
        if (_Rect.Body != null)
        {
            var trsf = _Rect.Body.GetTransformation();
            if (trsf.Form != TrsfForm.Identity)
                p3 = p3.Transformed(trsf);
        }
        return p3;
    }

    /// <summary>
    /// Inverse of _LocalToWorld: undoes the body transformation and drops Z, so a point off the
    /// rectangle plane loses its height.
    /// </summary>
    private Pnt2d _WorldToLocal(Pnt p)
    {
        var p3 = p;
        if (_Rect.Body != null)
        {
            var trsf = _Rect.Body.GetTransformation();
            if (trsf.Form != TrsfForm.Identity)
                p3 = p3.Transformed(trsf.Inverted());
        }
        return new Pnt2d(p3.X, p3.Y);
    }

    /// <summary>
    /// Projects the cursor onto the workspace working plane and converts the hit into the rectangle
    /// frame. When the projection fails it returns false and leaves local at the origin.
    /// </summary>
    private bool _ScreenToLocal(MouseEventData data, out Pnt2d local)
    {
        local = Pnt2d.Origin;
        var wp = WorkspaceController.Workspace.WorkingPlane;
        if (!WorkspaceController.ActiveViewControlller.ScreenToPoint(wp, (int)data.ScreenPoint.X, (int)data.ScreenPoint.Y, out var wp3d))
            return false;
        local = _WorldToLocal(wp3d);
        return true;
    }

    private void _UpdateVisuals()
    {
        var isDragging = _DraggingCorner >= 0;
        // During a drag the preview percent decides, otherwise the stored CornerRadius0. Because
        // of this, starting a drag from a sharp corner still switches to the split preview.
        var isFilleted = (isDragging ? _PreviewPercent : _Rect.CornerRadius0) > 1e-6;

        if (!isDragging && !isFilleted)
        {
            _ShowCornerMarkers(true);
            _HideSplitVisuals();
            WorkspaceController.Invalidate();
            return;
        }

        _ShowCornerMarkers(false);
        _UpdateSplitPreview(isDragging);
        WorkspaceController.Invalidate();
    }

    /// <summary>
    /// Calls Remove on each element but keeps the arrays, so the next _UpdateSplitPreview can Set
    /// the same objects again. _DisposeSplitPreview instead detaches them from the tool and nulls
    /// the arrays.
    /// </summary>
    private void _HideSplitVisuals()
    {
        if (_SplitMarkers != null)
            foreach (var m in _SplitMarkers) m?.Remove();
        if (_EdgeLines != null)
            foreach (var l in _EdgeLines) l?.Remove();
        if (_ArcHints != null)
            foreach (var c in _ArcHints) c?.Remove();
    }

    private void _ShowCornerMarkers(bool show)
    {
        if (_CornerMarkers == null) return;
        for (var i = 0; i < 4; i++)
        {
            if (_CornerMarkers[i] != null)
            {
                if (show)
                    _CornerMarkers[i].Set(_LocalToWorld(_Corner(i)));
                else
                    _CornerMarkers[i].Remove();
            }
        }
    }

    /// <summary>
    /// Builds each preview array on first use and leaves existing arrays untouched, so repeated
    /// calls during a drag reuse the same objects.
    /// </summary>
    private void _EnsureSplitPreview()
    {
        if (_SplitMarkers == null)
        {
            _SplitMarkers = new Marker[8];
            for (var i = 0; i < 8; i++)
            {
                var marker = new Marker(
                    WorkspaceController,
                    Marker.Styles.Bitmap | Marker.Styles.Topmost,
                    Marker.RectImage) { Color = Core.Colors.ActionBlue, IsSelectable = true };
                _SplitMarkers[i] = marker;
                Add(marker);
            }
        }

        if (_EdgeLines == null)
        {
            _EdgeLines = new HintLine[4];
            for (var i = 0; i < 4; i++)
            {
                var line = new HintLine(WorkspaceController, HintStyle.Solid)
                {
                    Color = (Common.Color)Core.Colors.ActionBlue
                };
                _EdgeLines[i] = line;
                Add(line);
            }
        }

        if (_ArcHints == null)
        {
            _ArcHints = new HintCircle[4];
            for (var i = 0; i < 4; i++)
            {
                var arc = new HintCircle(WorkspaceController, HintStyle.Solid)
                {
                    Color = (Common.Color)Core.Colors.ActionBlue
                };
                _ArcHints[i] = arc;
                Add(arc);
            }
        }
    }

    private void _DisposeSplitPreview()
    {
        if (_SplitMarkers != null)
        {
            foreach (var m in _SplitMarkers)
                if (m != null) Remove(m);
            _SplitMarkers = null;
        }
        if (_EdgeLines != null)
        {
            foreach (var l in _EdgeLines)
                if (l != null) Remove(l);
            _EdgeLines = null;
        }
        if (_ArcHints != null)
        {
            foreach (var c in _ArcHints)
                if (c != null) Remove(c);
            _ArcHints = null;
        }
    }

    /// <summary>
    /// The percent becomes tValue, that percent of _BaseMaxR. For a corner with interior angle a,
    /// this gives a tangent distance t = tValue / tan(a/2) along each adjacent edge. Example: a 40
    /// by 20 rectangle has _BaseMaxR 10; at 50 percent tValue is 5, and with a = 90 degrees t is 5,
    /// so each split handle sits 5 units from its corner.
    /// </summary>
    private void _UpdateSplitPreview(bool dragging)
    {
        var percent = dragging ? _PreviewPercent : _Rect.CornerRadius0;

        _BaseMaxR = Math.Min(Math.Abs(_Rect.DimensionX), Math.Abs(_Rect.DimensionY)) / 2.0;
        var tValue = percent * 0.01 * _BaseMaxR;

        var corners = new Pnt2d[4];
        for (var i = 0; i < 4; i++)
            corners[i] = _Corner(i);

        _EnsureSplitPreview();

        var tLimits = new double[4];
        for (var i = 0; i < 4; i++)
        {
            var prev = corners[(i + 3) % 4];
            var next = corners[(i + 1) % 4];
            var vPrev = new Vec2d(corners[i], prev);
            var vNext = new Vec2d(corners[i], next);
            var angle = Math.Abs(vPrev.Angle(vNext));
            // Collinear or degenerate corners get no fillet; at angle 0 the tangent would be zero
            // and the division would fail.
            if (angle < 0.0001 || Math.Abs(angle - Math.PI) < 0.0001)
                tLimits[i] = 0;
            else
                tLimits[i] = tValue / Math.Tan(angle / 2.0);
        }
        // If the two tangent distances on one edge overlap, both are scaled to just under the edge
        // length. Example: edge 10 with limits 6 and 6 gives scale 10/12*0.999, so each becomes
        // 4.995. For a rectangle at 100 percent the sum equals the short side exactly and is not
        // scaled.
        for (var i = 0; i < 4; i++)
        {
            var j = (i + 1) % 4;
            var edgeLen = corners[i].Distance(corners[j]);
            if (tLimits[i] + tLimits[j] > edgeLen && tLimits[i] + tLimits[j] > 1e-12)
            {
                var scale = edgeLen / (tLimits[i] + tLimits[j]) * 0.999;
                tLimits[i] *= scale;
                tLimits[j] *= scale;
            }
        }

        var splits = new Pnt2d[4];
        var splits2 = new Pnt2d[4];
        // splits[i] moves from the corner toward the next corner and splits2[i] toward the
        // previous one, each by tLimits[i]. A zero-length edge leaves the point on the corner.
        for (var i = 0; i < 4; i++)
        {
            var nextC = corners[(i + 1) % 4];
            var prevC = corners[(i + 3) % 4];
            var vNext = new Vec2d(corners[i], nextC);
            var vPrev = new Vec2d(corners[i], prevC);
            var lenNext = Math.Sqrt(vNext.SquareMagnitude());
            var lenPrev = Math.Sqrt(vPrev.SquareMagnitude());
            if (lenNext > 1e-12)
                splits[i] = corners[i].Translated(new Vec2d(vNext.X / lenNext * tLimits[i], vNext.Y / lenNext * tLimits[i]));
            else
                splits[i] = corners[i];
            if (lenPrev > 1e-12)
                splits2[i] = corners[i].Translated(new Vec2d(vPrev.X / lenPrev * tLimits[i], vPrev.Y / lenPrev * tLimits[i]));
            else
                splits2[i] = corners[i];
        }

        for (var i = 0; i < 4; i++)
        {
            _SplitMarkers[i * 2].Set(_LocalToWorld(splits[i]));
            _SplitMarkers[i * 2 + 1].Set(_LocalToWorld(splits2[i]));
        }

        // Without a drag only the handles are shown, and the hint lines and arcs are removed.
        if (!dragging)
        {
            foreach (var l in _EdgeLines) l.Remove();
            foreach (var c in _ArcHints) c.Remove();
            return;
        }

        // Each line spans the straight remainder of edge i, from corner i's split toward i+1 to
        // corner i+1's split toward i.
        for (var i = 0; i < 4; i++)
        {
            var nextI = (i + 1) % 4;
            _EdgeLines[i].Set(
                _LocalToWorld(splits[i]),
                _LocalToWorld(splits2[nextI]));
        }

        // The plane normal is found by transforming (0,0,1) and the origin and taking their
        // difference, which gives the body's local Z axis in world space. A degenerate result
        // falls back to world Z.
        var trsf = _Rect.Body != null ? _Rect.Body.GetTransformation() : Trsf.Identity;
        var normal = new Pnt(0, 0, 1);
        var normalT = normal;
        if (trsf.Form != TrsfForm.Identity)
            normalT = normal.Transformed(trsf);

        var origin = new Pnt(0, 0, 0);
        if (trsf.Form != TrsfForm.Identity)
            origin = origin.Transformed(trsf);

        var worldNormal = new Vec(origin, normalT);
        if (worldNormal.Magnitude() < 1e-12)
            worldNormal = new Vec(0, 0, 1);
        var worldDir = worldNormal.ToDir();

        for (var i = 0; i < 4; i++)
        {
            var prevI = (i + 3) % 4;
            var nextI = (i + 1) % 4;
            var vPrev = new Vec2d(corners[i], corners[prevI]);
            var vNext = new Vec2d(corners[i], corners[nextI]);
            var angle = Math.Abs(vPrev.Angle(vNext));

            if (angle < 0.0001 || Math.Abs(angle - Math.PI) < 0.0001 || tLimits[i] < 1e-9)
            {
                _ArcHints[i].Remove();
                continue;
            }

            // The fillet radius is r = t·tan(a/2), and the centre lies on the angle bisector at r
            // / sin(a/2) from the corner. For a right angle with t = 5, r is 5 and the centre is
            // about 7.07 from the corner, i.e. 5 along each edge direction.
            var halfAngle = angle / 2.0;
            var dist = tLimits[i] * Math.Tan(halfAngle);
            var lenPrev = Math.Sqrt(vPrev.SquareMagnitude());
            var lenNext = Math.Sqrt(vNext.SquareMagnitude());
            if (lenPrev < 1e-12 || lenNext < 1e-12)
            {
                _ArcHints[i].Remove();
                continue;
            }

            var dirPrev = new Vec2d(vPrev.X / lenPrev, vPrev.Y / lenPrev);
            var dirNext = new Vec2d(vNext.X / lenNext, vNext.Y / lenNext);
            var bisect = new Vec2d(dirPrev.X + dirNext.X, dirPrev.Y + dirNext.Y);
            var bisectLen = Math.Sqrt(bisect.SquareMagnitude());
            // The sum of the two unit vectors vanishes only for opposite edges, where no bisector
            // exists.
            if (bisectLen < 1e-9)
            {
                _ArcHints[i].Remove();
                continue;
            }
            bisect = new Vec2d(bisect.X / bisectLen, bisect.Y / bisectLen);

            var centerDist = dist / Math.Sin(halfAngle);
            var centerLocal = corners[i].Translated(new Vec2d(bisect.X * centerDist, bisect.Y * centerDist));

            var centerWorld = _LocalToWorld(centerLocal);
            var startWorld = _LocalToWorld(splits2[i]);
            var toStart = new Vec(centerWorld, startWorld);

            if (toStart.Magnitude() < 1e-9)
            {
                _ArcHints[i].Remove();
                continue;
            }

            var radius = dist;
            // The circle's X direction points from the centre to the split on the previous edge,
            // so the arc range starts there. Its span is π − a, which is 90 degrees for a
            // rectangle corner, converted to degrees for SetRange.
            var circle = new gp_Circ(new Ax2(centerWorld, worldDir, toStart.ToDir()), radius);
            _ArcHints[i].Set(circle);

            var visibleAngle = Math.PI - angle;
            _ArcHints[i].SetRange(0, visibleAngle * 180.0 / Math.PI);
        }
    }

    /// <summary>
    /// Corner markers and split markers both resolve to a corner index, and the snapshot taken here
    /// fixes the geometry and starting offset for the whole drag. _InitialT inverts the tan
    /// relation used in the preview; the half angle is floored at 1e-6 so the divisor is never
    /// zero.
    /// </summary>
    public override bool OnMouseDown(MouseEventData data)
    {
        var hit = _HitTestCorner(data, out var side);
        if (hit >= 0)
        {
            _DraggingCorner = hit;
            _DraggingSplitSide = side;
            _CornerLocal = _Corner(hit);
            _PrevLocal = _Corner((hit + 3) % 4);
            _NextLocal = _Corner((hit + 1) % 4);
            _BaseMaxR = Math.Min(Math.Abs(_Rect.DimensionX), Math.Abs(_Rect.DimensionY)) / 2.0;
            _PreviewPercent = _Rect.CornerRadius0;
            if (_ScreenToLocal(data, out var mouseLocal))
                _InitialMouseLocal = mouseLocal;
            else
                _InitialMouseLocal = _CornerLocal;

            var vPrev2 = new Vec2d(_CornerLocal, _PrevLocal);
            var vNext2 = new Vec2d(_CornerLocal, _NextLocal);
            var angle2 = Math.Abs(vPrev2.Angle(vNext2));
            var halfAngle2 = Math.Max(1e-6, angle2 / 2.0);
            var tAtDrag = _PreviewPercent * 0.01 * _BaseMaxR;
            _InitialT = tAtDrag / Math.Tan(halfAngle2);
            SetCursor(Cursors.Move);
            _UpdateVisuals();
            return true;
        }

        return base.OnMouseDown(data);
    }

    /// <summary>
    /// Reports the tool's corner and split markers as its own handles by comparing AIS objects;
    /// anything else goes to the base class.
    /// </summary>
    internal override bool OwnsHandleAis(AIS_InteractiveObject ais)
    {
        if (ais != null)
        {
            if (_CornerMarkers != null)
            {
                foreach (var m in _CornerMarkers)
                {
                    if (m?.AisObject != null && Equals(ais, m.AisObject))
                        return true;
                }
            }
            if (_SplitMarkers != null)
            {
                foreach (var m in _SplitMarkers)
                {
                    if (m?.AisObject != null && Equals(ais, m.AisObject))
                        return true;
                }
            }
        }
        return base.OwnsHandleAis(ais);
    }

    /// <summary>
    /// Returns the corner index 0..3 of the picked handle, or -1 if none was picked. Corner markers
    /// give side 0. For split marker i, even indices give side 1, odd indices give -1, and i/2 is
    /// the corner. Example: split marker 5 yields corner 2 and side -1.
    /// </summary>
    private int _HitTestCorner(MouseEventData data, out int splitSide)
    {
        splitSide = 0;
        if (_CornerMarkers != null)
        {
            for (var i = 0; i < 4; i++)
            {
                if (_CornerMarkers[i]?.AisObject != null && Equals(data.DetectedAisObject, _CornerMarkers[i].AisObject))
                    return i;
            }
        }
        if (_SplitMarkers != null)
        {
            for (var i = 0; i < 8; i++)
            {
                if (_SplitMarkers[i]?.AisObject != null && Equals(data.DetectedAisObject, _SplitMarkers[i].AisObject))
                {
                    splitSide = (i % 2 == 0) ? 1 : -1;
                    return i / 2;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Uses the same tValue / tan(a/2) rule as _UpdateSplitPreview, but without the per-edge
    /// overlap scaling. Side 0 returns the corner itself, a positive side follows the edge to the
    /// next corner, and a negative side follows the edge to the previous corner.
    /// </summary>
    private Pnt2d _GetSplitPointLocal(int corner, int side, double percent)
    {
        var corner0Local = _Corner(corner);
        if (side == 0)
            return corner0Local;

        var nextCornerLocal = side > 0 ? _Corner((corner + 1) % 4) : _Corner((corner + 3) % 4);
        var v = new Vec2d(corner0Local, nextCornerLocal);
        var len = Math.Sqrt(v.SquareMagnitude());
        if (len < 1e-12) return corner0Local;

        var baseMaxR = Math.Min(Math.Abs(_Rect.DimensionX), Math.Abs(_Rect.DimensionY)) / 2.0;
        var tValue = percent * 0.01 * baseMaxR;

        var p0 = _Corner((corner + 3) % 4);
        var p1 = _Corner((corner + 1) % 4);
        var vPrev = new Vec2d(corner0Local, p0);
        var vNext = new Vec2d(corner0Local, p1);
        var angle = Math.Abs(vPrev.Angle(vNext));
        double tClamped;
        if (angle < 0.0001 || Math.Abs(angle - Math.PI) < 0.0001)
            tClamped = 0;
        else
            tClamped = tValue / Math.Tan(angle / 2.0);

        return corner0Local.Translated(new Vec2d(v.X / len * tClamped, v.Y / len * tClamped));
    }

    public override bool OnMouseMove(MouseEventData data)
    {
        if (_DraggingCorner < 0)
            return base.OnMouseMove(data);

        // 1. Get current mouse position in working plane local coordinates
        if (!_ScreenToLocal(data, out var currentLocal))
            return true;

        // 2. Compute incremental displacement relative to the drag start position
        var toPrev = new Vec2d(_CornerLocal, _PrevLocal);
        var toNext = new Vec2d(_CornerLocal, _NextLocal);
        var lenPrev = Math.Sqrt(toPrev.SquareMagnitude());
        var lenNext = Math.Sqrt(toNext.SquareMagnitude());
        // Zero-length adjacent edges give no direction, so the move is ignored.
        if (lenPrev < 1e-9 || lenNext < 1e-9)
            return true;

        var dirPrev = new Vec2d(toPrev.X / lenPrev, toPrev.Y / lenPrev);
        var dirNext = new Vec2d(toNext.X / lenNext, toNext.Y / lenNext);

        // The mouse travel is projected onto both edge directions and the larger component is
        // used. Dragging along either edge away from the corner grows the fillet, and dragging
        // toward it shrinks it. Example on a 40 by 20 rectangle starting at 0 percent: moving 4
        // units along the short edge gives tNew 4, radius 4 and percent 40.
        var mouseDelta = new Vec2d(_InitialMouseLocal, currentLocal);
        var deltaAlongPrev = mouseDelta.X * dirPrev.X + mouseDelta.Y * dirPrev.Y;
        var deltaAlongNext = mouseDelta.X * dirNext.X + mouseDelta.Y * dirNext.Y;
        var effectiveDelta = Math.Abs(deltaAlongPrev) >= Math.Abs(deltaAlongNext) ? deltaAlongPrev : deltaAlongNext;

        // Travel back past the corner would give a negative offset, so it is floored at zero.
        var tNew = Math.Max(0, _InitialT + effectiveDelta);

        var vPrev2 = new Vec2d(_CornerLocal, _PrevLocal);
        var vNext2 = new Vec2d(_CornerLocal, _NextLocal);
        var angle2 = Math.Abs(vPrev2.Angle(vNext2));
        var halfAngle2 = Math.Max(1e-6, angle2 / 2.0);
        var distNew = tNew * Math.Tan(halfAngle2);
        if (_BaseMaxR < 1e-9)
            return true;

        // Clamped to 0..100 so the preview radius never exceeds half the shorter side.
        _PreviewPercent = Math.Max(0, Math.Min(100, distNew / _BaseMaxR * 100.0));
        _UpdateVisuals();
        return true;
    }

    public override bool OnMouseUp(MouseEventData data)
    {
        if (_DraggingCorner >= 0)
        {
            _DraggingCorner = -1;
            SetCursor(Cursors.WorkingPlane);

            // Only a change larger than 0.0001 percent is written. UnifiedCornerRadius is set
            // before CornerRadius0 is assigned, and then CommitChanges is called.
            if (Math.Abs(_Rect.CornerRadius0 - _PreviewPercent) > 0.0001)
            {
                _Rect.UnifiedCornerRadius = true;
                _Rect.CornerRadius0 = _PreviewPercent;
                CommitChanges();
            }

            // Runs after _DraggingCorner is reset, so the visuals fall back to the stored radius:
            // corner markers when it is zero, split handles otherwise.
            _UpdateVisuals();
            return true;
        }

        return base.OnMouseUp(data);
    }
}
