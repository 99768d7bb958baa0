using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using TELVIBEX.Core.Auxiliary;

namespace TELVIBEX.Core.SurfaceMapping;

/// <summary>Traversal of straight cut lines across the unfolded mesh.</summary>
internal sealed partial class CoatMeshMap
{
    /// <summary>Reused native buffers for successive lines of one surface
    /// header. A traversal that exceeds its limits stops early.</summary>
    internal sealed partial class LineBatch : IDisposable
    {
        /// <summary>
        /// Returns null when the workspace budget is refused or memory runs out, and callers then
        /// proceed without a batch. A shared development is used only when GetOrCreate yields one.
        /// With renewableProjection a line whose traversal stopped early is continued when TryMap
        /// asks past the part it reached.
        /// </summary>
        internal static unsafe LineBatch? TryCreate(CoatMeshMap map, CancellationToken cancel, bool shareDevelopment = false,
            bool renewableProjection = false)
        {
            long required = 1024L + (long)PatchCapacity * sizeof(Patch) + (long)PendingCapacity * sizeof(Beam) +
                            (long)TransitionCapacity * sizeof(Transition);
            if (!SurfaceCoatWorkspace.CanAllocateTemporary(required)) return null;
            try { var d = shareDevelopment ? Development.GetOrCreate(map) : null; return new(map, cancel, d, renewableProjection); }
            catch (OutOfMemoryException) { return null; }
        }
        private unsafe Patch* _patches;
        private unsafe Beam* _pending;
        private unsafe Transition* _transitions;
        private const int PatchCapacity = 8192;
        private const int TransitionCapacity = 8192;
        private const int PendingCapacity = 1024;
        /// <summary>
        /// Caps the faces visited per line. Patches also stop at PatchCapacity, and children are
        /// dropped once PendingCapacity beams are waiting.
        /// </summary>
        private const int MaximumFacesPerLine = 500_000;
        /// <summary>
        /// EdgeGuard is relative: the edge slack is EdgeGuard times the edge length, and the ray
        /// margin is EdgeGuard times the ray length.
        /// </summary>
        private const double EdgeGuard = 5e-8;
        private const double AnchorEdgeToleranceMm = 1e-9;
        private const double MaximumAnchorCrossingMm = 5e-7;
        private readonly CoatMeshMap _map;
        private readonly CancellationToken _cancel;
        private readonly Development? _development;
        private CoatPoint _start, _delta;
        private double _rayLength;
        private double _rayMargin;
        private int _patchCount, _pendingCount;
        private readonly bool _renewable;
        /// <summary>
        /// _truncated marks a traversal cut short by its limits, _from the first parameter of the
        /// last traversal, and _patchBase the patches dropped by renewals, so that patch numbers
        /// given out for one line stay distinct.
        /// </summary>
        private bool _truncated;
        private double _from;
        private int _patchBase;
        private unsafe LineBatch(CoatMeshMap map, CancellationToken cancel, Development? development, bool renewable)
        {
            _map = map; _cancel = cancel; _development = development; _renewable = renewable;
            try
            {
                _patches = (Patch*)NativeMemory.Alloc(PatchCapacity, (uint)sizeof(Patch));
                _pending = (Beam*)NativeMemory.Alloc(PendingCapacity, (uint)sizeof(Beam));
                _transitions = (Transition*)NativeMemory.AllocZeroed(
                    TransitionCapacity, (uint)sizeof(Transition));
                if (_patches == null || _pending == null || _transitions == null)
                    throw new OutOfMemoryException();
            }
            catch
            {
                // A partial failure frees whatever was allocated; Free ignores null pointers.
                Dispose();
                throw;
            }
        }
        internal unsafe void Prepare(CoatPoint start, CoatPoint end)
        {
            _pendingCount = _patchCount = _patchBase = 0;
            _truncated = false;
            // Line coordinates are plan offsets from the anchor, which CreateSeed places at the
            // origin of the seed frame.
            _start = (start with { Z = 0 }) - _map._anchor;
            _delta = (end with { Z = 0 }) - _map._anchor - _start;
            // Example: endpoints 30 and 40 units from the anchor give a ray length of 40 and a
            // margin of 2e-6.
            _rayLength = Math.Max(_start.Length, (_start + _delta).Length);
            _rayMargin = _rayLength * EdgeGuard;
            // Nonfinite input, or a seed point outside the seed face, leaves the batch with no
            // patches.
            if (!_start.IsFinite || !_delta.IsFinite || !double.IsFinite(_rayMargin)) return;
            Traverse(0);
        }
        /// <summary>
        /// Unfolds from the seed over the line parameters from..1.
        /// </summary>
        private unsafe void Traverse(double from)
        {
            _from = from;
            var seed = _development is null ? CreateSeed(_map) : _development.Seed;
            if (seed is null) return;
            // Chart node 1 is the development's seed; 0 means unfolding without a shared
            // development.
            _pending[_pendingCount++] = new Beam(
                seed.Value, new Interval(from, 1), 0, _development is null ? 0 : 1);
            Build();
        }
        /// <summary>
        /// Maps the line point at parameter t through the patch whose range holds t. source is
        /// that point, and its plan offset from the anchor is carried through the patch. Returns
        /// false where no patch holds t; the caller then walks the point with Map. patch numbers
        /// the patch, so points of one patch can be told apart from points of another.
        /// </summary>
        internal unsafe bool TryMap(double t, CoatPoint source, out CoatMappedPoint mapped, out int patch)
        {
            mapped = default; patch = -1;
            int index = Find(t);
            if (index < 0 && _renewable && _truncated && Renew(t)) index = Find(t);
            if (index < 0) return false;
            mapped = _patches[index].Map(new Point2(source.X - _map._anchor.X, source.Y - _map._anchor.Y));
            patch = _patchBase + index;
            return true;
        }
        /// <summary>
        /// Binary search over the sorted, non-overlapping patch ranges; -1 when none holds t.
        /// </summary>
        private unsafe int Find(double t)
        {
            int low = 0, high = _patchCount - 1;
            while (low <= high)
            {
                int middle = (low + high) >> 1;
                Interval range = _patches[middle].Range;
                if (t < range.Min) high = middle - 1;
                else if (t > range.Max) low = middle + 1;
                else return middle;
            }
            return -1;
        }
        /// <summary>
        /// Continues a traversal cut short by its limits from the end of the part it reached,
        /// for a t beyond that end. The patches found so far stay while there is room for more;
        /// a full table is dropped first. A continuation that reaches no further ends renewal for
        /// the line.
        /// </summary>
        private unsafe bool Renew(double t)
        {
            double frontier = _patchCount > 0 ? _patches[_patchCount - 1].Range.Max : _from;
            if (!(t > frontier)) return false;
            if (_patchCount == PatchCapacity) { _patchBase += _patchCount; _patchCount = 0; }
            _truncated = false;
            _pendingCount = 0;
            Traverse(frontier);
            if (!(_patchCount > 0 && _patches[_patchCount - 1].Range.Max > frontier)) _truncated = false;
            return true;
        }
        public unsafe void Dispose()
        {
            NativeMemory.Free(_patches);
            NativeMemory.Free(_pending);
            NativeMemory.Free(_transitions);
            _patches = null;
            _pending = null;
            _transitions = null;
        }
        /// <summary>Placement of the seed face in the plane through the seed
        /// point. With allowSharedAnchorEdge, an anchor lying on exactly one
        /// manifold seed edge marks that edge as the anchor edge, which the
        /// line may leave only after a minimum departure.</summary>
        private static FacePlacement? CreateSeed(CoatMeshMap map, bool allowSharedAnchorEdge = false)
        {
            CoatPoint n = map._normal;
            // The world X and Y axes are rotated about Z × n by the angle between Z and n, so they
            // span the seed face plane. A nearly horizontal face keeps them unrotated.
            CoatPoint axis = new CoatPoint(0, 0, 1).Cross(n);
            double sine = axis.Length;
            CoatPoint parentX = new(1, 0, 0), parentY = new(0, 1, 0);
            // Coordinates are taken relative to the seed point before they
            // are projected onto the rotated frame.
            Point2 Load(CoatPoint point)
            {
                CoatPoint r = point - map._seedPoint;
                return new Point2(r.Dot(parentX), r.Dot(parentY));
            }
            if (sine > 1e-12)
            {
                double angle = Math.Atan2(sine, n.Z);
                parentX = Rotate(parentX, axis * (1 / sine), angle);
                parentY = Rotate(parentY, axis * (1 / sine), angle);
            }
            var triangle = map.Triangle(map._seed);
            FlatTriangle flat = new(Load(triangle.A), Load(triangle.B),
                Load(triangle.C));
            double area = (flat.B - flat.A).Cross(flat.C - flat.A);
            if (!double.IsFinite(area) || area == 0) return null;
            // sign makes the side checks independent of the flat triangle's winding.
            double sign = Math.Sign(area);
            bool fixedOne = true;
            int shared = 0, sharedSide = -1;
            double alignment = 0, minimumDeparture = 0,
                differentOldness = double.PositiveInfinity;
            for (int side = 0; side < 3; side++)
            {
                var a = flat[(side + 1) % 3];
                var b = flat[(side + 2) % 3];
                // With the seed point at the origin, value is twice the signed area of the
                // triangle it forms with this side. All three values being non-negative means the
                // seed point lies in the face.
                double value = sign * a.Cross(b);
                fixedOne &= value >= -1e-12;
                if (allowSharedAnchorEdge)
                {
                    double length = (b - a).Length;
                    // oldness is the signed distance of the seed point from the side's line.
                    double oldness = value / length;
                    // Sides the anchor lies on are counted; only a single
                    // such side can become the anchor edge.
                    if (Math.Abs(oldness) <= AnchorEdgeToleranceMm)
                    {
                        shared++; sharedSide = side; alignment = Math.Abs(oldness);
                        minimumDeparture = Math.Abs(area) / length;
                    }
                    else differentOldness = Math.Min(differentOldness, oldness);
                }
            }
            // Exactly one side must lie on the anchor, with the others at least 2e-6 away.
            if (shared == 1 && differentOldness > 2e-6)
            {
                int opposite = map._nextIncident[map._seed * 3 + sharedSide];
                // The anchor edge is used only when it is interior and its ring holds exactly two
                // faces.
                if (opposite / 3 != map._seed && map._nextIncident[opposite] / 3 == map._seed)
                {
                    // Example: an alignment of 1e-10 gives a threshold of 2e-4, unless the
                    // height-based term is larger.
                    double threshold = Math.Max(2e-12 * minimumDeparture,
                        alignment / MaximumAnchorCrossingMm);
                    return new FacePlacement(flat, map._seed, -1, sharedSide, threshold);
                }
            }
            // A seed point outside the flattened face yields no seed.
            return fixedOne ? new FacePlacement(flat, map._seed, -1) : null;
        }
        /// <summary>
        /// Depth-first unfolding. Each beam is a face placed in the plane plus the parameter range
        /// of the line that can reach it. The range is clipped to the face interior to give a
        /// patch, and to each exit side to spawn the neighbour's beam.
        /// </summary>
        private unsafe void Build()
        {
            Point2 start = new(_start.X, _start.Y), delta = new(_delta.X, _delta.Y);
            // Cap the whole traversal; overlong pathological traversals stop
            // instead of consuming the exporter's time.
            int steps = 0;
            while (_pendingCount > 0)
            {
                if (((++steps) & 255) == 0) _cancel.ThrowIfCancellationRequested();
                if (steps > MaximumFacesPerLine || _patchCount == PatchCapacity) { _truncated = true; break; }
                Beam beam = _pending[--_pendingCount];
                var triangle = beam.Placement.Triangle;
                var range = beam.Range;
                double area = (triangle.B - triangle.A).Cross(triangle.C - triangle.A);
                // Flattened slivers and chains of 4095 unfoldings are not followed.
                if (!double.IsFinite(area) || Math.Abs(area) < 1e-13 ||
                    beam.Depth >= 4095) continue;
                double sign = Math.Sign(area);
                bool possible = true;
                for (int side = 0; side < 3; side++)
                {
                    var a = triangle[(side + 1) % 3];
                    var b = triangle[(side + 2) % 3];
                    // Swapping for negative area keeps the interior to the left of a→b on every
                    // side.
                    if (sign < 0) (a, b) = (b, a);
                    var e = b - a;
                    double initial = e.Cross(start - a), rate = e.Cross(delta);
                    double epsilon = EdgeGuard * e.Length;
                    // Once the interior range is empty, possible stays false, but exit sides are
                    // still tried against the beam's own range.
                    if (possible) possible = range.Clip(initial, rate, epsilon, out range);
                    // The entered side leads back to the parent and is skipped. When the pending
                    // stack is full, children are dropped.
                    if (_pendingCount == PendingCapacity && side != beam.Placement.Entered) _truncated = true;
                    if (side == beam.Placement.Entered || _pendingCount == PendingCapacity) continue;
                    bool anchorEdge = side == beam.Placement.AnchorEdge;
                    // Apart from the anchor edge, only sides whose endpoints turn
                    // counter-clockwise as seen from the origin are crossed.
                    if (!anchorEdge && a.Cross(b) <= epsilon) continue;
                    // Keeps the parameters where the line lies beyond the side by more than its
                    // slack.
                    if (!beam.Range.Clip(-initial, -rate, epsilon, out var next)) continue;
                    // Other sides are crossed only where the line point lies inside the wedge from
                    // the origin through a and b, by at least the ray margin.
                    if (anchorEdge)
                    {
                        // The anchor edge is crossed only once the line has
                        // departed from it by the minimum departure.
                        double departureThreshold = e.Length * _rayLength *
                            beam.Placement.MinimumDeparture;
                        // -e.Cross(p) divided by the edge length is p's distance beyond a parallel
                        // line through the origin. The line must therefore reach at least
                        // _rayLength × MinimumDeparture past the edge.
                        if (!next.Clip(-e.Cross(start), -rate, departureThreshold, out next))
                            continue;
                    }
                    else if (!next.Clip(a.Cross(start), a.Cross(delta), _rayMargin, out next) ||
                        !next.Clip(start.Cross(b), delta.Cross(b), _rayMargin, out next))
                        continue;
                    int chartNode = 0;
                    // Without a chart node, each neighbour is unfolded afresh. With one, the
                    // shared development supplies or records the neighbour and returns the child
                    // node.
                    var placement = beam.ChartNode == 0
                        ? UnfoldNeighbor(beam.Placement.Face, side, sign < 0, a, b)
                        : _development!.GetNeighbor(this, beam.ChartNode, side, sign < 0, a, b,
                            out chartNode);
                    if (placement.Face >= 0)
                        _pending[_pendingCount++] = new Beam(
                            placement, next, beam.Depth + 1, chartNode);
                }
                // The patch keeps both placements so that Map can carry flat barycentric weights
                // over to the world face.
                if (possible) _patches[_patchCount++] = new Patch(
                    range, beam.Placement.Face, beam.Depth, triangle, _map.Triangle(beam.Placement.Face), 1 / area);
            }
            // Overlapping ranges mean two placements claim the same stretch of the line. The whole
            // result is then discarded and no patches remain.
            new Span<Patch>(_patches, _patchCount).Sort(
                (left, right) => left.Range.Min.CompareTo(right.Range.Min));
            for (int i = 1; i < _patchCount; i++)
                if (!(_patches[i - 1].Range.Max <= _patches[i].Range.Min))
                {
                    _patchCount = 0;
                    break;
                }
        }
        /// <summary>
        /// Places the neighbour across side a→b. Its unshared corner sits Along of the way from a
        /// to b and Height to the right of a→b, on the far side from the current face's interior.
        /// </summary>
        private FacePlacement UnfoldNeighbor(int face, int side, bool backwards,
            Point2 a, Point2 b)
        {
            var transition = Neighbor(face, side, backwards);
            if (transition.Next < 0) return new FacePlacement(default, -1, -1);
            Point2 u = b - a;
            Point2 opposite = a + u * transition.Along - u.Left * transition.Height;
            // Corners are ordered to match the neighbour's world corners. Entered becomes the new
            // face's side opposite its unshared corner, which is the edge just crossed.
            FlatTriangle t = transition.Opposite switch
            {
                0 when transition.A == 1 => new FlatTriangle(opposite, a, b),
                0 => new FlatTriangle(opposite, b, a),
                1 when transition.A == 0 => new FlatTriangle(a, opposite, b),
                1 => new FlatTriangle(b, opposite, a),
                _ when transition.A == 0 => new FlatTriangle(a, b, opposite),
                _ => new FlatTriangle(b, a, opposite),
            };
            return new FacePlacement(t, transition.Next, transition.Opposite);
        }
        /// <summary>
        /// The neighbour across side of face, with the neighbour's corner indices of a and b, its
        /// unshared corner and where that corner lies: Along of the way from a to b and Height to
        /// the side, both in units of the edge length. a is corner side + 1 of face, or corner
        /// side + 2 when backwards. Open and non-manifold edges give Next -1, so the unfolding
        /// stops there. Transitions are cached per edge in the transition table.
        /// </summary>
        private unsafe Transition Neighbor(int face, int side, bool backwards)
        {
            int edge = face * 3 + side;
            // Keys are stored plus one, so a zeroed slot matches no edge; a newer edge overwrites
            // an older one in the same slot.
            ref Transition cached = ref _transitions[edge & (TransitionCapacity - 1)];
            if (cached.Key != edge + 1) cached = CreateTransition(edge);
            Transition result = cached;
            return backwards ? result with { A = result.B, B = result.A, Along = 1 - result.Along } : result;
        }
        private Transition CreateTransition(int edge)
        {
            int face = edge / 3, side = edge % 3, other = _map._nextIncident[edge];
            var none = new Transition(edge + 1, -1, -1, -1, -1, 0, 0);
            // Only an interior edge whose ring holds exactly two faces is unfolded.
            if (other / 3 == face || _map._nextIncident[other] / 3 != face) return none;
            CoatTriangle current = _map.Triangle(face), next = _map.Triangle(other / 3);
            // The neighbour's side on the ring is the shared edge, so its opposite corner is the
            // unshared one.
            int opposite = other % 3, first = (opposite + 1) % 3, second = (opposite + 2) % 3;
            VertexKey a = VertexKey.Create(Corner(current, (side + 1) % 3));
            VertexKey b = VertexKey.Create(Corner(current, (side + 2) % 3));
            VertexKey f = VertexKey.Create(Corner(next, first)), g = VertexKey.Create(Corner(next, second));
            int ia, ib;
            if (f == a && g == b) (ia, ib) = (first, second);
            else if (f == b && g == a) (ia, ib) = (second, first);
            else return none;
            // The neighbour's own corners give its shape.
            CoatPoint origin = Corner(next, ia), e = Corner(next, ib) - origin,
                r = Corner(next, opposite) - origin;
            double length2 = e.Dot(e);
            if (!(length2 > 0)) return none;
            return new Transition(edge + 1, other / 3, ia, ib, opposite,
                r.Dot(e) / length2, r.Cross(e).Length / length2);
        }
        internal static CoatPoint Corner(CoatTriangle t, int index) =>
            index == 0 ? t.A : index == 1 ? t.B : t.C;
        internal readonly record struct Point2(double X, double Y)
        {
            public static Point2 operator +(Point2 a, Point2 b) => new(a.X + b.X, a.Y + b.Y);
            public static Point2 operator -(Point2 a, Point2 b) => new(a.X - b.X, a.Y - b.Y);
            public static Point2 operator *(Point2 a, double b) => new(a.X * b, a.Y * b);
            internal double Cross(Point2 b) => X * b.Y - Y * b.X;
            /// <summary>
            /// Left is the vector rotated 90 degrees counter-clockwise.
            /// </summary>
            internal Point2 Left => new(-Y, X);
            internal double Length => Math.Sqrt(X * X + Y * Y);
        }
        internal readonly record struct FlatTriangle(Point2 A, Point2 B, Point2 C)
        {
            internal Point2 this[int k] => k == 0 ? A : k == 1 ? B : C;
        }
        private readonly record struct Interval(double Min, double Max)
        {
            /// <summary>
            /// Keeps the parameters t where value + velocity · t ≥ threshold. Example: value -1,
            /// velocity 2 and threshold 0 turn [0, 1] into [0.5, 1]. With zero velocity the
            /// interval is kept whole or rejected, and an empty or single-point result returns
            /// false.
            /// </summary>
            internal bool Clip(double value, double velocity, double threshold,
                out Interval result)
            {
                result = this;
                if (velocity > 0)
                    result = new Interval(Math.Max(Min, (threshold - value) / velocity), Max);
                else if (velocity < 0)
                    result = new Interval(Min, Math.Min(Max, (threshold - value) / velocity));
                else if (value < threshold) return false;
                return result.Min < result.Max;
            }
        }
        internal readonly record struct FacePlacement(FlatTriangle Triangle, int Face,
            int Entered, int AnchorEdge = -1, double MinimumDeparture = 0);
        private readonly record struct Beam(FacePlacement Placement, Interval Range, int Depth, int ChartNode);
        private readonly record struct Patch(Interval Range, int Face, int Depth, FlatTriangle Flat, CoatTriangle World, double InverseArea)
        {
            /// <summary>
            /// alpha and beta are the weights of B and C in the flat triangle, applied to the world
            /// triangle. Example: flat A(0,0), B(2,0), C(0,2) and q = (1,0) give alpha 0.5 and beta
            /// 0, the midpoint of world A–B.
            /// </summary>
            internal CoatMappedPoint Map(Point2 q)
            {
                Point2 v = q - Flat.A;
                double alpha = v.Cross(Flat.C - Flat.A) * InverseArea;
                double beta = (Flat.B - Flat.A).Cross(v) * InverseArea;
                return new CoatMappedPoint(
                    World.A + (World.B - World.A) * alpha + (World.C - World.A) * beta,
                    Face, Depth);
            }
        }
        private readonly record struct Transition(int Key, int Next, int A, int B, int Opposite,
            double Along, double Height);

