/*
 * Splits laser tracks by circumferential coordinate into rotary windows, gives each window a
 * rotation rounded to whole motor pulses that turns its surface toward the galvo, and re-projects
 * the points into that pose. Build reads each track into coordinates (layout offset, profile arc
 * length or projected angle), CreateBounds cuts the range and halves windows whose ends would sit
 * a quarter turn or more from the front, then edges are split at bounds and profile vertices,
 * refined against SurfaceToleranceMm and filed into per-window Buckets. Delay and I/O commands
 * join a neighbouring exposure track's window. One Budget shared through a call enforces limits
 * and cancellation.
 */
using System.Collections.Generic;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// 按周向坐标把轨迹切分到若干旋转分段，每段使用按脉冲量化的旋转角度，使该段曲面转到振镜前方再曝光。
/// 无表面点的输入/输出指令随相邻曝光轨迹所在分段输出；各分段的 SourceGroupIndices 给出其组对应的源组索引。
/// </summary>
public static class RotarySurfaceFocusPlanner {
    /// <summary>
    /// Caps checked cumulatively by Budget over a whole Build call: input and output points against
    /// MaximumPoints, input and output tracks against MaximumTracks; MaximumSegments bounds the
    /// window list in CreateBounds.
    /// </summary>
    public const int MaximumPoints = 2_000_000;
    public const int MaximumTracks = 200_000;
    public const int MaximumSegments = 20_000;
    private const double TwoPi = Math.PI * 2.0;
    private const double Epsilon = 1.0e-10;

    /// <summary>
    /// One source track as read by Build: Coordinates holds one circumferential value per point and
    /// is empty for delay, input-wait and output-write commands; ClosingCoordinate is the first
    /// point's value (unwrapped next to the last point for closed projected polylines) and NaN for
    /// commands.
    /// </summary>
    private sealed record Input(
        TELVIBEXPenGroup Group,
        int GroupIndex,
        LaserTrack Track,
        double[] Coordinates,
        double ClosingCoordinate);

    /// <summary>
    /// Collects the pieces that go into one rotary window; SourceIndex is the index into Build's
    /// input list, so sorting by it restores the original drawing order across groups.
    /// </summary>
    private sealed class Bucket {
        private readonly List<(TELVIBEXPenGroup Group, int GroupIndex, LaserTrack Track, int SourceIndex)> _entries = [];

        public Bucket(double angle) {
            Angle = angle;
        }

        /// <summary>
        /// Rotation in degrees, already rounded to a whole number of pulses; Build uses it both to
        /// project the window's points and to compute the moves between segments.
        /// </summary>
        public double Angle { get; }

        public void Add(TELVIBEXPenGroup group, int groupIndex, LaserTrack track, int sourceIndex) {
            _entries.Add((group, groupIndex, track, sourceIndex));
        }

        /// <summary>按源轨迹顺序输出分段内的 TELVIBEXPenGroup，并同步返回各组的源组索引。</summary>
        public List<TELVIBEXPenGroup> CreateGroups(out IReadOnlyList<int> sourceGroups) {
            var result = new List<TELVIBEXPenGroup>();
            var groupIndices = new List<int>();
            var current = -1;
            TELVIBEXPenGroup? destination = null;
            // OrderBy is stable, so fragments sharing one SourceIndex keep their insertion order;
            // because inputs are numbered group by group, entries of one source group end up
            // adjacent and each source group yields at most one output group per bucket.
            foreach (var entry in _entries.OrderBy(entry => entry.SourceIndex)) {
                // A change of group index opens a new output group made from the source group by
                // WithTracks with an empty list, and records its source index in parallel so both
                // lists stay aligned.
                if (current != entry.GroupIndex) {
                    destination = entry.Group.WithTracks([]);
                    result.Add(destination);
                    groupIndices.Add(entry.GroupIndex);
                    current = entry.GroupIndex;
                }
                destination!.Tracks.Add(entry.Track);
            }
            sourceGroups = groupIndices.AsReadOnly();
            return result;
        }
    }

    /// <summary>
    /// Running totals shared by every stage of one Build call, with each check also polling the
    /// cancellation token; input totals count all non-null tracks including commands, output totals
    /// count every appended point and every created or copied track.
    /// </summary>
    private sealed class Budget {
        private CancellationToken _ct;
        private long _inputPoints;
        private int _inputTracks;
        private long _outputPoints;
        private int _outputTracks;

        public Budget(CancellationToken ct) {
            _ct = ct;
        }

        public void Source(int points) {
            _ct.ThrowIfCancellationRequested();
            _inputPoints += points;
            // Both totals accumulate across all groups, so the limit applies to the whole job
            // rather than per track.
            if (_inputPoints > MaximumPoints || ++_inputTracks > MaximumTracks)
                throw new InvalidOperationException("旋转曲面输入超过 x86 点数或轨迹数限制。");
        }

        public void OutputPoints(int count) {
            _ct.ThrowIfCancellationRequested();
            // Called one point at a time from Append and in bulk for copied command tracks.
            if ((_outputPoints += count) > MaximumPoints)
                throw new InvalidOperationException("旋转曲面采样超过 x86 的 200 万点限制，请增大误差容限或减少图形。");
        }

        public void OutputTrack() {
            _ct.ThrowIfCancellationRequested();
            if (++_outputTracks > MaximumTracks)
                throw new InvalidOperationException("旋转曲面超过 x86 的 20 万轨迹限制。");
        }
    }

    /// <summary>
    /// Converts between world points, the circumferential coordinate used for windowing, and the
    /// rotated, focus-corrected output position. Three sources are handled: projected geometry
    /// (coordinate is an angle around the axis), a closed cross-section Profile (coordinate is arc
    /// length along it), and otherwise a plain cylinder of the given radius (coordinate is arc
    /// length in mm).
    /// </summary>
    private sealed class Geometry {
        private readonly RotarySurfaceFocusOptions _options;
        private readonly bool _alongY;
        private readonly Profile? _profile;

        public double Radius { get; }
        public bool Projected => _options.Source == RotarySurfaceSource.ProjectedGeometry;

        public Geometry(RotarySurfaceFocusOptions options, double radius, bool alongY, CancellationToken ct) {
            _options = options;
            Radius = radius;
            _alongY = alongY;
            // Phase and Project divide coordinates by Radius, so it must be a finite positive
            // divisor.
            if (!double.IsFinite(radius) || radius <= 0.0)
                throw new InvalidOperationException("参考直径换算半径时超出浮点数值范围。");
            if (options.Source == RotarySurfaceSource.ClosedProfile)
                _profile = new Profile(options.Profile, ct);
        }

