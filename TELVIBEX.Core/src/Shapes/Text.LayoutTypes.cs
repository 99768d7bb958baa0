/*
 * Nested helpers for text layout. A polyline metric turns an arc length into a point and a
 * smoothed unit tangent on a cleaned path. Spacing runs place glyph extents side by side under a
 * spacing mode. A curve run maps those placements onto a path and carries each glyph's segment-fit
 * shift forward to the glyphs after it. Two disposable scopes lower counters, and each lowers its
 * counter only once however often it is disposed.
 */
using Clipper2Lib;
using TELVIBEX.Common;
using TELVIBEX.Occt;
using TELVIBEX.Resources;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// 文本形状类，将文本转换为激光雕刻的矢量路径。
    /// </summary>
    public partial class Text : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, IDisplayPoint2DProvider
    {
        internal sealed partial class ManagedPolylineMetric
        {
            /// <summary>
            /// Builds the arc-length index in three passes. It keeps finite, non-repeated points,
            /// closing the ring if needed. It then accumulates segment lengths and unit directions.
            /// Last, it blends a tangent at each segment's start and end vertex from its
            /// neighbours.
            /// </summary>
            public ManagedPolylineMetric(Pnt2d[] points, bool closed)
            {
                var Clean = new List<Pnt2d>(points?.Length ?? 0);
                if (points != null)
                    foreach (var Point in points)
                    {
                        // NaN or infinite coordinates are dropped rather than failing the whole
                        // path.
                        if (!double.IsFinite(Point.X) || !double.IsFinite(Point.Y))
                            continue;
                        // Consecutive points within 1e-12 are merged, so repeated input points do
                        // not produce zero-length segments.
                        if (Clean.Count == 0 || Clean[^1].Distance(Point) > 1e-12)
                            Clean.Add(Point);
                    }
                if (closed && Clean.Count >= 2)
                {
                    // If the ends are within 1e-7, the last point is snapped onto the first and no
                    // tiny closing segment is added. Otherwise the first point is appended. Four
                    // square corners thus become five points and four segments.
                    if (Clean[0].Distance(Clean[^1]) <= 1e-7)
                        Clean[^1] = Clean[0];
                    else
                        Clean.Add(Clean[0]);
                }
                _Points = Clean.ToArray();
                _Closed = closed;
                // With fewer than two cleaned points there are no segments and TotalLength stays
                // 0, so TryEvaluate returns false.
                var SegmentCount = Math.Max(0, _Points.Length - 1);
                SegmentStarts = new double[SegmentCount];
                SegmentEnds = new double[SegmentCount];
                _SegmentTangentX = new double[SegmentCount];
                _SegmentTangentY = new double[SegmentCount];
                _StartTangentX = new double[SegmentCount];
                _StartTangentY = new double[SegmentCount];
                _EndTangentX = new double[SegmentCount];
                _EndTangentY = new double[SegmentCount];
                var Length = 0.0;
                for (var I = 0; I < SegmentCount; I++)
                {
                    SegmentStarts[I] = Length;
                    var Start = _Points[I];
                    var End = _Points[I + 1];
                    var DX = End.X - Start.X;
                    var DY = End.Y - Start.Y;
                    var Distance = Math.Sqrt(DX * DX + DY * DY);
                    // A degenerate segment keeps a zero direction and adds no length, so its start
                    // and end distances are equal.
                    if (Distance > 1e-12)
                    {
                        _SegmentTangentX[I] = DX / Distance;
                        _SegmentTangentY[I] = DY / Distance;
                        Length += Distance;
                    }
                    SegmentEnds[I] = Length;
                }
                TotalLength = Length;
                // Shoelace sum over the closed ring, where the last point equals the first. A
                // closed triangle needs four points. A positive sum means counter-clockwise in a
                // Y-up frame.
                if (closed && _Points.Length >= 4)
                {
                    var SignedArea = 0.0;
                    for (var I = 1; I < _Points.Length; I++)
                        SignedArea += _Points[I - 1].X * _Points[I].Y -
                            _Points[I].X * _Points[I - 1].Y;
                    IsCounterClockwise = SignedArea > 0;
                }
                for (var I = 0; I < SegmentCount; I++)
                {
                    // On an open path the first and last segments get neighbour index -1 or
                    // SegmentCount. SetVertexTangent rejects these, so the path ends keep the
                    // segment's own direction. Closed paths wrap instead.
                    var Incoming = I - 1;
                    var Outgoing = I + 1;
                    if (_Closed)
                    {
                        if (Incoming < 0)
                            Incoming = SegmentCount - 1;
                        if (Outgoing >= SegmentCount)
                            Outgoing = 0;
                    }
                    SetVertexTangent(
                        Incoming,
                        I,
                        _SegmentTangentX[I],
                        _SegmentTangentY[I],
                        out _StartTangentX[I],
                        out _StartTangentY[I]);
                    SetVertexTangent(
                        I,
                        Outgoing,
                        _SegmentTangentX[I],
                        _SegmentTangentY[I],
                        out _EndTangentX[I],
                        out _EndTangentY[I]);
                }
            }

            /// <summary>
            /// Averages the two segment directions at a shared vertex only when they turn by at
            /// most 45 degrees, that is, a dot product of at least cos 45°. Sharper corners,
            /// reversals and zero-direction segments keep the fallback, so corners stay crisp. For
            /// example, (1,0) and (0.8,0.6) have dot 0.8; their sum (1.8,0.6) normalises to about
            /// (0.949,0.316).
            /// </summary>
            private void SetVertexTangent(
                Int32 incomingSegment, Int32 outgoingSegment,
                Double fallbackX, Double fallbackY,
                out Double tangentX, out Double tangentY)
            {
                tangentX = fallbackX;
                tangentY = fallbackY;
                if (incomingSegment < 0 || outgoingSegment < 0 ||
                    incomingSegment >= _SegmentTangentX.Length ||
                    outgoingSegment >= _SegmentTangentX.Length)
                    return;
                var IncomingX = _SegmentTangentX[incomingSegment];
                var IncomingY = _SegmentTangentY[incomingSegment];
                var OutgoingX = _SegmentTangentX[outgoingSegment];
                var OutgoingY = _SegmentTangentY[outgoingSegment];
                var Dot = Math.Clamp(IncomingX * OutgoingX + IncomingY * OutgoingY, -1.0, 1.0);
                if (Dot < 0.7071067811855476)
                    return;
                var SumX = IncomingX + OutgoingX;
                var SumY = IncomingY + OutgoingY;
                var Length = Math.Sqrt(SumX * SumX + SumY * SumY);
                if (Length <= 1e-12)
                    return;
                tangentX = SumX / Length;
                tangentY = SumY / Length;
            }

            /// <summary>
            /// Maps a distance along the path to a point on the straight chord and a tangent
            /// blended between the segment's vertex tangents. Closed paths wrap the distance. Open
            /// paths extrapolate past either end along the end tangent.
            /// </summary>
            public Boolean TryEvaluate(
                Double length,
                out Pnt2d point,
                out Double tangentX,
                out Double tangentY)
            {
                point = default;
                tangentX = 1.0;
                tangentY = 0.0;
                if (TotalLength <= 1e-9 || SegmentEnds.Length == 0)
                    return false;
                var OutOfRangeDistance = 0.0;
                var TrailingOutOfRange = false;
                if (_Closed)
                {
                    // C# remainder keeps the sign, so the negative case is shifted up. With
                    // TotalLength 10, a length of -3 gives -3 and then 7.
                    length %= TotalLength;
                    if (length < 0)
                        length += TotalLength;
                }
                else if (length < 0)
                {
                    // Before the start of an open path, the point is evaluated at 0 and later
                    // moved backward by this distance.
                    OutOfRangeDistance = -length;
                    length = 0;
                    TrailingOutOfRange = true;
                }
                else if (length > TotalLength)
                {
                    OutOfRangeDistance = length - TotalLength;
                    length = TotalLength;
                }
                // Linear scan for the first segment whose cumulative end reaches the length. If
                // the scan lands on a degenerate segment, the check below makes the call fail.
                var Segment = Array.FindIndex(SegmentEnds, End => length <= End + 1e-12);
                if (Segment < 0)
                    Segment = SegmentEnds.Length - 1;
                var Start = _Points[Segment];
                var End2 = _Points[Segment + 1];
                var DX = End2.X - Start.X;
                var DY = End2.Y - Start.Y;
                var Distance = Math.Sqrt(DX * DX + DY * DY);
                if (Distance <= 1e-12)
                    return false;
                // Fraction of the way along the segment, clamped to 0..1. A segment spanning 4 to
                // 9 evaluated at 6 gives 0.4.
                var Factor = Math.Clamp(length - SegmentStarts[Segment], 0, Distance) / Distance;
                // The tangent is interpolated linearly and then renormalised. If the blend cancels
                // to near zero, it falls back to the chord direction.
                tangentX = _StartTangentX[Segment] +
                    (_EndTangentX[Segment] - _StartTangentX[Segment]) * Factor;
                tangentY = _StartTangentY[Segment] +
                    (_EndTangentY[Segment] - _StartTangentY[Segment]) * Factor;
                var TangentLength = Math.Sqrt(tangentX * tangentX + tangentY * tangentY);
                if (TangentLength <= 1e-12)
                {
                    tangentX = DX / Distance;
                    tangentY = DY / Distance;
                }
                else
                {
                    tangentX /= TangentLength;
                    tangentY /= TangentLength;
                }
                point = new Pnt2d(
                    Start.X + DX * Factor,
                    Start.Y + DY * Factor);
                // Extrapolation for open paths: beyond the end the point moves forward, and before
                // the start it moves backward. A request of 12 on a length-10 path lands 2 units
                // past the end along the end tangent.
                if (OutOfRangeDistance > 0)
                {
                    var OutwardSign = TrailingOutOfRange ? -1.0 : 1.0;
                    point = new Pnt2d(
                        point.X + tangentX * OutOfRangeDistance * OutwardSign,
                        point.Y + tangentY * OutOfRangeDistance * OutwardSign);
                }
                return true;
            }
        }

        /// <summary>
        /// Immutable per-glyph bounds.
        /// </summary>
        protected readonly record struct LinearGlyphBounds(Double MinX, Double MinY, Double MaxX, Double MaxY)
        {
            /// <summary>
            /// Width of the glyph.
            /// </summary>
            public Double Width => MaxX - MinX;
            /// <summary>
            /// Height of the glyph.
            /// </summary>
            public Double Height => MaxY - MinY;
            /// <summary>
            /// Whether this bounds is valid.
            /// </summary>
            public Boolean Valid =>
                Double.IsFinite(MinX) && Double.IsFinite(MinY) &&
                Double.IsFinite(MaxX) && Double.IsFinite(MaxY);
        }

        /// <summary>
        /// Glyph measuring state: horizontal extent function, vertical bounds
        /// and whether the glyph has ink.
        /// </summary>
        private sealed record MeasuredGlyph(
            Func<Double, Double, GlyphHorizontalExtent> Horizontal,
            Double MinY,
            Double MaxY,
            Boolean HasInk);

        /// <summary>
        /// Linear glyph measurement: bounds and height delegates.
        /// </summary>
        protected sealed record LinearGlyphMeasurement(
            Func<Double, Double, LinearGlyphBounds> Bounds,
            Func<Double, Double> Height);

        /// <summary>
        /// While the scope is live, the owner's _SuppressGlyphSpacingUpgrade count is raised by
        /// one. Clearing _Owner on Dispose makes repeated Dispose calls harmless, so nested scopes
        /// stay balanced.
        /// </summary>
        private sealed class GlyphSpacingUpgradeScope : IDisposable
        {
            private Text? _Owner;

            public GlyphSpacingUpgradeScope(Text owner)
            {
                _Owner = owner;
                owner._SuppressGlyphSpacingUpgrade++;
            }

            public void Dispose()
            {
                if (_Owner == null)
                    return;
                _Owner._SuppressGlyphSpacingUpgrade--;
                _Owner = null;
            }
        }

        /// <summary>
        /// Horizontal ink extent of a glyph relative to its own origin, plus its advance.
        /// AutomaticWidth, when present, replaces the ink extent in None mode.
        /// </summary>
        private readonly record struct GlyphHorizontalExtent(
            double Minimum, double Maximum, double Advance, double? AutomaticWidth = null)
        {
            public double Width => Maximum - Minimum;
            public double Centre => (Minimum + Maximum) * 0.5;
        }

        private sealed class GlyphSpacingRun
        {
            public GlyphHorizontalExtent[] Glyphs { get; }
            public double[] Origins { get; }
            public double Width { get; }

            /// <summary>
            /// Chains glyph origins left to right, then shifts all of them so the leftmost ink sits
            /// at 0. In Edge mode with gap 1, A spans [0,3] and B spans [-0.5,2]. B's origin is
            /// 0+3+1+0.5 = 4.5, its ink ends at 6.5, and Width is 6.5.
            /// </summary>
            public GlyphSpacingRun(
                IEnumerable<GlyphHorizontalExtent> glyphs,
                TextSpacingMode mode,
                double gap)
            {
                // In None mode, ink bounds are ignored. Each glyph becomes [0, AutomaticWidth or
                // Advance], and origins step by the previous advance through the default arm.
                Glyphs = glyphs.Select(g => mode == TextSpacingMode.None
                    ? new GlyphHorizontalExtent(
                        0,
                        g.AutomaticWidth ?? g.Advance,
                        g.Advance)
                    : g).ToArray();
                Origins = new double[Glyphs.Length];
                if (Glyphs.Length == 0)
                    return;
                // The union is seeded with the first glyph at origin 0 and grown with each placed
                // glyph.
                var minX = Glyphs[0].Minimum;
                var maxX = Glyphs[0].Maximum;
                for (var i = 1; i < Glyphs.Length; i++)
                {
                    var previous = Glyphs[i - 1];
                    var current = Glyphs[i];
                    Origins[i] = Origins[i - 1] + mode switch
                    {
                        TextSpacingMode.Center =>
                            previous.Centre + gap - current.Centre,
                        TextSpacingMode.Edge =>
                            previous.Maximum + gap - current.Minimum,
                        TextSpacingMode.Link =>
                            previous.Maximum - current.Minimum,
                        _ => previous.Advance
                    };
                    minX = Math.Min(minX, Origins[i] + current.Minimum);
                    maxX = Math.Max(maxX, Origins[i] + current.Maximum);
                }
                // Width is the union of all ink, not the last glyph's right edge. Negative gaps
                // can make glyphs overlap or extend left of the first glyph.
                Width = maxX - minX;
                // After the shift, the first origin is non-zero whenever a later glyph's ink
                // reaches further left than the first glyph's ink.
                for (var i = 0; i < Origins.Length; i++)
                    Origins[i] -= minX;
            }
        }

        /// <summary>
        /// Places a spacing run on a path, carrying the segment-fit shift of
        /// each glyph on to the following glyphs.
        /// </summary>
        private sealed class GlyphCurveRun
        {
            private readonly GlyphSpacingRun _Run;
            private readonly double _Start;
            private readonly double _Extra;
            private readonly double[] _Starts;
            private readonly double[] _Ends;
            private double _Carried;

            public double Scale { get; }

            /// <summary>
            /// designWidth is passed by ref, so the scale and start position use whatever width
            /// AdjustCurveRunWidth leaves. Its return value becomes the per-index extra spacing
            /// that Place adds.
            /// </summary>
            public GlyphCurveRun(
                Text text, GlyphSpacingRun run, double length,
                Func<double, double> start, double[] starts, double[] ends)
            {
                _Run = run;
                _Starts = starts;
                _Ends = ends;
                var designWidth = run.Width;
                _Extra = text.AdjustCurveRunWidth(
                    ref designWidth, run.Glyphs.Length, length);
                Scale = text.GetCurveTextFitScale(designWidth, length);
                _Start = start(designWidth * Scale);
            }

            /// <summary>
            /// Returns the advance coordinate, origin offset and scaled width
            /// of a single glyph.
            /// </summary>
            public (double AdvanceCoordinate, double Origin, double Width) Place(int index)
            {
                var glyph = _Run.Glyphs[index];
                // Place relies on _Carried, so glyphs must be placed once each, in index order.
                // The nominal position is the run start plus the glyph's scaled ink-left offset
                // and index times _Extra, plus the shift carried from earlier glyphs.
                var nominal = _Start +
                    (_Run.Origins[index] + glyph.Minimum + index * _Extra) * Scale + _Carried;
                var actual = Text._AdjustArcLenForSegmentFit(
                    nominal, glyph.Width * Scale, _Starts, _Ends);
                // The fit shift is added to _Carried so later glyphs keep their spacing relative
                // to this one instead of overlapping it. The returned origin offset, minus Minimum
                // times Scale, puts the glyph origin relative to its ink's left edge.
                _Carried += actual - nominal;
                return (actual, -glyph.Minimum * Scale, glyph.Width * Scale);
            }
        }

        private sealed record StrokeGlyph(
            List<Pnt2d[]> Paths, GlyphHorizontalExtent Extent);

        // JumpNode (跳跃优化树节点) is declared once, in Text.CharWidthHollowAndJump.cs beside its capture and restore.

        private sealed class PreparedConstructionScope : IDisposable
        {
            /// <summary>
            /// Prevents a second Dispose from decrementing again. _PreparedConstructionDepth is
            /// reached without an instance, so it is a static count shared by all Text objects.
            /// </summary>
            private bool _Disposed;
            public void Dispose()
            {
                if (_Disposed)
                    return;
                _Disposed = true;
                _PreparedConstructionDepth--;
            }
        }
    }
}