        /// <summary>Shared development of neighbouring faces around the seed.
        /// Lines of one map reuse the same unfolded placements.</summary>
        internal sealed partial class Development
        {
            /// <summary>
            /// Entry 0 is unused and entry 1 holds the seed. A link of 0 means not yet unfolded, -1
            /// means no neighbour, and a positive value is the child entry.
            /// </summary>
            private readonly (FacePlacement Face, int Above, int Right, int Left)[] _faces;
            private readonly object _sync = new();
            private const int MaximumFaces = 4096, MaximumNodes = 16384;
            private int _next = 2;
            internal FacePlacement Seed => _faces[1].Face;
            private Development(FacePlacement seed, int capacity)
            {
                _faces = new (FacePlacement, int, int, int)[capacity];
                _faces[1].Face = seed;
            }
            /// <summary>
            /// Only built for meshes of at most 4096 faces with no non-manifold edge. Creation is
            /// double-checked: the volatile read serves later callers without locking.
            /// </summary>
            internal static Development? GetOrCreate(CoatMeshMap map)
            {
                if (map.FaceCount > MaximumFaces || map.NonManifoldEdgeCount != 0) return null;
                var cached = Volatile.Read(ref map._lineDevelopment);
                if (cached is not null) return cached;
                lock (map)
                {
                    if (map._lineDevelopment is not null) return map._lineDevelopment;
                    // Six links per face plus two, bounded to 128..16384; for example, 100 faces
                    // give 602 entries.
                    int capacity = Math.Min(MaximumNodes, Math.Max(128, 6 * map.FaceCount + 2));
                    if (!SurfaceCoatWorkspace.CanAllocateTemporary(
                            Unsafe.SizeOf<(FacePlacement, int, int, int)>() * (long)capacity) ||
                        CreateSeed(map, true) is not { } seed) return null;
                    var result = new Development(seed, capacity);
                    Volatile.Write(ref map._lineDevelopment, result);
                    SurfaceMemoryTrace.Step("coat.development.begin",
                        $"faces={map.FaceCount}");
                    return result;
                }
            }
            /// <summary>
            /// The link slot of one side of a node. Sides count from the side the node was entered
            /// by (side 0 for the seed, which was entered by none): that side is Above, the next
            /// Right and the last Left.
            /// </summary>
            private ref int Link(int node, int side)
            {
                ref var entry = ref _faces[node];
                switch ((side - Math.Max(entry.Face.Entered, 0) + 3) % 3)
                {
                    case 0: return ref entry.Above;
                    case 1: return ref entry.Right;
                    default: return ref entry.Left;
                }
            }
            internal FacePlacement GetNeighbor(LineBatch worker, int node, int side,
                bool backwards, Point2 a, Point2 b, out int child)
            {
                // The fast path reads a settled link without locking. The lock rechecks it, so
                // each link is unfolded at most once.
                ref int slot = ref Link(node, side);
                child = Volatile.Read(ref slot);
                if (child > 0) return _faces[child].Face;
                if (child < 0) return new FacePlacement(default, -1, -1);
                lock (_sync)
                {
                    child = slot;
                    if (child > 0) return _faces[child].Face;
                    if (child < 0) return new FacePlacement(default, -1, -1);
                    var result = worker.UnfoldNeighbor(
                        _faces[node].Face.Face, side, backwards, a, b);
                    // When the table is full, the placement is returned unstored and child stays
                    // 0, so the walk below it continues without the shared development.
                    if (result.Face < 0) Volatile.Write(ref slot, -1);
                    else if (_next < _faces.Length)
                    {
                        child = _next++;
                        _faces[child].Face = result;
                        Volatile.Write(ref slot, child);
                    }
                    return result;
                }
            }
        }
    }
}
