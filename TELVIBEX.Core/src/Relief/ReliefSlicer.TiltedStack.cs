/*
 * Re-slices a tilted relief at world height. FillTiltedStack decodes the source mesh, scales its Z
 * to the requested thickness and maps every vertex through the caller's transform. It then cuts
 * evenly spaced horizontal planes through every triangle and through the transformed stock walls
 * and faces. From each plane it builds a removal boundary and yields a ReliefLayer whose track
 * points are shifted back by the XY center that was subtracted while cutting. The nested helpers
 * count edge use in a mesh tally, stamp source and process slots onto newly appended tracks, and
 * encode captured section outlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Relief;

public static partial class ReliefSlicer
{
    /// <summary>
    /// Per-edge counters held in the tally's incidence dictionary: how often the edge was seen, the
    /// running sum of the direction value from SliceMeshEdge.Create, and how many times it was
    /// marked removed.
    /// </summary>
    private struct SliceMeshEdgeUse
    {
        internal int Count;
        internal int Balance;
        internal int Removals;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct LongestEdgeIndex
    {
        public int longest;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct TiltedStackBounds
    {
        public double xmin;

        public double ymin;

        public double zmin;

        public double xmax;

        public double ymax;

        public double zmax;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct TiltedPlaneCut
    {
        public double plane;

        public System.Collections.Generic.List<TELVIBEX.Occt.Pnt> crossings;

        public System.Collections.Generic.List<ReliefSlicer.Seg> frame;
    }

    private sealed partial class SliceMeshEdgeTally
    {
        /// <summary>
        /// A triangle counts as touching a removed edge if any of its three edges passes
        /// IsEdgeRemoved; the dictionary indexer there throws KeyNotFoundException for an edge that
        /// was never registered.
        /// </summary>
        internal bool TouchesRemovedEdge(int index)
        {
            System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt> triangle = this.triangles[index];
            TELVIBEX.Occt.Pnt item = triangle.Item1;
            TELVIBEX.Occt.Pnt item2 = triangle.Item2;
            TELVIBEX.Occt.Pnt item3 = triangle.Item3;
            return this.IsEdgeRemoved(item, item2) || this.IsEdgeRemoved(item2, item3) || this.IsEdgeRemoved(item3, item);
        }

        /// <summary>
        /// Edges missing from incidence are ignored rather than added, so only edges registered
        /// beforehand are counted; the ref lets the struct be updated inside the dictionary without
        /// reading and writing it back.
        /// </summary>
        internal void CountEdgeUse(TELVIBEX.Occt.Pnt a, TELVIBEX.Occt.Pnt b)
        {
            int trafficAndType;
            ReliefSlicer.SliceMeshEdge key = ReliefSlicer.SliceMeshEdge.Create(a, b, out trafficAndType);
            ref ReliefSlicer.SliceMeshEdgeUse valueRefOrNullRef = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrNullRef(this.incidence, key);
            if (System.Runtime.CompilerServices.Unsafe.IsNullRef(ref valueRefOrNullRef)) return;
            ++valueRefOrNullRef.Count;
            valueRefOrNullRef.Balance += trafficAndType;
        }

        /// <summary>
        /// In free mode an edge is closed when it was used exactly once; otherwise it needs exactly
        /// three uses and a Balance equal to this call's own direction value.
        /// </summary>
        internal bool IsEdgeClosed(TELVIBEX.Occt.Pnt a, TELVIBEX.Occt.Pnt b, bool free)
        {
            int trafficAndType;
            ReliefSlicer.SliceMeshEdgeUse use = this.incidence[ReliefSlicer.SliceMeshEdge.Create(a, b, out trafficAndType)];
            if (!free)
            {
                return use.Count == 3 && use.Balance == trafficAndType;
            }
            return use.Count == 1;
        }

        /// <summary>
        /// The edge must already be in incidence, because the increment goes through the returned
        /// reference without a null check.
        /// </summary>
        internal void MarkEdgeRemoved(TELVIBEX.Occt.Pnt a, TELVIBEX.Occt.Pnt b)
        {
            int trafficAndType;
            ReliefSlicer.SliceMeshEdge key = ReliefSlicer.SliceMeshEdge.Create(a, b, out trafficAndType);
            ++System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrNullRef(this.incidence, key).Removals;
        }

        /// <summary>
        /// A single mark is not enough: Removals must exceed 1, so an edge reads as removed only
        /// after at least two MarkEdgeRemoved calls.
        /// </summary>
        internal bool IsEdgeRemoved(TELVIBEX.Occt.Pnt a, TELVIBEX.Occt.Pnt b)
        {
            int trafficAndType;
            ReliefSlicer.SliceMeshEdgeUse use = this.incidence[ReliefSlicer.SliceMeshEdge.Create(a, b, out trafficAndType)];
            return use.Removals > 1;
        }
    }

    private sealed class TrackSlotStamp
    {
        public int sourceSlot;

        public int processSlot;

        public System.Action<ReliefLayer> append;

        /// <summary>
        /// Writes the slots onto tracks from index first to the end and skips null entries, so
        /// earlier tracks keep their existing slots.
        /// </summary>
        internal void Stamp(ReliefLayer target, int first)
        {
            for (int i = first; i < target.Tracks.Count; i++)
            {
                TELVIBEX.Core.Laser.LaserTrack? laserTrack = target.Tracks[i];
                if (laserTrack != null)
                {
                    laserTrack.ReliefSourceSlot = this.sourceSlot;
                    laserTrack.ReliefProcessSlot = this.processSlot;
                }
            }
        }

        internal void AppendAndStamp(ReliefLayer merged)
        {
            // The count is taken before the append delegate runs, so Stamp touches only the tracks
            // that this append added to merged.
            int count = merged.Tracks.Count;
            this.append(merged);
            this.Stamp(merged, count);
        }
    }

    private sealed class TiltedSectionCapture
    {
        public double cx;

        public double cy;

        public double[][] stock;

        public double[][] footprint;

        public System.Threading.CancellationToken ct;

        public System.Collections.Generic.List<ReliefSliceSection> sections;

        /// <summary>
        /// Keeps the center and converts both segment lists into closed rings; null is passed where
        /// AddSection passes index + 1.
        /// </summary>
        internal void SetOutlines(System.Collections.Generic.List<ReliefSlicer.Seg> frame, System.Collections.Generic.List<ReliefSlicer.Seg> silhouette, double x, double y)
        {
            this.cx = x;
            this.cy = y;
            this.stock = ReliefSlicer.ClosedRings(frame, null);
            this.footprint = ReliefSlicer.ClosedRings(silhouette, null);
        }

        internal void AddSection(int index, double z, System.Collections.Generic.List<ReliefSlicer.Seg> section)
        {
            this.ct.ThrowIfCancellationRequested();
            // The section is closed into rings and turned back into segments, and each segment is
            // encoded as the four values Ax, Ay, Bx, By.
            System.Collections.Generic.List<ReliefSlicer.Seg> frame = ReliefSlicer.RingsToSegments(ReliefSlicer.ClosedRings(section, index + 1));
            this.sections.Add(ReliefSliceSection.Encode(index, z, System.Linq.Enumerable.Select(frame, (ReliefSlicer.Seg e) => new double[]
            {
            e.Ax,
            e.Ay,
            e.Bx,
            e.By
            })));
        }
    }

    /// <summary>
    /// Because this is an iterator, the argument checks and any exceptions run only when
    /// enumeration starts, not when the method is called.
    /// </summary>
    internal static IEnumerable<ReliefLayer> FillTiltedStack(
      ReliefSliceSource source, double thickness, double pitch, double[][] stock,
      Func<double, double, double, Pnt> transform, ReliefSliceOptions options,
      int? previewLayer, bool hasWorldHeight, CancellationToken ct)
    {
        if (source?.MeshData == null)
            throw new InvalidOperationException(
              "倾斜的旧浮雕切片需要原模型或灰度图才能按世界高度重新切片。");
        if (!double.IsFinite(thickness) || thickness <= 0
          || !double.IsFinite(pitch) || pitch <= 0
          || !double.IsFinite(source.ThicknessMm) || source.ThicknessMm <= 0)
            throw new InvalidOperationException(
              "浮雕切片的厚度或层高无效。");
        ct.ThrowIfCancellationRequested();
        // The decoded vertex array is overwritten in place below, so from then on it holds
        // transformed world points.
        var decoded = XMeshCodec.Decode(source.MeshData, int.MaxValue, int.MaxValue);
        var vertices = decoded.Vertices;
        // Heights are scaled by the ratio of requested to source thickness; for example thickness
        // 3 with ThicknessMm 6 gives 0.5, so a vertex at Z 4 goes to the transform at Z 2.
        double scale = thickness / source.ThicknessMm;
        for (int index = 0; index < vertices.Length; index++)
        {
            // Cancellation is polled once every 1024 vertices (index & 1023 is zero) to keep the
            // loop cheap.
            if ((index & 1023) == 0)
                ct.ThrowIfCancellationRequested();
            var vertex = vertices[index];
            vertices[index] = transform(vertex.X, vertex.Y, vertex.Z * scale);
        }
        // The stock outline is placed at Z 0 and at minus thickness through the same transform;
        // both arrays come from the same stock rows, so they match ring by ring and point by
        // point, which the wall loop relies on.
        var topRings = TransformRings(0);
        var bottomRings = TransformRings(-thickness);
        double top, bottom;
        // With Relief and a non-empty stock, the Z range comes from the transformed stock corners;
        // otherwise it comes from the mesh vertices.
        if (options.Relief && topRings.Length > 0)
        {
            var points = topRings.Concat(bottomRings).SelectMany(ring => ring);
            top        = points.Max(point => point.Z);
            bottom     = points.Min(point => point.Z);
        }
        else
        {
            top    = vertices.Max(point => point.Z);
            bottom = vertices.Min(point => point.Z);
        }
        // The XY center is the midpoint of the transformed mesh extent, for example X from 10 to
        // 30 gives 20; AddCrossEdge subtracts it and the track loop adds it back.
        double centerX = (vertices.Min(point => point.X)
                        + vertices.Max(point => point.X)) * 0.5;
        double centerY = (vertices.Min(point => point.Y)
                        + vertices.Max(point => point.Y)) * 0.5;
        double thicknessZ = top - bottom;
        // The negated comparison also stops on NaN, not only on zero or negative ranges.
        if (!(thicknessZ > 0))
            yield break;
        int count = HorizontalPlaneLayout(
          thicknessZ, pitch, int.MaxValue, false).Item1;
        int generated = 0;
        foreach (int index in EnumeratePhysicalIndices(count, options))
        {
            ct.ThrowIfCancellationRequested();
            double projectedZ = HorizontalPlaneOffset(thicknessZ, pitch, index, false);
            var state = new TiltedPlaneCut { plane = top + projectedZ };
            if (!TryStackLayerDecision(options, index,
                hasWorldHeight ? state.plane : null,
                previewLayer, out var decision, out bool preview))
                continue;
            // Layers that are not emitted are still cut when a cleaning cadence is set, so the
            // generated counter advances across the skipped layers.
            bool emit = previewLayer == null || previewLayer == index;
            if (!emit && options.CleaningEveryNLayers <= 0)
                continue;
            var edges = new List<Seg>();
            state.crossings = new List<Pnt>(4);
            // Each triangle contributes a segment only when exactly two of its edges cross the
            // plane; any other crossing count adds nothing.
            for (int face = 0; face < decoded.Indices.Length; face += 3)
            {
                if ((face & 1023) == 0)
                    ct.ThrowIfCancellationRequested();
                var a = vertices[decoded.Indices[face]];
                var b = vertices[decoded.Indices[face + 1]];
                var c = vertices[decoded.Indices[face + 2]];
                state.crossings.Clear();
                AddTiltedPlaneCrossing(a, b, ref state);
                AddTiltedPlaneCrossing(b, c, ref state);
                AddTiltedPlaneCrossing(c, a, ref state);
                if (state.crossings.Count == 2)
                    AddCrossEdge(edges, state.crossings[0], state.crossings[1]);
            }
            state.frame = new List<Seg>();
            if (options.Relief || options.CleaningWholeArea
                || !options.CleaningAutoSize)
            {
                // Each wall quad joins two neighbouring top points with the matching bottom
                // points, and its crossing with the plane becomes one frame segment.
                for (int ringIndex = 0; ringIndex < topRings.Length; ringIndex++)
                {
                    ct.ThrowIfCancellationRequested();
                    for (int point = 0; point < topRings[ringIndex].Length; point++)
                    {
                        int following = (point + 1) % topRings[ringIndex].Length;
                        var a = topRings[ringIndex][point];
                        var b = topRings[ringIndex][following];
                        var c = bottomRings[ringIndex][following];
                        var d = bottomRings[ringIndex][point];
                        state.crossings.Clear();
                        AddTiltedPlaneCrossing(a, b, ref state);
                        AddTiltedPlaneCrossing(b, c, ref state);
                        AddTiltedPlaneCrossing(c, d, ref state);
                        AddTiltedPlaneCrossing(d, a, ref state);
                        if (state.crossings.Count == 2)
                            AddCrossEdge(state.frame, state.crossings[0], state.crossings[1]);
                    }
                }
                AddYSlice(topRings, ref state);
                AddYSlice(bottomRings, ref state);
            }
            // A null boundary is an error, while an empty one just skips the layer before the
            // cleaning counter moves.
            var removalBoundary = options.Relief
              ? ReliefRemovalBoundary(state.frame, edges, false) : edges;
            if (removalBoundary == null)
                throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T(
                  "Relief_CustomOpenSlice"));
            if (removalBoundary.Count == 0)
                continue;
            // Short-circuiting means generated increments only when the earlier conditions hold;
            // with CleaningEveryNLayers 3, the third qualifying layer cleans and the counter
            // resets to 0.
            bool cleaning = preview && !options.DeferCleaningToMergedPlane
              && options.CleaningEveryNLayers > 0
              && ++generated >= options.CleaningEveryNLayers;
            if (cleaning)
                generated = 0;
            if (!emit) continue;
            // The stride filter runs after the cleaning count, so layers dropped by stride still
            // advance the cadence; it is ignored when a single preview layer is requested.
            if (previewLayer == null
              && options.LayerStrideN > 1 && index % options.LayerStrideN != 0)
                continue;
            var layer = new ReliefLayer
            {
                Index   = index,
                ZMm     = projectedZ,
                WorldZMm = hasWorldHeight ? state.plane : null,
            };
            var config = AddProgramGeometry(layer, removalBoundary,
              removalBoundary, options, decision, true, ct, null);
            if (preview && options.DeferCleaningToMergedPlane)
                DeferPlaneCleaning(layer, removalBoundary, state.frame,
                  config, 1.0, centerX, centerY);
            else if (cleaning)
                AddCleaning(layer, removalBoundary, state.frame, config, 1.0);
            StampLayerTracks(layer, options.SourceSlot, decision.ProcessSlot);
            // Apply center offset to 2D display points
            foreach (var track in layer.Tracks)
            {
                for (int i = 0; i < track.Points.Count; i++)
                {
                    var p = track.Points[i];
                    track.Points[i] = new Pnt(p.X + centerX, p.Y + centerY, 0);
                }
            }
            yield return layer;
            // A preview request yields only the first layer that reaches this point.
            if (previewLayer != null)
                yield break;
        }

        // Stock rows hold flat x,y pairs; integer division drops a trailing unpaired value.
        Pnt[][] TransformRings(double z) =>
            stock.Select(row => Enumerable.Range(0, row.Length / 2)
              .Select(i => transform(row[2 * i], row[2 * i + 1], z)).ToArray()).ToArray();

        // Segments whose ends have exactly equal X and Y are dropped; Z is not compared.
        void AddCrossEdge(List<Seg> target, Pnt a, Pnt b)
        {
            if (a.X != b.X || a.Y != b.Y)
                target.Add(new Seg(a.X - centerX, a.Y - centerY, b.X - centerX, b.Y - centerY));
        }

        // All crossings of the ring edges with the plane are gathered, sorted along whichever axis
        // spans farther, and paired in order; crossings at X 1, 4, 6 and 9 give the segments 1 to
        // 4 and 6 to 9, and an odd last crossing stays unpaired.
        void AddYSlice(Pnt[][] rings, ref TiltedPlaneCut slice)
        {
            slice.crossings.Clear();
            foreach (var ring in rings)
            {
                for (int point = 0; point < ring.Length; point++)
                    AddTiltedPlaneCrossing(ring[point], ring[(point + 1) % ring.Length], ref slice);
            }
            if (slice.crossings.Count == 0)
                return;
            bool alongX = slice.crossings.Max(p => p.X) - slice.crossings.Min(p => p.X)
              >= slice.crossings.Max(p => p.Y) - slice.crossings.Min(p => p.Y);
            slice.crossings.Sort((h, b) => alongX ? h.X.CompareTo(b.X) : h.Y.CompareTo(b.Y));
            for (int i = 1; i < slice.crossings.Count; i += 2)
                AddCrossEdge(slice.frame, slice.crossings[i - 1], slice.crossings[i]);
        }
    }

    private static System.Collections.Generic.IEnumerable<ReliefLayer> SliceCustomOnce(System.Collections.Generic.IReadOnlyList<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>> tris, ReliefSliceOptions options, System.Threading.CancellationToken ct)
    {
        // The cache lives as long as the enumeration and is disposed when it finishes or when the
        // enumerator is disposed early.
        using var cache = new CustomPathCache();
        foreach (var layer in cache.Read(tris, options, ct))
            yield return layer;
    }
}