        /// <summary>
        /// Maps a world point into an axis-relative frame: Right and Front span the plane
        /// perpendicular to the rotary axis and Axial runs along it; World is the exact inverse,
        /// e.g. for the X axis Local gives (-dy, dz, dx) and World(axial, -right, front) returns
        /// (dx, dy, dz). Front maps back to world +Z for the X and Y axes and to -Y for the Z axis.
        /// </summary>
        private (double Right, double Front, double Axial) Local(Pnt world) {
            double dx = FiniteResult(world.X - _options.AxisOriginX), dy = FiniteResult(world.Y - _options.AxisOriginY), dz = FiniteResult(world.Z - _options.AxisOriginZ);
            return _options.Axis switch {
                RotarySurfaceAxis.X => (-dy, dz, dx),
                RotarySurfaceAxis.Z => (dx, -dy, dz),
                _ => (dx, dz, dy)
            };
        }

        private Pnt World(double right, double front, double axial) {
            Pnt local = _options.Axis switch {
                RotarySurfaceAxis.X => new Pnt(axial, -right, front),
                RotarySurfaceAxis.Z => new Pnt(right, -front, axial),
                _ => new Pnt(right, axial, front)
            };
            return new(
                FiniteResult(local.X + _options.AxisOriginX),
                FiniteResult(local.Y + _options.AxisOriginY),
                FiniteResult(local.Z + _options.AxisOriginZ));
        }

        /// <summary>
        /// For flat layouts the coordinate is the distance along the circumferential layout axis (Y
        /// when alongY, else X) from LayoutOriginU; for projected geometry it is atan2(Right,
        /// Front) in radians, 0 at the front and positive toward +Right, e.g. Right 1, Front 0
        /// gives π/2. The result lies in [-π, π], so Build unwraps it along a track.
        /// </summary>
        public double Coordinate(Pnt point) {
            if (!Projected)
                return FiniteResult((_alongY ? point.Y : point.X) - _options.LayoutOriginU);
            var local = Local(point);
            // Points within 1e-8 of the axis (squared distance 1e-16) have no defined angle.
            if (local.Right * local.Right + local.Front * local.Front < 1e-16)
                throw new InvalidOperationException("已投影轨迹落在旋转轴线上，不能确定周向角度。");
            return Math.Atan2(local.Right, local.Front);
        }

        /// <summary>
        /// Converts a coordinate into a rotation phase in radians: projected coordinates already
        /// are phases, profile arc lengths go through Profile.At, and cylinder arc lengths divide
        /// by the radius, e.g. 15.7 mm on radius 10 gives 1.57 rad.
        /// </summary>
        public double Phase(double coordinate) => FiniteResult(Projected ? coordinate : _profile is null ? coordinate / Radius : _profile.At(coordinate).Phase);
        /// <summary>
        /// Only a profile has knots; for the other sources the extra split list is empty.
        /// </summary>
        public IEnumerable<double> Knots(double low, double high) => _profile?.Knots(low, high) ?? [];

        /// <summary>
        /// Builds the in-plane position (Right, Front) of the surface point, rotates it by
        /// angleDegrees about the axis and maps it back to world. With Right = r·sinφ and Front =
        /// r·cosφ, rotation by θ gives workZ = r·cos(φ + θ) and a new Right of r·sin(φ + θ), so a
        /// window whose angle is minus its mid phase brings that phase to the front.
        /// </summary>
        public Pnt Project(Pnt source, double coordinate, double angleDegrees, bool validateVisibility = true) {
            double right, front, axial, optical = _options.OpticalZOffsetMm;
            if (Projected) {
                var local = Local(source); right = local.Right; front = local.Front; axial = local.Axial;
            } else {
                // On unprojected sources the other layout axis gives the axial position relative
                // to LayoutOriginV, and the layout point's own Z is carried as an extra focus
                // offset.
                axial = FiniteResult((_alongY ? source.X : source.Y) - _options.LayoutOriginV);
                optical = FiniteResult(optical + source.Z);
                if (_profile is not null) {
                    var p = _profile.At(coordinate); right = p.Right; front = p.Front;
                } else {
                    // Cylinder: the coordinate is arc length, so coordinate / Radius is the phase.
                    right = Radius * Math.Sin(coordinate / Radius);
                    front = Radius * Math.Cos(coordinate / Radius);
                }
            }
            double angle = angleDegrees * Math.PI / 180.0;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            double workZ = front * cos - right * sin;
            // Visibility checks apply only to the cylinder and profile sources, and only when the
            // axis is not Z.
            bool cylindricalFront = !Projected && _options.Axis != RotarySurfaceAxis.Z;
            // workZ below zero means the rotated point lies behind the axis plane, facing away
            // from the galvo.
            if (validateVisibility && cylindricalFront && workZ < -1e-8)
                throw new InvalidOperationException("量化后的旋转位置使轨迹背向振镜，请缩小分段或调整轴向与脉冲当量。");
            // (-sin, cos) is the post-rotation front direction expressed in the unrotated profile
            // frame, so this casts a ray from the point toward the galvo against the profile
            // edges.
            if (validateVisibility && cylindricalFront && _profile is not null && _profile.Occluded(right, front, -sin, cos))
                throw new InvalidOperationException("当前分段的横截面被前方轮廓遮挡，请缩小分段或调整起始姿态。");
            // Rotated Right and workZ go through World; the optical offset is added after the
            // frame change so it always moves along world Z.
            var corrected = World(right * cos + front * sin, workZ, axial);
            return new(corrected.X, corrected.Y, FiniteResult(corrected.Z + optical));
        }
    }

    /// <summary>
    /// Closed star-shaped cross-section around the axis: arc length along its boundary maps to a
    /// point and to an increasing unwrapped phase, and a bounding-box tree over its edges answers
    /// ray occlusion queries.
    /// </summary>
    private sealed class Profile {
        private readonly RotaryProfilePoint[] _points;
        /// <summary>
        /// _arc[i] is the boundary length up to vertex i and _phase[i] the unwrapped phase there;
        /// both have one extra slot for the closing vertex, so _arc[^1] is the perimeter and
        /// _phase[^1] is _phase[0] + 2π.
        /// </summary>
        private readonly double[] _arc, _phase;
        private readonly double _perimeter;
        /// <summary>
        /// _order permutes edge indices so each tree node covers a contiguous range [Start, Start +
        /// Count).
        /// </summary>
        private readonly int[] _order;
        private readonly List<Node> _nodes = [];

