/*
 * Expands ruler tick items into placed line, label and vector elements, then turns those elements
 * into WPF preview geometry, exportable bodies, OCCT compounds or laser tracks split into
 * machining segments. EnumerateWithPos is the single source of elements: for each tick it computes
 * a position along the ruler and maps every local coordinate through MapPoint. The outputs differ
 * only in how they consume that stream. The segment builders group elements by position and then
 * rotate or shift each group so that its centre sits at the origin. Vector files are parsed once
 * per path into a static cache that a lock guards, so concurrent builders share one parsed pattern
 * per file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis {

    /// <summary>
    /// 将 RulerTickItem 列表转换为几何图元，供 WPF 预览和 OCCT 加工文件共用。
    /// 坐标系：World 坐标（Y 轴向上）。
    /// </summary>
    public static class RulerGeometryBuilder
    {
        /// <summary>
        /// Guards every read and write of _vectorCache, because the builders are static and may run
        /// from several threads.
        /// </summary>
        private static readonly object _vectorCacheLock = new();
        /// <summary>
        /// Maps a vector file path to its parsed, centred pattern. A null value records a failed or
        /// empty load, so that path is not parsed again. Nothing in this class removes entries.
        /// </summary>
        private static readonly Dictionary<string, VectorPattern?> _vectorCache = new();

        /// <summary>标尺元素类型。</summary>
        public enum ElementKind
        {
            Line,    // 直线
            Label,   // 文字
            Vector,  // 矢量图
        }

        /// <summary>
        /// One placed primitive in world coordinates, Y up. It is a struct, so code that sets a
        /// field on a copy leaves the enumerated original unchanged. Which fields are meaningful
        /// depends on Kind: X1..Y2 for Line, X/Y and the text fields for Label, VecSegments for
        /// Vector.
        /// </summary>
        public struct RulerElement
        {
            public ElementKind Kind;
            /// <summary>
            /// Set only when elements are enumerated with captureOutput. Every element expanded
            /// from the same tick then shares one instance with a fresh Guid. Otherwise it stays
            /// null.
            /// </summary>
            internal ProductionLogObjectSource? OutputSource;

            // Line 字段（世界坐标）
            public double X1, Y1, X2, Y2;

            // Label 字段
            public string? Text;
            public double X, Y;
            public double Height;
            public double WidthFactor;
            public double TextSpacing;
            public double RotationAngle;  // 角度制
            public string? FontName;
            public int HAlign;  // 0=Left,1=Center,2=Right
            public int VAlign;  // 0=Bottom,1=Center,2=Top
            public int PenNo;   // 线条/笔号
            public int FillPenNo;
            /// <summary>
            /// Already-mapped world segments as (x1, y1, x2, y2), one tuple per chord of the vector
            /// pattern.
            /// </summary>
            public List<(double, double, double, double)>? VecSegments;

            // 填充属性
            public bool FillEnable;
            public bool OutlineEnable;
            public HatchStyle FillStyle;
            public double FillSpacing;
            public double FillAngle;
            public double FillMargin;
        }

        // 将 item 展开为 RulerElement 列表（不区分来源：Production/Init 共用）
        public static IEnumerable<RulerElement> Enumerate(IEnumerable<RulerTickItem> items,
            RulerType rulerType, double diameter, bool useYAxis = false)
        {
            // Same stream as EnumerateWithPos without positions or output metadata. Because it is
            // a lazy iterator, each enumeration rebuilds the elements from the items.
            foreach (var (element, _) in EnumerateWithPos(items, rulerType, diameter, useYAxis))
                yield return element;
        }

        // 逐个刻度展开 item，返回元素及其沿阵列方向的位置
        private static IEnumerable<(RulerElement el, double pos)> EnumerateWithPos(
            IEnumerable<RulerTickItem> items, RulerType rulerType, double diameter,
            bool useYAxis, bool captureOutput = false)
        {
            // A null item list yields nothing. Null items and items with no ticks are skipped
            // below.
            if (items == null) yield break;

            // Radius is handed to MapPoint as the outer radius. Only the Diameter branch there
            // uses it.
            double radius = diameter / 2.0;
            foreach (var item in items)
            {
                if (item == null || item.TickCount <= 0) continue;

                for (int i = 0; i < item.TickCount; i++)
                {
                    // Linear tick spacing in the item's own units. Example: start 10, increment 5,
                    // tick i = 3 gives rawPos 25.
                    double rawPos = item.StartTickPosition + i * item.PositionIncrement;
                    // For Rotary rulers, degrees become arc length. For Diameter rulers, pos stays
                    // in degrees and MapPoint later treats it as an angle.
                    double pos = CalcEntityPos(rulerType, rawPos, diameter);

                    // Text for the label, or the file name for a vector, computed once per tick.
                    // It is used both for drawing and for the output source description.
                    string? content = item.TickType switch
                    {
                        1 => FormatTickValue(item, i),                // 刻度值
                        2 => item.TextContent,                        // 文字
                        3 => Path.GetFileName(item.VectorFilePath),   // 矢量图
                        _ => null,
                    };
                    // A new source with a new Guid per tick. All elements from one tick, such as
                    // several line pieces, can therefore be traced back to that tick.
                    var output = captureOutput
                        ? new ProductionLogObjectSource(Guid.NewGuid(), item.TickTypeName, null, content)
                        : null;

                    // Copies the struct, stamps this tick's output source on the copy and returns
                    // it. Assigning to the iterator's element directly would not change what is
                    // yielded.
                    RulerElement WithOutput(RulerElement element)
                    {
                        element.OutputSource = output;
                        return element;
                    }

                    // Tick types outside 0..3 produce no element at all.
                    switch (item.TickType)
                    {
                        case 0: // 直线
                            // BuildLine yields one element today, but the loop keeps the line case
                            // open to several pieces per tick.
                            foreach (var line in BuildLine(item, rulerType, radius, pos, useYAxis))
                                yield return (WithOutput(line), pos);
                            break;
                        case 1: // 刻度值
                            yield return (WithOutput(BuildLabel(item, rulerType, radius, pos, content!, useYAxis)), pos);
                            break;
                        case 2: // 文字
                            if (string.IsNullOrEmpty(item.TextContent)) break;
                            yield return (WithOutput(BuildLabel(item, rulerType, radius, pos, content!, useYAxis)), pos);
                            break;
                        case 3: // 矢量图
                            // No element is produced when the vector file is missing, unreadable
                            // or empty.
                            var vector = BuildVector(item, rulerType, radius, pos, useYAxis);
                            if (vector.HasValue)
                                yield return (WithOutput(vector.Value), pos);
                            break;
                    }
                }
            }
        }

        // 直线实体的长度就等于其横坐标，无须运算。
        // 旋转类型时，才将横坐标（角度）按直径展开为圆弧长度。
        private static double CalcEntityPos(RulerType rulerType, double rawPos, double diameter)
        {
            // Only Rotary rulers convert. Example: 90° on a 100 mm diameter gives 90·100·π/360 ≈
            // 78.54 mm of arc length. Linear and Diameter positions pass through unchanged.
            if (rulerType != RulerType.Rotary) return rawPos;
            return rawPos * diameter * Math.PI / 360.0;
        }

        private static double CalcSegmentSpan(RulerType rulerType, double segmentSpan, double diameter)
        {
            // Converts the segment span into the same units as the element positions, so
            // EnumerateSegments compares like with like.
            if (rulerType != RulerType.Rotary) return segmentSpan;
            return CalcEntityPos(rulerType, segmentSpan, diameter);
        }

        /// <summary>
        /// A mapped point and its direction angle in degrees. BuildLabel adds the angle to the
        /// item's own text rotation.
        /// </summary>
        private readonly struct Placement
        {
            public Placement(double x, double y, double angle)
            {
                X = x;
                Y = y;
                Angle = angle;
            }

            public double X { get; }
            public double Y { get; }
            public double Angle { get; }
        }

        /// <summary>
        /// Vector file geometry flattened to straight segments in file coordinates. It also holds
        /// the centre of their bounding box, so BuildVector can place the pattern by its centre.
        /// </summary>
        private sealed class VectorPattern
        {
            public List<(Pnt2d p1, Pnt2d p2)> Segments = null!;  // 在构建时填充
            public double CenterX;
            public double CenterY;
        }

        /// <summary>
        /// 按 RulerType 将 (pos, localX, localY) 映射为最终落刀点与方向角。
        ///   · 直线阵列：(localX + pos, localY)；Y 轴模式为 (localY, pos + localX)。
        ///   · 圆环阵列：t = pos·π/180 − π/2，r = localY + outerRadius，将 (localX, r) 旋转 t；
        ///              方向角 = pos − 90°（Y 轴模式再加 90°）。
        /// </summary>
        private static Placement MapPoint(RulerType rulerType,
            double outerRadius, double pos, double localX, double localY, bool useYAxis)
        {
            // Diameter rulers lay ticks radially around the centre, with pos as an angle in
            // degrees. Every other ruler type uses the straight mapping below.
            if (rulerType == RulerType.Diameter)
            {
                // Ruler: pos is heart position (0~360), localX=0, localY=−d/2
                // t = pos*PI/180 - PI/2: maps pos=0→-PI/2, pos=90→0(+X), pos=180→PI/2(+Y)
                // r = localY + outerRadius: diameter 0 → localY=-r → r=0 (center)
                double t = pos * Math.PI / 180.0 - Math.PI / 2.0;
                double r = localY + outerRadius;
                // Rotates (localX, r) by t. Example: pos 0, localX 0, localY 0, outer radius 50
                // gives t = −π/2 and r = 50, which lands at (50, 0) on +X with angle −90°.
                double pointX = localX * Math.Cos(t) - r * Math.Sin(t);
                double pointY = localX * Math.Sin(t) + r * Math.Cos(t);
                return new Placement(pointX, pointY, pos - 90.0 + (useYAxis ? 90.0 : 0.0));
            }

            // Y-axis mode runs the array along world Y. Local Y becomes world X, and local X is
            // added to pos along Y.
            if (useYAxis)
            {
                return new Placement(
                    localY,
                    pos + localX,
                    90.0);
            }
            // Default straight ruler: ticks advance along world X by pos and keep their local Y.
            return new Placement(localX + pos, localY, 0.0);
        }

        private static void RotateDiskYModeVector(RulerType rulerType, bool useYAxis,
            ref double dx, ref double dy)
        {
            // Turns a direction vector 90° counter-clockwise, (dx, dy) → (−dy, dx). This applies
            // only to Diameter rulers in Y-axis mode. Callers use it for offsets and directions,
            // never for the start offset itself.
            if (rulerType != RulerType.Diameter || !useYAxis) return;

            double old = dx;
            dx = -dy;
            dy = old;
        }

        private static IEnumerable<RulerElement> BuildLine(RulerTickItem item,
            RulerType rulerType, double radius, double pos, bool useYAxis)
        {
            // A missing or non-positive width falls back to 0.1. That value also sets the length
            // of the stub below.
            double lineWidth = item.TickLineWidth > 0 ? item.TickLineWidth : 0.1;

            // Handle zero-length edit-point line: draw a short stub
            double sx = item.StartX, sy = item.StartY;
            double ex = item.EndX, ey = item.EndY;
            // A line whose ends coincide within 1e-6 would be invisible, so it is replaced by a
            // vertical stub from the local origin whose length is the line width.
            if (Math.Abs(ex - sx) < 1e-6 && Math.Abs(ey - sy) < 1e-6)
            {
                sx = 0; sy = 0;
                ex = 0; ey = lineWidth > 0 ? lineWidth : 5.0;
            }

            // Only the direction from start to end is turned in disk Y mode. The start point is
            // kept, so the line pivots about its own start.
            double dx = ex - sx;
            double dy = ey - sy;
            RotateDiskYModeVector(rulerType, useYAxis, ref dx, ref dy);
            ex = sx + dx;
            ey = sy + dy;

            // Both ends go through the same placement. On a Diameter ruler they are rotated
            // together about the ruler centre, which keeps the tick radial.
            var p1 = MapPoint(rulerType, radius, pos, sx, sy, useYAxis);
            var p2 = MapPoint(rulerType, radius, pos, ex, ey, useYAxis);

            // Only pen and coordinates are carried. Line elements have no text or fill data.
            yield return new RulerElement
            {
                Kind = ElementKind.Line,
                X1 = p1.X, Y1 = p1.Y,
                X2 = p2.X, Y2 = p2.Y,
                PenNo = item.PenNo,
            };
        }

        private static RulerElement BuildLabel(RulerTickItem item,
            RulerType rulerType, double radius, double pos, string text, bool useYAxis)
        {
            // The label anchor is the item's start point. Alignment relative to that anchor is
            // applied later by CreatePlacementTransform.
            var placement = MapPoint(rulerType, radius, pos,
                item.StartX, item.StartY, useYAxis);

            return new RulerElement
            {
                Kind = ElementKind.Label,
                Text = text,
                X = placement.X,
                Y = placement.Y,
                Height = item.TextHeight > 0 ? item.TextHeight : 3.0,
                WidthFactor = item.TextWidth > 0 ? item.TextWidth : 1.0,
                TextSpacing = item.TextSpacing,
                RotationAngle = placement.Angle + item.RotationAngle,
                FontName = item.FontName,
                HAlign = item.TextHAlign,
                VAlign = item.TextVAlign,
                PenNo = item.PenNo,
                FillPenNo = item.FillPenNo,
                FillEnable = item.FillEnable,
                OutlineEnable = item.OutlineEnable,
                FillStyle = item.FillHatchStyle,
                FillSpacing = item.FillLineSpacing,
                FillAngle = item.FillAngle,
                FillMargin = item.FillMargin,
            };
        }

        /// <summary>
        /// Value is start + index·increment. Example: start 5, increment 2.5, index 3 and 2
        /// decimals give "12.50". With padding to 4 digits before the point the result is
        /// "0012.50".
        /// </summary>
        public static string FormatTickValue(RulerTickItem item, int index)
        {
            double value = item.StartTickValue + index * item.TickValueIncrement;
            // A negative decimal count is clamped so the format string is never invalid. −1
            // becomes "F0".
            int decimals = Math.Max(0, item.DecimalPlaces);
            string text;
            // Values within 1e-9 of zero print as a bare "0" whatever the decimal setting. Padding
            // below may still widen it, for example to "000".
            if (item.HideTrailingZeroForZero && Math.Abs(value) < 1e-9)
            {
                text = "0";
            }
            else
            {
                // The invariant culture guarantees '.' as the separator, which the padding code
                // searches for.
                text = value.ToString("F" + decimals, CultureInfo.InvariantCulture);
            }

            // Padding only ever adds zeros. An integer part already as long as
            // DigitsBeforeDecimal, or longer, is left intact.
            if (item.PadZerosBeforeDecimal && item.DigitsBeforeDecimal > 0)
            {
                // The sign is removed before padding so the zeros go between the sign and the
                // digits. Example: "-3.00" padded to 3 digits becomes "-003.00".
                bool negative = text.StartsWith("-");
                if (negative) text = text[1..];

                int dotIndex = text.IndexOf('.');
                string integerPart = dotIndex < 0 ? text : text[..dotIndex];
                string fraction = dotIndex < 0 ? "" : text[dotIndex..];

                if (integerPart.Length < item.DigitsBeforeDecimal)
                    integerPart = integerPart.PadLeft(item.DigitsBeforeDecimal, '0');

                text = (negative ? "-" : "") + integerPart + fraction;
            }
            return text;
        }

        /// <summary>
        /// Null or empty paths are never cached and simply yield no pattern.
        /// </summary>
        private static VectorPattern? LoadVectorPattern(string? path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            lock (_vectorCacheLock)
            {
                // A stored null is returned too, so a path that once failed is not retried.
                if (_vectorCache.TryGetValue(path, out var cached)) return cached;
                // Parsing happens while the lock is held. Concurrent requests for the same path
                // wait and then reuse the single result.
                var pattern = BuildVectorPattern(path);
                _vectorCache[path] = pattern;
                return pattern;
            }
        }

        /// <summary>
        /// Collects lines, circles and ellipses from the preview loader into one segment list. It
        /// then records the bounding-box centre of all segment endpoints.
        /// </summary>
        private static VectorPattern? BuildVectorPattern(string path)
        {
            SketchPreviewGeometry geometry;
            // Any loader exception is turned into a null pattern, and LoadVectorPattern caches
            // that null.
            try { geometry = SketchPreviewProvider.TryLoad(path); }
            catch { return null; }
            // Matches both a null geometry and one that reports itself empty.
            if (geometry?.IsEmpty != false) return null;

            var segs = new List<(Pnt2d, Pnt2d)>();

            // 线段
            foreach (var (p1, p2) in geometry.Lines)
            {
                segs.Add((p1, p2));
            }

            // 圆（近似为 64 段折线）
            const int seg = 64;
            // Each full circle becomes 64 chords. Its rotation is 0, since a circle needs none.
            foreach (var (c, r) in geometry.Circles)
            {
                double cx = c.X, cy = c.Y;
                AddArcSegments(segs, cx, cy, r, r, 0, seg);
            }

            // 椭圆（近似为 64 段折线）
            foreach (var (c, rx, ry, rot) in geometry.Ellipses)
            {
                double cx = c.X, cy = c.Y;
                AddArcSegments(segs, cx, cy, rx, ry, rot, seg);
            }

            // A file whose geometry yields no segments is treated like a failed load.
            if (segs.Count == 0) return null;

            // 计算包围盒中心（在应用 ScaleX/ScaleY 之前）
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            // The box is taken over chord endpoints, so curved parts count by their polyline
            // approximation.
            foreach (var (s1, s2) in segs)
            {
                minX = Math.Min(minX, Math.Min(s1.X, s2.X));
                minY = Math.Min(minY, Math.Min(s1.Y, s2.Y));
                maxX = Math.Max(maxX, Math.Max(s1.X, s2.X));
                maxY = Math.Max(maxY, Math.Max(s1.Y, s2.Y));
            }

            return new VectorPattern
            {
                Segments = segs,
                CenterX = (minX + maxX) / 2.0,
                CenterY = (minY + maxY) / 2.0,
            };
        }

        /// <summary>
        /// Appends exactly `steps` chords approximating a full ellipse with radii rx and ry. The
        /// ellipse is rotated by rot, in radians, about (cx, cy).
        /// </summary>
        private static void AddArcSegments(List<(Pnt2d, Pnt2d)> segs,
            double cx, double cy, double rx, double ry, double rot, int steps)
        {
            double cosR = Math.Cos(rot), sinR = Math.Sin(rot);
            Pnt2d P(double a)
            {
                double lx = rx * Math.Cos(a), ly = ry * Math.Sin(a);
                return new Pnt2d(cx + lx * cosR - ly * sinR, cy + lx * sinR + ly * cosR);
            }
            // The first point is at parameter 0. The last chord ends at 2π, which closes the loop
            // back on this point.
            var prev = P(0);
            for (int i = 1; i <= steps; i++)
            {
                // Example with steps 64: each chord spans 2π/64, about 5.6° of the parameter, not
                // of the true arc angle when rx ≠ ry.
                var cur = P(2 * Math.PI * i / steps);
                segs.Add((prev, cur));
                prev = cur;
            }
        }

        /// <summary>
        /// Places the cached pattern for one tick. Each point is centred, scaled, rotated by
        /// VectorAngle, optionally turned for disk Y mode, offset by StartX/StartY and finally
        /// mapped onto the ruler.
        /// </summary>
        private static RulerElement? BuildVector(RulerTickItem item, RulerType rulerType,
            double radius, double pos, bool useYAxis)
        {
            var pattern = LoadVectorPattern(item.VectorFilePath);
            // No element is produced when the pattern could not be loaded.
            if (pattern == null || pattern.Segments.Count == 0) return null;

            // Non-positive scales fall back to 1, so a zero scale cannot collapse the pattern.
            double sx = item.ScaleX > 0 ? item.ScaleX : 1.0;
            double sy = item.ScaleY > 0 ? item.ScaleY : 1.0;
            double angleRad = item.VectorAngle * Math.PI / 180.0;
            double cosA = Math.Cos(angleRad), sinA = Math.Sin(angleRad);

            var segs = new List<(double, double, double, double)>(pattern.Segments.Count);
            foreach (var (p1, p2) in pattern.Segments)
            {
                // The local function below is declared inside the loop but captures only per-item
                // values. Both endpoints go through the same steps.
                var (wx1, wy1) = TransformVecPoint(p1);
                var (wx2, wy2) = TransformVecPoint(p2);

                // 使用当前 item 的缩放参数 (ScaleX, ScaleY) 和偏移 (StartX, StartY)
                (double, double) TransformVecPoint(Pnt2d p)
                {
                    // Centring first makes scaling and rotation act about the pattern centre.
                    // Example: point (10, 0) with centre (0, 0), scale 2 and angle 90° ends at
                    // local (0, 20).
                    double lx = (p.X - pattern.CenterX) * sx;
                    double ly = (p.Y - pattern.CenterY) * sy;

                    // 围绕局部原点旋转
                    double rx = lx * cosA - ly * sinA;
                    double ry = lx * sinA + ly * cosA;
                    // Applied after the user's rotation, so in disk Y mode the pattern turns along
                    // with the radial tick direction.
                    RotateDiskYModeVector(rulerType, useYAxis, ref rx, ref ry);

                    // The item's start point positions the pattern centre relative to the tick.
                    double localX = item.StartX + rx;
                    double localY = item.StartY + ry;

                    var placement = MapPoint(rulerType, radius, pos, localX, localY, useYAxis);
                    return (placement.X, placement.Y);
                }

                segs.Add((wx1, wy1, wx2, wy2));
            }

            // One element carries all of the pattern's segments for this tick.
            return new RulerElement
            {
                Kind = ElementKind.Vector,
                VecSegments = segs,
                PenNo = item.PenNo,
            };
        }

        // ═══════════════════════════ WPF 预览几何构建 ═══════════════════════════

        /// <summary>
        /// 构建标尺的 WPF Geometry，用于画布预览。
        /// 返回几何图形及其边界（预览坐标，Y 轴取反）。
        /// </summary>
        public static (System.Windows.Media.Geometry? geometry, System.Windows.Rect bounds)
            BuildPreview(IEnumerable<RulerTickItem> items, RulerType rulerType,
                double diameter, bool useYAxis = false, RotaryWorkArea? workArea = null)
        {
            // With a work area, the preview is built from the same clipped laser tracks as
            // machining, so the canvas shows only what will be marked.
            if (workArea.HasValue)
            {
                // A centre position of 0 makes the final segment transform a zero rotation or zero
                // shift, which leaves the tracks in world coordinates.
                var tracks = BuildSegmentTracksForElements(
                    Enumerate(items, rulerType, diameter, useYAxis).ToList(),
                    rulerType,
                    0,
                    useYAxis,
                    workArea);

                var path = new StreamGeometry();
                using (var context = path.Open())
                {
                    foreach (var track in tracks)
                    {
                        if (track.Points.Count == 0) continue;
                        // Y is negated here because WPF's Y axis points down while the tracks use
                        // Y up.
                        context.BeginFigure(
                            new System.Windows.Point(track.Points[0].X, -track.Points[0].Y),
                            isFilled: false,
                            isClosed: track.IsClosed);
                        context.PolyLineTo(track.Points
                            .Skip(1)
                            .Select(p => new System.Windows.Point(p.X, -p.Y))
                            .ToArray(), isStroked: true, isSmoothJoin: false);
                    }
                }
                path.Freeze();
                // Bounds come from the frozen stream geometry, already in preview coordinates.
                return tracks.Count == 0
                    ? (null, System.Windows.Rect.Empty)
                    : (path, path.Bounds);
            }

            // Without a work area, each primitive becomes its own child geometry. Bounds are
            // accumulated by hand as children are added.
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;

            // Widens the running box with a child's bounds, which are already Y-negated. Empty
            // rects are ignored.
            void Acc(System.Windows.Rect ax)
            {
                if (ax.IsEmpty) return;
                if (ax.Left < minX) minX = ax.Left;
                if (ax.Top < minY) minY = ax.Top;
                if (ax.Right > maxX) maxX = ax.Right;
                if (ax.Bottom > maxY) maxY = ax.Bottom;
            }

            // Elements come from Enumerate, so no output sources are attached in the preview.
            foreach (var el in Enumerate(items, rulerType, diameter, useYAxis))
            {
                if (el.Kind == ElementKind.Line)
                {
                    // Each tick line is its own open figure. Adjacent ticks are therefore never
                    // joined by a stroke.
                    var seg = new PathGeometry(new[]
                    {
                        new PathFigure
                        {
                            StartPoint = new System.Windows.Point(el.X1, -el.Y1),
                            IsClosed = false,
                            Segments = { new LineSegment(new System.Windows.Point(el.X2, -el.Y2), true) },
                        }
                    });
                    group.Children.Add(seg);
                    Acc(seg.Bounds);
                }
                else if (el.Kind == ElementKind.Vector)
                {
                    if (el.VecSegments != null)
                    {
                        foreach (var (x1, y1, x2, y2) in el.VecSegments)
                        {
                            var seg = new PathGeometry(new[]
                            {
                                new PathFigure
                                {
                                    StartPoint = new System.Windows.Point(x1, -y1),
                                    IsClosed = false,
                                    Segments = { new LineSegment(new System.Windows.Point(x2, -y2), true) },
                                }
                            });
                            group.Children.Add(seg);
                            Acc(seg.Bounds);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(el.Text))
                {
                    // Labels whose font cannot be resolved are left out of the preview without any
                    // message.
                    var text = CreateLabelText(el);
                    if (text == null) continue;

                    // The same placement transform is used for export, so preview and machining
                    // text line up.
                    var transform = CreatePlacementTransform(el, text);
                    Geometry? textGeom = BuildTextPreviewGeometry(text, transform);
                    if (textGeom != null && !textGeom.IsEmpty())
                    {
                        group.Children.Add(textGeom);
                        Acc(textGeom.Bounds);
                    }
                }
            }

            // A box with zero width or height comes back as Rect.Empty even when geometry exists.
            // Example: a ruler made only of vertical lines at a single X has minX equal to maxX.
            var bounds = (minX < maxX && minY < maxY)
                ? new System.Windows.Rect(minX, minY, maxX - minX, maxY - minY)
                : System.Windows.Rect.Empty;

            // Null geometry means no element produced anything drawable.
            return (group.Children.Count > 0 ? group : null, bounds);
        }

        // ═══════════════════════════ OCCT / Laser 加工转换 ═══════════════════════════

        /// <summary>
        /// 构建加工体对象列表。
        /// 直线/矢量分笔 → 按笔号合并的线段式 Sketch Body；文字 → 每条独立的 Text Body。
        /// </summary>
        public static System.Collections.Generic.List<TELVIBEX.Core.Topology.Body>
            BuildExportBodies(IEnumerable<RulerTickItem> items, RulerType rulerType,
                double diameter, bool useYAxis = false)
        {
            // Labels become one text body each. Lines and vectors are merged into one sketch body
            // per pen number.
            var bodies = new System.Collections.Generic.List<TELVIBEX.Core.Topology.Body>();
            var list = Enumerate(items, rulerType, diameter, useYAxis).ToList();

            // 文本标签 → 每条标签各生成独立 Text Body
            foreach (var el in list.Where(element => element.Kind == ElementKind.Label))
            {
                // Labels with an unresolved font produce no body.
                var body = CreateLabelBody(el);
                if (body != null) bodies.Add(body);
            }

            // 直线分笔：按笔号分组 → 每组合并为一个线段式 Sketch Body
            foreach (var byPen in list
                .Where(element => element.Kind != ElementKind.Label)
                .GroupBy(element => element.PenNo)
                .OrderBy(group => group.Key))
            {
                // Each pen group gets its own sketch, so a body holds geometry for one pen only.
                var sketch  = Sketch.Create();
                var builder = new SketchBuilder(sketch);
                bool hasGeom = false;

                foreach (var el in byPen)
                {
                    if (el.Kind == ElementKind.Line)
                    {
                        builder.Line(el.X1, el.Y1, el.X2, el.Y2);
                        hasGeom = true;
                    }
                    else if (el.VecSegments != null)
                    {
                        foreach (var (x1, y1, x2, y2) in el.VecSegments)
                        {
                            builder.Line(x1, y1, x2, y2);
                            hasGeom = true;
                        }
                    }
                }

                // A group whose elements are all vectors without segments produces no body.
                if (!hasGeom) continue;

                var body = TELVIBEX.Core.Topology.Body.Create(sketch);
                body.Name = Tr.T("Ruler_ScaleMarksName");
                body.PenNumber = byPen.Key;
                // Groups are visited in ascending pen order and each is inserted at the front.
                // Example: pens 1 and 3 end up as [pen 3 sketch, pen 1 sketch, labels…].
                bodies.Insert(0, body);
            }

            return bodies;
        }

        /// <summary>
        /// Builds the text shape from a label element. It returns null when the text is empty or
        /// the font name resolves to no font path.
        /// </summary>
        private static Text? CreateLabelText(RulerElement el)
        {
            if (string.IsNullOrEmpty(el.Text)) return null;

            // 检查字体是否有效
            string fontPath = ProjectFontProvider.GetFontPath(el.FontName);
            // An unresolved font drops the label in every output path.
            if (string.IsNullOrEmpty(fontPath)) return null;

            // The same defaults as BuildLabel are repeated here, so elements built elsewhere get
            // them too. The height is passed for both size arguments.
            double height = el.Height > 0 ? el.Height : 3.0; 
            double widthFactor = el.WidthFactor > 0 ? el.WidthFactor : 1.0;

            // 创建 Text 形状
            var text = TELVIBEX.Core.Shapes.Text.Create(
                el.Text,
                fontPath,
                null, // italicPath
                null, // symbolPath
                height,
                height,
                widthFactor
            );

            // Left justification keeps the text origin predictable. Alignment is done by the
            // anchor offset in CreatePlacementTransform instead.
            text.Justification = TextJustification.Left;
            // Spacing at or below 0.0001 keeps the text shape's own default spacing.
            if (el.TextSpacing > 0.0001)
                text.TextSpacing = el.TextSpacing;

            // 应用填充属性
            if (el.FillEnable && text.Engraving != null)
            {
                // Fill settings are copied only when fill is enabled and the text exposes
                // engraving settings.
                text.Engraving.IsFillEnabled = true;
                text.Engraving.IsOutlineEnabled = el.OutlineEnable;
                text.Engraving.HatchPenNumber = el.FillPenNo;
                // A fill style of None would leave nothing to fill, so cross hatching is used
                // instead.
                text.Engraving.Style = el.FillStyle != HatchStyle.None ? el.FillStyle : HatchStyle.CrossHatch;
                if (el.FillSpacing > 1e-6) text.Engraving.HatchSpacing = el.FillSpacing;
                text.Engraving.StartAngle = el.FillAngle;
                text.Engraving.OutlineMargin = el.FillMargin;
            }

            return text;
        }

        /// <summary>
        /// Wraps the text in a body placed at its anchor, using the same maths as
        /// CreatePlacementTransform, and rotated about Z.
        /// </summary>
        private static TELVIBEX.Core.Topology.Body? CreateLabelBody(RulerElement el)
        {
            var text = CreateLabelText(el);
            if (text == null) return null;

            var body = TELVIBEX.Core.Topology.Body.Create(text);
            body.PenNumber = el.PenNo;
            // Position is where the text origin lands after the anchor offset is rotated, not the
            // raw anchor point.
            body.Position  = ComputeBodyPositionForAnchor(el, text);
            // Angles are stored in degrees and converted to radians for the quaternion. Near-zero
            // angles leave the body's rotation untouched.
            if (Math.Abs(el.RotationAngle) > 1e-9)
                body.Rotation = new TELVIBEX.Occt.Quaternion(TELVIBEX.Occt.Dir.DZ.ToVec(), el.RotationAngle * Math.PI / 180.0);
            return body;
        }

        /// <summary>
        /// 构建 OCCT 形状（用于加工文件输出）。
        /// 直线 → TopoDS_Edge，文字 → 文字形状的 BRep。
        /// 坐标为 World（Y 向上）。
        /// </summary>
        public static TopoDS_Shape? BuildMarkShape(IEnumerable<RulerTickItem> items,
            RulerType rulerType, double diameter, bool useYAxis = false)
        {
            // Puts every element into one OCCT compound in world coordinates, Y up, without
            // splitting into segments.
            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);
            bool anyAdded = false;

            foreach (var el in Enumerate(items, rulerType, diameter, useYAxis))
            {
                if (el.Kind == ElementKind.Line)
                {
                    try
                    {
                        // An edge that the OCCT builder rejects is skipped, and the rest of the
                        // ruler is still built.
                        var edge = new BRepBuilderAPI_MakeEdge(
                            new Pnt(el.X1, el.Y1, 0),
                            new Pnt(el.X2, el.Y2, 0)).Edge();
                        builder.Add(compound, edge);
                        anyAdded = true;
                    }
                    catch { }
                }
                else if (el.Kind == ElementKind.Vector)
                {
                    if (el.VecSegments != null)
                    {
                        foreach (var (x1, y1, x2, y2) in el.VecSegments)
                        {
                            try
                            {
                                var edge = new BRepBuilderAPI_MakeEdge(
                                    new Pnt(x1, y1, 0),
                                    new Pnt(x2, y2, 0)).Edge();
                                builder.Add(compound, edge);
                                anyAdded = true;
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    // Every element that is neither a line nor a vector is treated as a label
                    // here.
                    var shape = CreateLabelBRep(el);
                    if (shape != null)
                    {
                        builder.Add(compound, shape);
                        anyAdded = true;
                    }
                }
            }

            // Null when nothing could be added, so callers never receive an empty compound.
            return anyAdded ? compound : null;
        }

        /// <summary>
        /// Builds the text's BRep and moves it by the placement transform. It returns null when the
        /// font, the build or the resulting shape fails.
        /// </summary>
        private static TopoDS_Shape? CreateLabelBRep(RulerElement el)
        {
            var text = CreateLabelText(el);
            if (text == null) return null;

            // 调用 Text 形状的 Make() 方法生成文字几何
            if (!text.Make(TELVIBEX.Core.Shapes.Shape.MakeFlags.None)) return null;

            // Make must have succeeded before GetBRep is asked for the shape.
            var shape = text.GetBRep();
            if (shape == null || shape.IsNull()) return null;

            // 应用位置变换（锚点对齐 + 旋转 + 平移）。
            var transform = CreatePlacementTransform(el, text);
            // Moved attaches a location to the shape. The text geometry itself is left as built.
            return shape.Moved(new TopLoc_Location(transform));
        }

        // 构建加工分段
        public static System.Collections.Generic.List<(TopoDS_Shape shape, double pos)>
            BuildSegments(IEnumerable<RulerTickItem> items, RulerType rulerType,
                double diameter, double segmentSpan, bool useYAxis = false)
        {
            // Returns one compound per segment together with its centre position. Segments that
            // produce no shape are dropped.
            var result = new System.Collections.Generic.List<(TopoDS_Shape, double)>();

            foreach (var (els, centerPos) in
                EnumerateSegments(items, rulerType, diameter, segmentSpan, useYAxis))
            {
                // Each compound is rotated or shifted so that its segment centre sits at angle 0
                // or at the origin.
                var shape = BuildSegmentShape(els, rulerType, centerPos, useYAxis);
                if (shape != null)
                    result.Add((shape, centerPos));
            }

            return result;
        }

        public static System.Collections.Generic.List<(System.Collections.Generic.IReadOnlyList<TELVIBEX.Core.Laser.LaserTrack> Tracks, double Pos)>
            BuildSegmentTracks(IEnumerable<RulerTickItem> items, RulerType rulerType,
                double diameter, double segmentSpan, bool useYAxis = false,
                RotaryWorkArea? workArea = null)
        {
            // Full tracks, fill included. Each track is tagged with the output source of the tick
            // it came from.
            return BuildSegmentTracksCore(items, rulerType, diameter, segmentSpan, useYAxis, workArea, contourOnly: false);
        }

        public static System.Collections.Generic.List<(System.Collections.Generic.IReadOnlyList<TELVIBEX.Core.Laser.LaserTrack> Tracks, double Pos)>
            BuildContourSegmentTracks(IEnumerable<RulerTickItem> items, RulerType rulerType,
                double diameter, double segmentSpan, bool useYAxis = false,
                RotaryWorkArea? workArea = null)
        {
            // Outline-only tracks. Fill is forced off, outline is forced on, and no output sources
            // are generated.
            return BuildSegmentTracksCore(items, rulerType, diameter, segmentSpan, useYAxis, workArea, contourOnly: true);
        }

        private static System.Collections.Generic.List<(System.Collections.Generic.IReadOnlyList<TELVIBEX.Core.Laser.LaserTrack> Tracks, double Pos)>
            BuildSegmentTracksCore(IEnumerable<RulerTickItem> items, RulerType rulerType,
                double diameter, double segmentSpan, bool useYAxis,
                RotaryWorkArea? workArea, bool contourOnly)
        {
            var result = new System.Collections.Generic.List<(System.Collections.Generic.IReadOnlyList<TELVIBEX.Core.Laser.LaserTrack>, double)>();

            foreach (var (els, centerPos) in
                EnumerateSegments(items, rulerType, diameter, segmentSpan, useYAxis, captureOutput: !contourOnly))
            {
                // The same centre position is returned beside the tracks, so the caller can move
                // the axis to that position before marking.
                var tracks = BuildSegmentTracksForElements(els, rulerType, centerPos, useYAxis, workArea, contourOnly);
                if (tracks.Count > 0)
                    result.Add((tracks, centerPos));
            }

            return result;
        }

        /// <summary>
        /// 枚举每个加工分段的元素及其位置。由 <see cref="BuildSegments"/> 和
        /// <see cref="BuildSegmentTracks"/> 共同使用。
        /// captureOutput: 是否为每个元素生成输出来源元数据。
        /// </summary>
        private static List<(List<RulerElement> els, double pos)> EnumerateSegments(
            IEnumerable<RulerTickItem> items, RulerType rulerType,
            double diameter, double segmentSpan, bool useYAxis, bool captureOutput = false)
        {
            // Splits elements into runs along the ruler that are at most one span long. Each run's
            // centre is the midpoint of the positions that actually fall in it.
            var result = new List<(List<RulerElement>, double)>();
            // Materialised once, because the list is scanned once per segment.
            var list = new List<(RulerElement el, double pos)>(
                EnumerateWithPos(items, rulerType, diameter, useYAxis, captureOutput));
            if (list.Count == 0) return result;

            // The extremes of all tick positions set the range that the segments must cover.
            double minPos = double.PositiveInfinity, maxPos = double.NegativeInfinity;
            foreach (var (_, pos) in list)
            {
                if (pos < minPos) minPos = pos;
                if (pos > maxPos) maxPos = pos;
            }

            // The span is converted to arc length for Rotary rulers, to match pos. For Diameter
            // rulers both stay in degrees.
            double span = CalcSegmentSpan(rulerType, segmentSpan, diameter);
            double total = maxPos - minPos;
            // Example: positions 0..100 with span 30 give ceil(100/30 − 1e-9) = 4 segments. A span
            // ≤ 1e-9 or a range within one span gives one segment.
            int segCount = (span > 1e-9 && total > span + 1e-9)
                ? (int)Math.Ceiling(total / span - 1e-9) : 1;

            segCount = Math.Max(1, segCount);

            for (int si = 0; si < segCount; si++)
            {
                // A single segment widens its window by 1 on each side, so every element is inside
                // it regardless of rounding.
                double segMin = segCount == 1 ? minPos - 1.0 : minPos + si * span;
                double segMax = segCount == 1 ? maxPos + 1.0 : minPos + (si + 1) * span;

                var segEls = new List<RulerElement>();
                double actualMin = double.PositiveInfinity, actualMax = double.NegativeInfinity;
                foreach (var (el, pos) in list)
                {
                    // 最后一段闭区间（含端点）→ 正好覆盖所有元素，避免浮点误差漏落。
                    // 中间段左闭右开 → 剩余段最小位置恰好落在段末时，会进入下一段（保持原语义）。
                    bool inSeg = (si == segCount - 1)
                        ? (pos >= segMin - 1e-9 && pos <= segMax + 1e-9)
                        : (pos >= segMin - 1e-9 && pos <  segMax - 1e-9);
                    // Example with span 30: a tick at exactly 30 fails the first segment's
                    // half-open test and lands in the second.
                    if (inSeg)
                    {
                        segEls.Add(el);
                        if (pos < actualMin) actualMin = pos;
                        if (pos > actualMax) actualMax = pos;
                    }
                }
                // Windows that hold no tick positions are skipped, so segment counts in the result
                // can be lower than segCount.
                if (segEls.Count == 0) continue;

                // Example: ticks at 0, 10 and 20 in the first window give centre 10, not the
                // window midpoint 15.
                double centerPos = (actualMin + actualMax) / 2.0;
                result.Add((segEls, centerPos));
            }

            return result;
        }

        /// <summary>
        /// Converts elements into laser tracks, clips them to the work area if one is given, then
        /// rotates or shifts them so centerPos sits at angle 0 or at the origin.
        /// </summary>
        private static List<LaserTrack> BuildSegmentTracksForElements(
            List<RulerElement> els, RulerType rulerType, double centerPos, bool useYAxis,
            RotaryWorkArea? workArea = null, bool contourOnly = false)
        {
            var tracks = new List<LaserTrack>();

            // Created only when a label needs BRep conversion, then reused for the rest of the
            // call.
            SketchConverter? sc = null;

            foreach (var sourceElement in els)
            {
                // Marks where this element's tracks begin, so its output source can be stamped on
                // them afterwards.
                int firstIndex = tracks.Count;
                // A local copy, so contour-only overrides never touch the caller's element list.
                var el = sourceElement;
                if (contourOnly)
                {
                    el.FillEnable = false;
                    el.OutlineEnable = true;
                }
                if (el.Kind == ElementKind.Line)
                {
                    // Each line becomes one two-point open track on its own pen.
                    tracks.Add(new LaserTrack
                    {
                        PenIndex = el.PenNo,
                        Points = { new Pnt(el.X1, el.Y1, 0), new Pnt(el.X2, el.Y2, 0) },
                    });
                }
                else if (el.Kind == ElementKind.Vector)
                {
                    if (el.VecSegments != null)
                    {
                        foreach (var (x1, y1, x2, y2) in el.VecSegments)
                        {
                            tracks.Add(new LaserTrack
                            {
                                PenIndex = el.PenNo,
                                Points = { new Pnt(x1, y1, 0), new Pnt(x2, y2, 0) },
                            });
                        }
                    }
                }
                else // Label
                {
                    // Labels with no resolvable font add no tracks. The continue also skips the
                    // output-source stamping below.
                    var text = CreateLabelText(el);
                    if (text == null) continue;

                    var transform = CreatePlacementTransform(el, text);

                    int labelStartIndex = tracks.Count;
                    // Text that supports direct marking yields tracks already placed by the
                    // transform. Other text goes through its BRep and the sketch converter.
                    if (TELVIBEX.Core.Laser.DirectMarkingHelper.SupportsDirectMarking(text))
                    {
                        tracks.AddRange(TELVIBEX.Core.Laser.DirectMarkingHelper.BuildTracks(text, transform));
                    }
                    else if (text.Make(TELVIBEX.Core.Shapes.Shape.MakeFlags.None))
                    {
                        var shape = text.GetBRep();
                        if (shape != null && !shape.IsNull())
                        {
                            var moved = shape.Moved(new TopLoc_Location(transform));
                            // The shape is already moved into place, so conversion uses an
                            // identity transform.
                            sc ??= new SketchConverter();
                            var labelTracks = sc.ConvertShapeToTracks(moved, Trsf.Identity);
                            tracks.AddRange(labelTracks);
                        }
                    }
                    // Every track from this label takes the label's pen. Tracks that carry a hatch
                    // style also take the fill pen.
                    for (int i = labelStartIndex; i < tracks.Count; i++)
                    {
                        tracks[i].PenIndex = el.PenNo;
                        if (tracks[i].FillStyle != HatchStyle.None)
                            tracks[i].FillPenIndex = el.FillPenNo;
                    }
                }
                // Covers every track this element added, whatever its kind.
                for (int i = firstIndex; i < tracks.Count; i++)
                    tracks[i].ObjectOutputSource = el.OutputSource;
            }

            if (tracks.Count == 0) return tracks;

            // Clipping happens before the centre transform, so the work area is tested in world
            // coordinates.
            if (workArea is { } area)
            {
                tracks = area.ClipTracks(tracks, out bool removedAny);
                RotaryWorkAreaSession.ReportRemovedParts(removedAny);
            }

            // 在分段中心处做坐标变换
            var transformCenter = new Trsf();
            // Diameter segments are turned by −centerPos degrees about Z. Example: a segment
            // centred at 45° is rotated by −45°.
            if (rulerType == RulerType.Diameter)
            {
                transformCenter.SetRotation(
                    new Ax1(Pnt.Origin, new Dir(0, 0, 1)),
                    -centerPos * Math.PI / 180.0);
            }
            else
            {
                // Other rulers shift along their array axis. Example: centre 60 in default mode
                // moves every point by −60 in X.
                transformCenter.SetTranslation(useYAxis
                    ? new Vec(0, -centerPos, 0)
                    : new Vec(-centerPos, 0, 0));
            }

            // Points are replaced in place inside each track's list.
            foreach (var track in tracks)
            {
                for (int i = 0; i < track.Points.Count; i++)
                    track.Points[i] = track.Points[i].Transformed(transformCenter);
            }

            return tracks;
        }

        /// <summary>
        /// 构建单个分段的 OCCT 形状（直线 + 文字）。
        /// 所有元素的坐标均为 World 坐标（Y 轴向上）。
        /// </summary>
        private static TopoDS_Shape? BuildSegmentShape(
            List<RulerElement> els, RulerType rulerType, double centerPos, bool useYAxis)
        {
            // The same element-to-shape rules as BuildMarkShape, limited to one segment and then
            // moved to its centre.
            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);
            bool anyAdded = false;

            foreach (var el in els)
            {
                if (el.Kind == ElementKind.Line)
                {
                    try
                    {
                        var edge = new BRepBuilderAPI_MakeEdge(
                            new Pnt(el.X1, el.Y1, 0),
                            new Pnt(el.X2, el.Y2, 0)).Edge();
                        builder.Add(compound, edge);
                        anyAdded = true;
                    }
                    catch { }
                }
                else if (el.Kind == ElementKind.Vector)
                {
                    if (el.VecSegments != null)
                    {
                        foreach (var (x1, y1, x2, y2) in el.VecSegments)
                        {
                            try
                            {
                                var edge = new BRepBuilderAPI_MakeEdge(
                                    new Pnt(x1, y1, 0),
                                    new Pnt(x2, y2, 0)).Edge();
                                builder.Add(compound, edge);
                                anyAdded = true;
                            }
                            catch { }
                        }
                    }
                }
                else // Label
                {
                    var shape = CreateLabelBRep(el);
                    if (shape != null)
                    {
                        builder.Add(compound, shape);
                        anyAdded = true;
                    }
                }
            }

            if (!anyAdded) return null;

            // 在分段中心处做坐标变换（使加工文件平移到中心位置）：
            var transformCenter = new Trsf();
            // This is the same centre transform the track builder uses, so shape and tracks from
            // one segment line up.
            if (rulerType == RulerType.Diameter)
            {
                transformCenter.SetRotation(
                    new Ax1(Pnt.Origin, new Dir(0, 0, 1)),
                    -centerPos * Math.PI / 180.0);
            }
            else
            {
                transformCenter.SetTranslation(useYAxis
                    ? new Vec(0, -centerPos, 0)
                    : new Vec(-centerPos, 0, 0));
            }

            // The whole compound is relocated at once through a location.
            return compound.Moved(new TopLoc_Location(transformCenter));
        }

        /// <summary>
        /// Builds a two-point open track between the given ends on the given pen.
        /// </summary>
        private static LaserTrack MakeLineTrack(double x1, double y1, double x2, double y2, int penNo)
        {
            return new LaserTrack
            {
                PenIndex = penNo,
                Points = { new Pnt(x1, y1, 0), new Pnt(x2, y2, 0) }
            };
        }

        /// <summary>
        /// 创建文本放置变换，将文本锚点对齐到标记点位置。
        /// 变换顺序：锚点对齐 -> 角度旋转 -> 平移到目标位置
        /// </summary>
        private static TELVIBEX.Occt.Trsf CreatePlacementTransform(RulerElement el, TELVIBEX.Core.Shapes.Text text)
        {
            // Composes anchor shift, rotation about the origin and translation to (el.X, el.Y).
            // Points are transformed in that order.
            var transform = new Trsf();

            // 获取锚点偏移量
            var anchorOffset = ComputeAnchorOffset(text, el);

            // Step 1: 应用锚点偏移（将文本边界的锚点平移到原点）
            if (Math.Abs(anchorOffset.X) > 1e-9 || Math.Abs(anchorOffset.Y) > 1e-9)
            {
                var tTemp = new Trsf();
                tTemp.SetTranslation(new Vec(anchorOffset.X, anchorOffset.Y, 0));
                // Each new step is multiplied on the left, so it applies after the steps already
                // in transform.
                transform = tTemp.Multiplied(transform);
            }

            // Step 2: 应用角度旋转（围绕当前原点旋转）
            if (Math.Abs(el.RotationAngle) > 1e-9)
            {
                var tRot = new Trsf();
                tRot.SetRotation(new Ax1(Pnt.Origin, Dir.DZ), el.RotationAngle * Math.PI / 180.0);
                transform = tRot.Multiplied(transform);
            }

            // Step 3: 平移到目标位置
            var tFinal = new Trsf();
            tFinal.SetTranslation(new Vec(el.X, el.Y, 0));
            // Example: HAlign 1 with text bounds X 0..10 gives anchor offset (−5, 0). With a 90°
            // rotation and target (100, 0), the point (10, 0) goes to (5, 0), then (0, 5), then
            // (100, 5).
            transform = tFinal.Multiplied(transform);

            return transform;
        }

        /// <summary>
        /// 计算文本的世界位置（BodyPosition）。
        /// 与 CreatePlacementTransform 一致：先旋转锚点偏移，
        /// 再加到目标点上。这样 BodyPosition = 变换后的锚点位置。
        /// </summary>
        private static TELVIBEX.Occt.Pnt ComputeBodyPositionForAnchor(RulerElement el, TELVIBEX.Core.Shapes.Text text)
        {
            // Returns where the text origin lands under CreatePlacementTransform. With a zero
            // anchor offset that is simply the target point.
            var anchorOffset = ComputeAnchorOffset(text, el);
            if (Math.Abs(anchorOffset.X) <= 1e-9 && Math.Abs(anchorOffset.Y) <= 1e-9)
                return new TELVIBEX.Occt.Pnt(el.X, el.Y, 0);

            // Example: offset (−5, 0), angle 90° and target (100, 0) give (100, −5), the same as
            // moving (0, 0) through the placement transform.
            double rad = el.RotationAngle * Math.PI / 180.0;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            // 与 CreatePlacementTransform 一致：先旋转锚点偏移，再整体平移到目标点
            return new TELVIBEX.Occt.Pnt(
                el.X + anchorOffset.X * cos - anchorOffset.Y * sin,
                el.Y + anchorOffset.X * sin + anchorOffset.Y * cos,
                0);
        }

        /// <summary>
        /// 计算文本相对于原点的偏移量，使文本锚点与原点重合。
        /// </summary>
        private static TELVIBEX.Occt.Pnt2d ComputeAnchorOffset(TELVIBEX.Core.Shapes.Text text, RulerElement el)
        {
            // Picks a point of the text's display bounds from HAlign and VAlign and returns its
            // negation, so shifting by it puts that point at the origin.
            if (text == null) return new TELVIBEX.Occt.Pnt2d(0, 0);

            // 获取文本显示边界
            var bounds = text.GetDisplayBounds();
            // Text with invalid bounds, for example text that produced no glyphs, is placed by its
            // raw origin.
            if (!bounds.IsValid)
            {
                return new TELVIBEX.Occt.Pnt2d(0, 0);
            }

            // 根据锚点类型计算偏移
            // HAlign: 0=Left, 1=Center, 2=Right
            // VAlign: 0=Bottom, 1=Center, 2=Top
            double offsetX = el.HAlign == 1 ? (bounds.XMin + bounds.XMax) * 0.5    // Center
                            : el.HAlign == 2 ? bounds.XMax                          // Right
                            : bounds.XMin;                                          // Left

            // Values other than 1 and 2 fall through to the last branch, on both axes. Example: X
            // bounds 0..20 with HAlign 2 give offset −20.
            double offsetY = el.VAlign == 1 ? (bounds.YMin + bounds.YMax) * 0.5    // Center
                            : el.VAlign == 2 ? bounds.YMin                          // Top
                            : bounds.YMax;                                          // Bottom

            // 返回反向偏移量，使文本锚点与原点对齐
            return new TELVIBEX.Occt.Pnt2d(-offsetX, -offsetY);
        }

        /// <summary>
        /// 从 TELVIBEX.Core.Shapes.Text 构建 WPF 预览几何，应用指定的变换。
        /// </summary>
        private static System.Windows.Media.Geometry? BuildTextPreviewGeometry(
            TELVIBEX.Core.Shapes.Text text, TELVIBEX.Occt.Trsf placement)
        {
            // Produces the WPF preview of placed text in Y-down coordinates, using tracks when
            // direct marking applies and display polylines otherwise.
            if (text == null) return null;

            // The direct-marking path previews exactly the tracks that would be marked.
            if (TELVIBEX.Core.Laser.DirectMarkingHelper.SupportsDirectMarking(text))
                return BuildGeometryFromTracks(TELVIBEX.Core.Laser.DirectMarkingHelper.BuildTracks(text, placement));

            // Polylines are in text-local coordinates, so each one goes through the placement
            // transform below.
            var polylines = text.GetDisplayPolylines();
            if (polylines == null || polylines.Count == 0) return null;

            var group = new System.Windows.Media.GeometryGroup
            {
                FillRule = System.Windows.Media.FillRule.Nonzero
            };

            foreach (var polyline in polylines)
            {
                var geometry = BuildGeometryFromPolyline(polyline, placement);
                if (geometry != null)
                    group.Children.Add(geometry);
            }

            return group.Children.Count > 0 ? group : null;
        }

        /// <summary>
        /// Draws each laser track as one figure with Y negated. A track keeps its closed flag.
        /// </summary>
        private static System.Windows.Media.Geometry? BuildGeometryFromTracks(
            System.Collections.Generic.IEnumerable<TELVIBEX.Core.Laser.LaserTrack> tracks)
        {
            if (tracks == null) return null;
            var group = new System.Windows.Media.GeometryGroup
            {
                FillRule = System.Windows.Media.FillRule.Nonzero
            };
            foreach (var track in tracks)
            {
                // Null tracks and tracks with fewer than two points cannot form a segment and are
                // skipped.
                if (track?.Points == null || track.Points.Count < 2) continue;
                var figure = new System.Windows.Media.PathFigure
                {
                    StartPoint = ToPreviewPoint(track.Points[0]),
                    IsClosed = track.IsClosed
                };
                for (int i = 1; i < track.Points.Count; i++)
                    figure.Segments.Add(new System.Windows.Media.LineSegment(
                        ToPreviewPoint(track.Points[i]), true));
                group.Children.Add(new System.Windows.Media.PathGeometry(
                    new[] { figure }));
            }
            return group.Children.Count > 0 ? group : null;
        }

        /// <summary>
        /// Transforms one text-local polyline into world space and then into preview space as a
        /// single figure.
        /// </summary>
        private static System.Windows.Media.Geometry? BuildGeometryFromPolyline(
            System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d> polyline,
            TELVIBEX.Occt.Trsf placement)
        {
            if (polyline == null || polyline.Count < 2) return null;

            // 应用变换并构建 WPF 几何
            var p0 = new TELVIBEX.Occt.Pnt(polyline[0].X, polyline[0].Y, 0).Transformed(placement);
            // Every point is transformed separately, so rotation and anchor shift are already
            // baked in.
            var pathFigure = new System.Windows.Media.PathFigure
            {
                StartPoint = ToPreviewPoint(p0)
            };

            for (int i = 1; i < polyline.Count; i++)
            {
                var p = new TELVIBEX.Occt.Pnt(polyline[i].X, polyline[i].Y, 0).Transformed(placement);
                pathFigure.Segments.Add(
                    new System.Windows.Media.LineSegment(ToPreviewPoint(p), true));
            }

            // 检查是否需要闭合
            var lastPt = polyline[polyline.Count - 1];
            // The closed test uses the untransformed points. A 1e-7 tolerance treats nearly equal
            // end points as a closed outline.
            pathFigure.IsClosed =
                Math.Abs(polyline[0].X - lastPt.X) < 1e-7 &&
                Math.Abs(polyline[0].Y - lastPt.Y) < 1e-7;

            return new System.Windows.Media.PathGeometry(new[] { pathFigure });
        }

        /// <summary>
        /// Flips Y, turning a world point with Y up into a WPF point with Y down.
        /// </summary>
        private static System.Windows.Point ToPreviewPoint(TELVIBEX.Occt.Pnt p) => new(p.X, -p.Y);
    }
}