        public Profile(IReadOnlyList<RotaryProfilePoint> source, CancellationToken ct) {
            var points = source.Select(p => new RotaryProfilePoint(p.RightMm, p.FrontMm)).ToList();
            // A last vertex repeating the first is dropped, since the edge back to the start is
            // implied.
            if (points.Count > 1 && Distance(points[0], points[^1]) < 1e-9) points.RemoveAt(points.Count - 1);
            if (points.Count < 3) throw new ArgumentException("横截面至少需要三个不同顶点。");
            int orientation = 0;
            for (int i = 0; i < points.Count; ++i) {
                ct.ThrowIfCancellationRequested();
                var a = points[i]; var b = points[(i + 1) % points.Count];
                if (Distance(a, b) < 1e-9 || a.RightMm * a.RightMm + a.FrontMm * a.FrontMm < 1e-16)
                    throw new ArgumentException("横截面含重复边或穿过轴心的点。");
                // The sign of this cross product tells which way the edge turns around the axis;
                // zero would mean a radial edge that a ray from the axis meets in more than one
                // point.
                var cross = FiniteResult(a.FrontMm * b.RightMm - a.RightMm * b.FrontMm);
                if (Math.Abs(cross) < 1e-12) throw new ArgumentException("横截面与轴心的射线交点不唯一，请修复径向重叠边。");
                var s = Math.Sign(cross); if (orientation == 0) orientation = s; else if (orientation != s) throw new ArgumentException("横截面不是绕轴心单值的星形轮廓，不能推测被遮挡的表面。");
            }
            // Reversing all vertices but the first makes every cross product positive, so phase
            // increases along the boundary while vertex 0 stays the arc origin.
            if (orientation < 0) points.Reverse(1, points.Count - 1);
            _points = points.ToArray();
            _arc = new double[points.Count + 1]; _phase = new double[points.Count + 1];
            _phase[0] = Math.Atan2(points[0].RightMm, points[0].FrontMm);
            for (int i = 0; i < points.Count; ++i) {
                ct.ThrowIfCancellationRequested();
                var a = points[i]; var b = points[(i + 1) % points.Count];
                // delta is the angle the edge sweeps as seen from the axis, atan2(cross, dot); it
                // must lie in (0, π) so each edge has one unambiguous direction, and the sum over
                // edges must be 2π, which rejects boundaries that wind twice or not at all.
                double delta = Math.Atan2(FiniteResult(a.FrontMm * b.RightMm - a.RightMm * b.FrontMm), FiniteResult(a.RightMm * b.RightMm + a.FrontMm * b.FrontMm));
                if (delta <= 0 || delta >= Math.PI - Epsilon) throw new ArgumentException("横截面边界存在穿轴或半圈歧义。");
                _phase[i + 1] = _phase[i] + delta;
                _arc[i + 1] = FiniteResult(_arc[i] + Distance(a, b));
            }
            if (Math.Abs(_phase[^1] - _phase[0] - TwoPi) > 1e-6) throw new ArgumentException("横截面没有围绕轴心恰好一圈，可能自交或存在重复绕圈。");
            _perimeter = _arc[^1];
            _order = Enumerable.Range(0, _points.Length).ToArray();
            BuildIndex(0, _order.Length, ct);
        }

        /// <summary>
        /// Wraps the arc length into one perimeter, finds the edge by binary search, interpolates
        /// along it and returns the phase unwrapped near the edge's mid phase plus whole turns.
        /// Example: perimeter 40 and arc 45 give cycles 1 and local 5, so the result is the phase
        /// at arc 5 plus 2π; negative arcs give negative cycles.
        /// </summary>
        public (double Right, double Front, double Phase) At(double arc) {
            double cycles = Math.Floor(FiniteResult(arc / _perimeter));
            double local = FiniteResult(arc - FiniteResult(cycles * _perimeter));
            // A miss gives the insertion point, one less is the edge whose start arc is below
            // local, and the clamp keeps i a valid edge when local rounds up to the perimeter.
            int i = Array.BinarySearch(_arc, local); if (i < 0) i = ~i - 1;
            i = Math.Clamp(i, 0, _points.Length - 1);
            double t = (local - _arc[i]) / (_arc[i + 1] - _arc[i]);
            var a = _points[i]; var b = _points[(i + 1) % _points.Length];
            double right = a.RightMm * (1 - t) + b.RightMm * t, front = a.FrontMm * (1 - t) + b.FrontMm * t;
            double phase = Unwrap(Math.Atan2(right, front), Midpoint(_phase[i], _phase[i + 1]));
            return (right, front, FiniteResult(phase + cycles * TwoPi));
        }

        /// <summary>
        /// Yields every vertex arc position, repeated once per lap, that lies strictly inside (low,
        /// high); Build cuts edges there because the unrolled surface bends at profile vertices.
        /// </summary>
        public IEnumerable<double> Knots(double low, double high) {
            double cycle = Math.Floor(FiniteResult(low / _perimeter));
            while (FiniteResult(cycle * _perimeter) < high) {
                for (int i = 0; i < _points.Length; ++i) { double value = FiniteResult(cycle * _perimeter + _arc[i]); if (value > low + Epsilon && value < high - Epsilon) yield return value; }
                // Adding one lap that no longer changes the counter in floating point would loop
                // forever, so it fails instead.
                double nextCycle = cycle + 1.0; if (nextCycle == cycle) throw new InvalidOperationException("横截面圈数超出浮点整数分辨率，无法继续采样。"); cycle = nextCycle;
            }
        }

        /// <summary>
        /// Builds the tree recursively: each node stores the bounding box of its edges, and nodes
        /// with more than 8 edges sort their range by edge midpoint along the longer box side and
        /// split it in half. Node is a struct held in a list, so the inner node is written back
        /// after its children exist; Count = 0 marks an inner node.
        /// </summary>
        private int BuildIndex(int start, int count, CancellationToken ct) {
            ct.ThrowIfCancellationRequested();
            var node = new Node { X0 = double.PositiveInfinity, Y0 = double.PositiveInfinity, X1 = double.NegativeInfinity, Y1 = double.NegativeInfinity, Start = start, Count = count };
            for (int i = start; i < start + count; ++i) {
                var a = _points[_order[i]]; var b = _points[(_order[i] + 1) % _points.Length];
                node.X0 = Math.Min(node.X0, Math.Min(a.RightMm, b.RightMm)); node.X1 = Math.Max(node.X1, Math.Max(a.RightMm, b.RightMm));
                node.Y0 = Math.Min(node.Y0, Math.Min(a.FrontMm, b.FrontMm)); node.Y1 = Math.Max(node.Y1, Math.Max(a.FrontMm, b.FrontMm));
            }
            int index = _nodes.Count; _nodes.Add(node);
            if (count > 8) {
                bool x = node.X1 - node.X0 >= node.Y1 - node.Y0;
                double Mid(int edge) => x ? Midpoint(_points[edge].RightMm, _points[(edge + 1) % _points.Length].RightMm) : Midpoint(_points[edge].FrontMm, _points[(edge + 1) % _points.Length].FrontMm);
                Array.Sort(_order, start, count, Comparer<int>.Create((a, b) => Mid(a).CompareTo(Mid(b))));
                node.Left = BuildIndex(start, count / 2, ct); node.Right = BuildIndex(start + count / 2, count - count / 2, ct); node.Count = 0; _nodes[index] = node;
            }
            return index;
        }

        public bool Occluded(double x, double y, double dx, double dy) {
            // Walks the tree with a fixed 64-entry stack, pushing both children of an inner node
            // whose box the ray meets; lo starts at 1e-7 so hits at the ray's own start point are
            // ignored.
            Span<int> stack = stackalloc int[64]; int top = 1; stack[0] = 0;
            while (top > 0) {
                var node = _nodes[stack[--top]];
                double lo = 1e-7, hi = double.PositiveInfinity;
                if (!Slab(x, dx, node.X0, node.X1, ref lo, ref hi) || !Slab(y, dy, node.Y0, node.Y1, ref lo, ref hi)) continue;
                if (node.Count == 0) { stack[top++] = node.Left; stack[top++] = node.Right; continue; }
                for (int ordinal = node.Start; ordinal < node.Start + node.Count; ++ordinal) {
                    var a = _points[_order[ordinal]]; var b = _points[(_order[ordinal] + 1) % _points.Length];
                    double ux = b.RightMm - a.RightMm, uy = b.FrontMm - a.FrontMm, wx = a.RightMm - x, wy = a.FrontMm - y;
                    // denominator is the 2D cross product of the ray and edge directions; distance
                    // is the ray parameter and u the edge parameter of the intersection.
                    double denominator = dx * uy - dy * ux;
                    if (Math.Abs(denominator) < 1e-12) {
                        // A parallel edge occludes only when it lies on the ray line and at least
                        // one endpoint is more than 1e-7 ahead along the ray.
                        if (Math.Abs(wx * dy - wy * dx) < 1e-8 && Math.Max(wx * dx + wy * dy, (b.RightMm - x) * dx + (b.FrontMm - y) * dy) > 1e-7) return true;
                        continue;
                    }
                    double distance = (wx * uy - wy * ux) / denominator, u = (wx * dy - wy * dx) / denominator;
                    // 射线起点所在边的交点距离约为 0；沿射线更远处仍有交点表明被前方轮廓遮挡。
                    if (distance > 1e-7 && u >= -1e-9 && u <= 1 + 1e-9) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clips the ray interval [lo, hi] against one axis of a box padded by 1e-8; a direction
        /// component near zero instead requires the start coordinate to lie within the padded
        /// range.
        /// </summary>
        private static bool Slab(double p, double d, double minimum, double maximum, ref double lo, ref double hi) {
            if (Math.Abs(d) < 1e-14) return p >= minimum - 1e-8 && p <= maximum + 1e-8;
            double a = (minimum - p) / d, b = (maximum - p) / d; if (a > b) (a, b) = (b, a);
            lo = Math.Max(lo, a - 1e-8); hi = Math.Min(hi, b + 1e-8); return lo <= hi;
        }

        /// <summary>
        /// Reuses the overflow-safe 3D distance with Z set to 0.
        /// </summary>
        private static double Distance(RotaryProfilePoint a, RotaryProfilePoint b) => RotarySurfaceFocusPlanner.Distance(new Pnt(a.RightMm, a.FrontMm, 0), new Pnt(b.RightMm, b.FrontMm, 0));

        /// <summary>
        /// Left and Right are indices into _nodes; Start and Count address _order for leaves.
        /// </summary>
        private struct Node { public double X0, Y0, X1, Y1; public int Start, Count, Left, Right; }
    }

    /// <summary>
    /// 输入输出曝光轨迹指令不包含表面位置，需随相邻轨迹的表面所在窗口分配而不是被抽离到外部。
    /// </summary>
    /// <param name="splitPositions">为空时按 splitWidthMm 等宽分段；否则在给定的版面坐标处分割。</param>
    public static IReadOnlyList<RotarySurfaceSegment> Build(IReadOnlyList<TELVIBEXPenGroup> groups, ExtensionAxisConfig motor, RotarySurfaceFocusOptions options, double splitWidthMm, bool circumferenceAlongY = false, CancellationToken ct = default, IReadOnlyList<double>? splitPositions = null) {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(motor);
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        // Validation runs on the caller's options; the rest of Build works on the object returned
        // by Clone.
        options = options.Clone();
        if (!double.IsFinite(motor.WorkDiameter) || motor.WorkDiameter <= 0) throw new ArgumentException("旋转曲面参考直径须为有限正数。");
        if (!double.IsFinite(splitWidthMm) || splitWidthMm <= 0) throw new ArgumentException("曲面分段宽度须为有限正数。");
        // ppr is the effective pulses per load revolution; every window rotation is rounded to a
        // whole number of these pulses.
        double ppr = RotaryAxisUnits.GetEffectiveLoadPulsesPerRevolution(motor.PulsesPerRevolution, motor.ReductionRatio, motor.ScaleCompensation);
        var geometry = new Geometry(options, motor.WorkDiameter / 2, circumferenceAlongY, ct);
        var budget = new Budget(ct);
        var inputs = new List<Input>();
        // low and high track the covered coordinate range over all tracks, closing coordinates
        // included; unwrapAnchor is the first projected coordinate seen and serves as reference
        // for each track's first point.
        double low = double.PositiveInfinity, high = double.NegativeInfinity;
        double? unwrapAnchor = null;
        for (int groupIndex = 0; groupIndex < groups.Count; ++groupIndex) {
            ct.ThrowIfCancellationRequested();
            var group = groups[groupIndex];
            if (group?.Tracks is null) continue;
            foreach (var track in group.Tracks) {
                ct.ThrowIfCancellationRequested();
                if (track is null) continue;
                // Every non-null track counts toward the input limits, commands included; other
                // tracks without points are then skipped.
                budget.Source(track.Points?.Count ?? 0);
                // Commands get no coordinates and a NaN closing value; the last loop of Build
                // places them beside neighbouring exposure tracks.
                if (track.IsDelayOnly || track.IsInputWait || track.IsOutputWrite) { inputs.Add(new(group, groupIndex, track, [], double.NaN)); continue; }
                if (track.Points is null || track.Points.Count == 0) continue;
                if (track.PointGrayscales is not null && track.PointGrayscales.Count != track.Points.Count)
                    throw new ArgumentException("曲面轨迹的灰度数量与点数不一致。");
                var values = new double[track.Points.Count];
                double previous = 0;
                for (int i = 0; i < values.Length; ++i) {
                    ct.ThrowIfCancellationRequested();
                    ValidatePoint(track.Points[i]);
                    double raw = geometry.Coordinate(track.Points[i]);
                    // Projected angles arrive in [-π, π]: each polyline point is shifted by whole
                    // turns next to the previous point, while a track's first point and every
                    // point-cloud or dot point is shifted next to the global anchor. A remaining
                    // jump of a half turn or more between polyline neighbours has no unique
                    // direction and is rejected.
                    if (geometry.Projected) { raw = Unwrap(raw, i == 0 || track.IsPointCloud || track.IsDotMode ? unwrapAnchor ?? raw : previous); if (i > 0 && !track.IsPointCloud && !track.IsDotMode && Math.Abs(raw - previous) >= Math.PI - Epsilon) throw new InvalidOperationException("模型相邻点跨越半圈，无法唯一确定旋转方向，请增加原始曲面采样。"); unwrapAnchor ??= raw; }
                    values[i] = previous = raw; low = Math.Min(low, raw); high = Math.Max(high, raw);
                }
                // closing is the coordinate for the closing edge back to point 0; for closed
                // projected polylines it is unwrapped next to the last point so that edge does not
                // jump a whole turn.
                double closing = values[0];
                if (track.IsClosed && !track.IsPointCloud && !track.IsDotMode && values.Length > 1) {
                    if (geometry.Projected) closing = Unwrap(closing, values[^1]);
                    low = Math.Min(low, closing); high = Math.Max(high, closing);
                }
                inputs.Add(new(group, groupIndex, track, values, closing));
            }
        }
        // Only commands remain, or nothing at all, so there is no surface to split.
        if (inputs.All(input => input.Coordinates.Length == 0)) return [];
        // The split width is in mm; for projected geometry dividing by the radius turns it into
        // radians to match the angle coordinates.
        double pitch = geometry.Projected ? splitWidthMm / geometry.Radius : splitWidthMm;
        var bounds = CreateBounds(low, high, pitch, geometry, options, splitPositions, ppr, ct);
        var buckets = new Bucket[bounds.Length - 1];
        for (int i = 0; i < buckets.Length; ++i) {
            // The window's rotation is minus the midpoint of its end phases, in pulses; e.g. ppr
            // 3600 and a mid phase of π/2 give -900 pulses, i.e. -90°. CreateBounds checks
            // visibility with the same rounding, so the two formulas must stay identical.
            double raw = -Midpoint(geometry.Phase(bounds[i]), geometry.Phase(bounds[i + 1])) / TwoPi * ppr;
            // 2^53 is the range within which a double holds every integer, so beyond it the pulse
            // count would not be exact.
            if (!double.IsFinite(raw) || Math.Abs(raw) > 9_007_199_254_740_992.0) throw new InvalidOperationException("旋转姿态超出可靠脉冲换算范围。");
            double pulses = Math.Round(raw, MidpointRounding.AwayFromZero);
            double quantized = FiniteResult(pulses / ppr * 360.0);
            buckets[i] = new(quantized);
        }
        // First and last window each input was emitted into, keyed by input index; used later to
        // place commands.
        var firstEmission = new Dictionary<int, int>();
        var lastEmission = new Dictionary<int, int>();

        // 跨越的 bounds 只可能包含 lo 或 hi（=maximum），将它夹入 [0, 桶数-1] 防止结尾栅栏变成零长度曝光段
        int Window(double lx) {
            // A coordinate equal to a bound belongs to the window starting there; a miss gives the
            // window whose lower bound is below it, clamped for values just outside the range.
            int item = Array.BinarySearch(bounds, lx);
            return item >= 0 ? Math.Min(item, buckets.Length - 1) : Math.Clamp(~item - 1, 0, buckets.Length - 1);
        }

        for (int inputIndex = 0; inputIndex < inputs.Count; ++inputIndex) {
            ct.ThrowIfCancellationRequested();
            var input = inputs[inputIndex];
            void RecordEmission(int window) {
                firstEmission.TryAdd(inputIndex, window);
                lastEmission[inputIndex] = window;
            }
            var track = input.Track;
            if (input.Coordinates.Length == 0) continue;
            // Point clouds, dot tracks and single points have no edges to split: each point goes
            // into its own window, with one open part track per window per input.
            if (track.IsPointCloud || track.IsDotMode || track.Points.Count == 1) {
                var byWindow = new Dictionary<int, LaserTrack>();
                // On closed tracks a last point repeating the first is skipped so it is not output
                // twice.
                int count = track.Points.Count; if (track.IsClosed && count > 1 && Same(track.Points[0], track.Points[^1])) --count;
                for (int i = 0; i < count; ++i) {
                    int w = Window(input.Coordinates[i]);
                    if (!byWindow.TryGetValue(w, out var part)) { budget.OutputTrack(); part = track.CloneParameters(); part.IsClosed = false; part.RotarySurfaceCut = null; byWindow.Add(w, part); buckets[w].Add(input.Group, input.GroupIndex, part, inputIndex); RecordEmission(w); }
                    Append(part, input, i, i, 0, geometry.Project(track.Points[i], input.Coordinates[i], buckets[w].Angle), budget);
                }
                continue;
            }
            // Polyline state: fragment is the part track being extended and fragmentWindow its
            // window; anchors records, for open tracks, how each fragment covers the last edge;
            // cutReference is one object shared by all cut descriptors of this track.
            LaserTrack? fragment = null; int fragmentWindow = -1;
            var fragments = new List<LaserTrack>();
            var anchors = new Dictionary<LaserTrack, (int Window, int EdgeIndex, double Low, double High, Pnt Bottom, Pnt Top)>();
            object cutReference = new(); int cutEdgeIndex = -1;
            int edgeCount = track.Points.Count - 1;
            // A closed track whose last point differs from the first gets an extra edge back to
            // point 0, whose end uses ClosingCoordinate.
            if (track.IsClosed && !Same(track.Points[0], track.Points[^1])) ++edgeCount;
            for (int e = 0; e < edgeCount; ++e) {
                ct.ThrowIfCancellationRequested();
                int a = e, b = (e + 1) % track.Points.Count;
                double ua = input.Coordinates[a], ub = b == 0 ? input.ClosingCoordinate : input.Coordinates[b];
                // crossings collects edge parameters t in [0, 1] where the edge must be cut:
                // window bounds inside the edge's coordinate range, and profile vertices.
                var crossings = new List<double> { 0 };
                double edgeLow = Math.Min(ua, ub), edgeHigh = Math.Max(ua, ub);
                // The first and last bounds are the range limits and never cut an edge; bounds
                // within Epsilon of an edge end are skipped so no near-empty piece appears.
                for (int b2 = Math.Max(1, Window(edgeLow)); b2 < bounds.Length - 1 && bounds[b2] < edgeHigh - Epsilon; ++b2)
                    if (bounds[b2] > edgeLow + Epsilon) crossings.Add(Crossing(track.Points[a], track.Points[b], ua, ub, bounds[b2], geometry));
                // Knot positions become t by linear interpolation, which matches unprojected
                // coordinates; Knots is empty for the other sources.
                foreach (double knot in geometry.Knots(edgeLow, edgeHigh)) { ct.ThrowIfCancellationRequested(); if (crossings.Count >= MaximumPoints) throw new InvalidOperationException("横截面展开跨越过多轮廓顶点，超过 x86 采样限制。"); crossings.Add((knot - ua) / (ub - ua)); }
                crossings.Add(1); crossings.Sort();
                for (int u = 0; u + 1 < crossings.Count; ++u) {
                    double t0 = crossings[u], t1 = crossings[u + 1];
                    // Duplicate or near-equal cuts would give empty pieces.
                    if (t1 - t0 < 1e-14) continue;
                    // Each piece lies in exactly one window, so its midpoint coordinate picks that
                    // window.
                    double mid = CoordinateAt(track.Points[a], track.Points[b], ua, ub, (t0 + t1) / 2, geometry);
                    int w = Window(mid);
                    // Projects the point at parameter t of the straight source edge, with its
                    // matching coordinate, using the angle of this piece's window.
                    Pnt Map(double t) => geometry.Project(Interpolate(track.Points[a], track.Points[b], t), CoordinateAt(track.Points[a], track.Points[b], ua, ub, t, geometry), buckets[w].Angle);
                    // Recursive bisection: mapped points at 1/4, 1/2 and 3/4 of [pt, px] are
                    // compared with the straight chord from p0 to p1; while the largest gap
                    // exceeds SurfaceToleranceMm the interval is halved, otherwise only the end
                    // point p1 is appended, since the start is already the fragment's last point.
                    // Depth 24 caps one piece at 2^24 subintervals.
                    void Refine(double pt, double px, Pnt p0, Pnt p1, int depth) {
                        ct.ThrowIfCancellationRequested();
                        double pm = (pt + px) / 2; Pnt pp = Map(pm);
                        double error = Math.Max(Distance(pp, Interpolate(p0, p1, .5)), Math.Max(Distance(Map(pt + (px - pt) * .25), Interpolate(p0, p1, .25)), Distance(Map(pt + (px - pt) * .75), Interpolate(p0, p1, .75))));
                        if (error > options.SurfaceToleranceMm) {
                            if (depth >= 24) throw new InvalidOperationException("曲面变化超过可解析的采样精度，请缩小分段或简化轮廓。");
                            Refine(pt, pm, p0, pp, depth + 1); Refine(pm, px, pp, p1, depth + 1); return;
                        }
                        Append(fragment!, input, a, b, px, p1, budget);
                    }
                    var start = Map(t0); var end = Map(t1);
                    // A new fragment starts on the first piece, on a window change, or when the
                    // projected start does not coincide with the fragment's last point;
                    // cutEdgeIndex remembers the edge where it began.
                    if (fragment is null || fragmentWindow != w || !Same(fragment.Points[^1], start)) { Start(w); cutEdgeIndex = e; }
                    // For open tracks, pieces on the last edge create or extend the fragment's
                    // anchor: the first piece fixes Low and Bottom, later pieces of the same
                    // fragment move High and Top.
                    if (!track.IsClosed && e == edgeCount - 1) {
                        if (anchors.TryGetValue(fragment!, out var old)) anchors[fragment!] = (w, old.EdgeIndex, old.Low, t1, old.Bottom, end);
                        else anchors.Add(fragment!, (w, cutEdgeIndex, t0, t1, start, end));
                    }
                    // A fresh fragment receives its start point; a continuing one already ends
                    // there, so only the source vertex flags are carried over to that last point.
                    if (fragment!.Points.Count == 0) Append(fragment, input, a, b, t0, start, budget);
                    else PreserveEndpointMetadata(fragment, track, a, b, t0, fragment.Points.Count - 1);
                    Refine(t0, t1, start, end, 0);
                }
            }
            // An edge path that stayed in one window without breaking keeps the source track's
            // closed flag.
            if (fragments.Count == 1) fragments[0].IsClosed = track.IsClosed;
            // When the track was cut into windows, each anchored fragment gets a RotarySurfaceCut
            // sharing cutReference, holding the last source edge's two vertices projected at that
            // fragment's angle without visibility checks, the piece's end points and its t range
            // on that edge.
            if ((!track.IsClosed || fragments.Count > 1) && anchors.Count > 1) {
                int priorEdge = track.Points.Count - 2, nextEdge = track.Points.Count - 1;
                foreach (var pair in anchors) {
                    var edgeAnchor = pair.Value;
                    // spansClosure holds only for the final fragment whose anchor starts inside
                    // the last edge (0 < Low < 1) and reaches its end (High = 1).
                    bool spansClosure = pair.Key == fragments[^1] && edgeAnchor.EdgeIndex == edgeCount - 1 && edgeAnchor.Low > 0 && edgeAnchor.Low < 1 && edgeAnchor.High == 1;
                    pair.Key.RotarySurfaceCut = new(cutReference, spansClosure, geometry.Project(track.Points[priorEdge], input.Coordinates[priorEdge], buckets[edgeAnchor.Window].Angle, validateVisibility: false), geometry.Project(track.Points[nextEdge], input.Coordinates[nextEdge], buckets[edgeAnchor.Window].Angle, validateVisibility: false), edgeAnchor.Bottom, edgeAnchor.Top, edgeAnchor.Low, edgeAnchor.High);
                }
            }
            // Start is a local function declared after this continue and called from inside the
            // edge loop above.
            continue;
            // Opens an open, cut-free copy of the track's parameters, counts it against the track
            // limit and registers it in window w under this input's index.
            void Start(int w) { budget.OutputTrack(); var part = track.CloneParameters(); part.IsClosed = false; part.RotarySurfaceCut = null; fragment = part; fragmentWindow = w; fragments.Add(part); buckets[w].Add(input.Group, input.GroupIndex, part, inputIndex); RecordEmission(w); }
        }
        // 无表面点的指令跟随其后第一条曝光轨迹的分段，之后没有时跟随之前最后一条曝光轨迹的分段
        for (int i = 0; i < inputs.Count; ++i) {
            // Commands run after all exposure tracks so the emission maps are complete.
            ct.ThrowIfCancellationRequested(); var input = inputs[i]; if (input.Coordinates.Length > 0) continue;
            int target = -1;
            // The next input with an emission wins, so a command stays ahead of the track that
            // follows it; with none after it, it follows the last earlier emitted track.
            for (int next = i + 1; next < inputs.Count; ++next) if (firstEmission.TryGetValue(next, out var w)) { target = w; break; }
            if (target < 0) for (int previous = i - 1; previous >= 0; --previous) if (lastEmission.TryGetValue(previous, out var w)) { target = w; break; }
            if (target < 0) throw new InvalidOperationException("输入输出指令没有可关联的曲面曝光轨迹。");
            budget.OutputTrack(); budget.OutputPoints(input.Track.Points?.Count ?? 0);
            // The copy keeps the command's own input index, so CreateGroups sorts it between its
            // neighbours in source order.
            buckets[target].Add(input.Group, input.GroupIndex, input.Track.DeepClone(), i);
        }
        var segments = new List<RotarySurfaceSegment>(buckets.Length + 1);
        // If the first window needs a rotation, a motion-only segment first moves from 0° to its
        // angle.
        if (Math.Abs(buckets[0].Angle) > Epsilon) segments.Add(new() { MotionOnly = true, Label = "旋转曲面：首段定位", AngleDegrees = 0, MoveAfterDegrees = buckets[0].Angle });
        for (int i = 0; i < buckets.Length; ++i) {
            ct.ThrowIfCancellationRequested();
            var bucket = buckets[i];
            var bucketGroups = bucket.CreateGroups(out var sourceGroups);
            bool hasExposure = bucketGroups.Any(g => g.Tracks.Any(t => !t.IsInputWait && !t.IsOutputWrite && t.Points.Count > 0));
            // MoveAfterDegrees is the relative move from this window's angle to the next, 0 after
            // the last; a segment is motion-only only when its bucket holds no groups.
            segments.Add(new() { Groups = bucketGroups, SourceGroupIndices = sourceGroups, MotionOnly = !hasExposure && bucketGroups.Count == 0, AngleDegrees = bucket.Angle, MoveAfterDegrees = i + 1 < buckets.Length ? buckets[i + 1].Angle - bucket.Angle : 0, Label = $"旋转曲面 {i + 1}/{buckets.Length}" });
        }
        return segments;
    }

    /// <summary>
    /// Returns ascending window bounds from minimum to maximum. Equal-width splitting uses
    /// ceil(span / pitch) windows, e.g. span 25 and pitch 10 give minimum, +10, +20 and maximum;
    /// manual cuts are converted to coordinate space and only interior ones kept. A second pass
    /// checks each window with Build's pulse rounding and halves any whose end phase lands a
    /// quarter turn or more from the front.
    /// </summary>
    private static double[] CreateBounds(double minimum, double maximum, double pitch, Geometry geometry, RotarySurfaceFocusOptions options, IReadOnlyList<double>? cuts, double ppr, CancellationToken ct) {
        if (!double.IsFinite(pitch) || pitch <= 0) throw new ArgumentException("曲面分段宽度无效。");
        double span = FiniteResult(maximum - minimum);
        // A range narrower than Epsilon becomes a single window.
        if (span < Epsilon) return [minimum, maximum];
        var list = new List<double> { minimum };
        if (cuts is not null) {
            double previous = double.NegativeInfinity;
            foreach (double raw in cuts) {
                ct.ThrowIfCancellationRequested();
                // Manual positions are layout coordinates; they must strictly increase, and are
                // shifted by LayoutOriginU and divided by the radius when coordinates are angles.
                if (!double.IsFinite(raw) || raw <= previous) throw new ArgumentException("手动分割位置须为有限且严格递增的不重复坐标。");
                previous = raw;
                double converted = FiniteResult(FiniteResult(raw - options.LayoutOriginU) / (geometry.Projected ? geometry.Radius : 1.0));
                if (converted > minimum + Epsilon && converted < maximum - Epsilon) list.Add(converted);
                if (list.Count > MaximumSegments) throw new InvalidOperationException("曲面分段超过 x86 数量限制。");
            }
        } else {
            // The 1e-12 keeps an exact multiple, e.g. span 20 and pitch 10, at 2 windows when the
            // division rounds slightly up.
            double count = Math.Ceiling(span / pitch - 1e-12);
            if (!double.IsFinite(count) || count > 20_000) throw new InvalidOperationException("曲面分段超过 x86 数量限制，请增大分段宽度。");
            for (int i = 1; i < (int)count; ++i) { ct.ThrowIfCancellationRequested(); list.Add(minimum + i * pitch); }
        }
        list.Add(maximum);
        for (int i = 0; i + 1 < list.Count; ++i) {
            ct.ThrowIfCancellationRequested();
            double startPhase = geometry.Phase(list[i]), endPhase = geometry.Phase(list[i + 1]);
            double rotation = FiniteResult(Math.Round(-Midpoint(startPhase, endPhase) / TwoPi * ppr, MidpointRounding.AwayFromZero) / ppr * TwoPi);
            // Both end phases plus the rotation within ±π/2 means both ends face forward, so the
            // window is kept.
            if (Math.Abs(startPhase + rotation) < Math.PI / 2 - Epsilon && Math.Abs(endPhase + rotation) < Math.PI / 2 - Epsilon) continue;
            // Manual cuts are never changed, so a window that fails the check is an error.
            if (cuts is not null) throw new InvalidOperationException("手动分段跨越半圈，包含背向振镜的表面，请增加分割线。");
            // 旋转换向前（远离半圈）分辨率细化已过浮点精度时立即失败
            if (list[i + 1] - list[i] < Epsilon) throw new InvalidOperationException("当前旋转脉冲分辨率无法将该表面定位到可见工作位置。");
            if (list.Count > MaximumSegments) throw new InvalidOperationException("曲面分段超过 x86 数量限制。");
            // 旋转越界的邻对内部重新引入精细边界；若坐标溢出 IEEE 中点分辨率则中止
            double mid = Midpoint(list[i], list[i + 1]);
            if (mid <= list[i] || mid >= list[i + 1]) throw new InvalidOperationException("当前坐标的浮点分辨率不足以继续分段。");
            // Inserting the midpoint and stepping back rechecks the left half first; the loop ends
            // once every window passes or a limit is hit.
            list.Insert(i + 1, mid); --i;
        }
        return list.ToArray();
    }

    /// <summary>
    /// Appends one projected point, carries over anchor and corner flags, and interpolates
    /// grayscale between source points a and b at t, rounded and clamped to 0–255; e.g. 100 and 200
    /// at t = 0.25 give 125.
    /// </summary>
    private static void Append(LaserTrack target, Input source, int a, int b, double t, Pnt point, Budget budget) {
        ValidatePoint(point); budget.OutputPoints(1); int index = target.Points.Count; target.Points.Add(point);
        PreserveEndpointMetadata(target, source.Track, a, b, t, index);
        if (source.Track.PointGrayscales is not null)
            target.PointGrayscales.Add((byte)Math.Clamp(Math.Round(source.Track.PointGrayscales[a] * (1 - t) + source.Track.PointGrayscales[b] * t), 0, 255));
    }

    private static void PreserveEndpointMetadata(LaserTrack target, LaserTrack source, int a, int b, double t, int index) {
        // Only points at t within 1e-12 of 0 or 1 are source vertices; interior points get no
        // anchor or corner flag.
        int sourceIndex = t < 1e-12 ? a : t > 1 - 1e-12 ? b : -1;
        if (sourceIndex >= 0 && source.AnchorIndices?.Contains(sourceIndex) == true) (target.AnchorIndices ??= []).Add(index);
        if (sourceIndex >= 0 && source.CornerIndices?.Contains(sourceIndex) == true) (target.CornerIndices ??= []).Add(index);
    }

    /// <summary>
    /// Returns the edge parameter where the coordinate reaches boundary. Unprojected coordinates
    /// are linear in t; projected angles are not, so 55 bisection steps narrow t below 2^-55, finer
    /// than double spacing near 1, with the comparison flipped for edges whose coordinate
    /// decreases.
    /// </summary>
    private static double Crossing(Pnt a, Pnt b, double ua, double ub, double boundary, Geometry geometry) {
        if (!geometry.Projected) return (boundary - ua) / (ub - ua);
        double low = 0, high = 1;
        for (int i = 0; i < 55; ++i) {
            double middle = (low + high) / 2;
            (CoordinateAt(a, b, ua, ub, middle, geometry) < boundary == ua < ub ? ref low : ref high) = middle;
        }
        return (low + high) / 2;
    }

    /// <summary>
    /// Projected: the angle of the interpolated straight-edge point, unwrapped near the linear
    /// estimate so it stays on the same turn as the edge ends.
    /// </summary>
    private static double CoordinateAt(Pnt a, Pnt b, double ua, double ub, double t, Geometry geometry) => geometry.Projected ? Unwrap(geometry.Coordinate(Interpolate(a, b, t)), ua + (ub - ua) * t) : ua + (ub - ua) * t;
    /// <summary>
    /// Shifts phase by whole turns to lie within π of near; e.g. phase -3.0 near 3.0 gives
    /// round(6.0 / 2π) = 1 turn and becomes about 3.283.
    /// </summary>
    private static double Unwrap(double phase, double near) => phase + Math.Round((near - phase) / TwoPi) * TwoPi;
    private static Pnt Interpolate(Pnt a, Pnt b, double t) => new(a.X * (1 - t) + b.X * t, a.Y * (1 - t) + b.Y * t, a.Z * (1 - t) + b.Z * t);
    private static bool Same(Pnt a, Pnt b) => Distance(a, b) < 1e-9;
    // 旋转细化每级取中点，须避免把不同坐标的两端相加后溢出成无穷大
    private static double Midpoint(double a, double b) => FiniteResult(a * 0.5 + b * 0.5);
    /// <summary>
    /// Every geometric step passes through here so overflow or NaN stops the run instead of
    /// producing points.
    /// </summary>
    private static double FiniteResult(double value) => double.IsFinite(value) ? value : throw new InvalidOperationException("曲面几何计算发生数值溢出，无法可靠生成轨迹。");
    /// <summary>
    /// Divides by the largest component before squaring so large coordinates do not overflow, then
    /// scales the length back.
    /// </summary>
    private static double Distance(Pnt a, Pnt b) {
        double dx = FiniteResult(a.X - b.X), dy = FiniteResult(a.Y - b.Y), dz = FiniteResult(a.Z - b.Z);
        double scale = Math.Max(Math.Abs(dx), Math.Max(Math.Abs(dy), Math.Abs(dz)));
        if (scale == 0) return 0;
        dx /= scale; dy /= scale; dz /= scale;
        return FiniteResult(scale * Math.Sqrt(dx * dx + dy * dy + dz * dz));
    }
    private static void ValidatePoint(Pnt p) {
        if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)) throw new ArgumentException("曲面轨迹包含非有限值。");
    }
}
