/*
 * Turns a boolean CodeMatrix into 2D display geometry: module rectangles with outer edges, hatch
 * lines, dot grids, bar hatching, quiet-zone frames and polygon helpers, all in frame units from
 * GetCodeFrameDimensions. _ApplyCodeTransform then edits those lists in place, centring the frame
 * on the origin and, when needed, applying mirror, flip, scale and skew about the lower-left of
 * the geometry. For outline display, a source records the matrix, an optional readable-text shape
 * and an affine transform, stamped with the current signatures. TryGetOutlineDisplayContours
 * builds pen-indexed contours from that source on first use and caches them, or marks the source
 * failed. Invalidate drops both sources.
 */
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes.Primitives
{
    public abstract partial class CodeBase
    {
        /// <summary>
        /// Each drawn module adds an open four-point rectangle to a shared list for hatching. With
        /// includeOutline it also adds a segment for each side whose neighbour is not drawn, so
        /// touching modules leave no inner edges. Hatching then runs once over all rectangles via
        /// GenerateMerged.
        /// </summary>
        private void _BuildContourModules(
            CodeMatrix matrix,
            bool invert,
            List<Pnt2d[]> lines,
            EngravingConfig fillConfig,
            bool includeOutline)
        {
            // Cells outside the matrix count as not drawn, so modules on the matrix border always
            // get their outer edge segments.
            bool Draw(int x, int y)
            {
                return x >= 0 && x < matrix.Width && y >= 0
                    && y < matrix.Height && _ShouldDrawModule(
                        matrix, x, y, invert);
            }

            var (frameWidth, frameHeight) = GetCodeFrameDimensions(matrix);
            // dx or dy is negative when the frame size is negative; the ternaries below swap the
            // edges so Min and Abs still give a positive-size rectangle. Example: frameWidth 10
            // over 5 columns gives dx 2, so column 1 spans x 2 to 4.
            double dx = frameWidth / matrix.Width;
            double dy = frameHeight / matrix.Height;
            var fillPolygons = new List<Pnt2d[]>();

            for (int y = 0; y < matrix.Height; y++)
            {
                for (int x = 0; x < matrix.Width; x++)
                {
                    if (!Draw(x, y))
                        continue;

                    double left = dx >= 0 ? x * dx : (x + 1) * dx;
                    double right = dx >= 0 ? (x + 1) * dx : x * dx;
                    // Row 0 lies at the top of the frame. Example: frameHeight 10 and 5 rows give
                    // dy 2, so row 0 has top 10 and bottom 8.
                    double top = dy >= 0 ? frameHeight - y * dy : y * dy;
                    double bottom = dy >= 0 ?
                        frameHeight - (y + 1) * dy : (y + 1) * dy;
                    fillPolygons.Add(_Rectangle(
                        Math.Min(left, right),
                        Math.Min(bottom, top),
                        Math.Abs(right - left),
                        Math.Abs(top - bottom),
                        false));
                    if (!includeOutline)
                        continue;

                    // The four possible segments run top rightward, right downward, bottom
                    // leftward and left upward, which is clockwise when y points up and dy is
                    // positive.
                    if (!Draw(x, y - 1))
                        lines.Add([new Pnt2d(left, top), new Pnt2d(right, top)]);
                    if (!Draw(x + 1, y))
                        lines.Add([new Pnt2d(right, top), new Pnt2d(right, bottom)]);
                    if (!Draw(x, y + 1))
                        lines.Add([new Pnt2d(right, bottom), new Pnt2d(left, bottom)]);
                    if (!Draw(x - 1, y))
                        lines.Add([new Pnt2d(left, bottom), new Pnt2d(left, top)]);
                }
            }

            // Hatching needs at least one drawn module and at least one fill slot enabled with a
            // style other than None.
            if (_ShouldFillDirectModules(fillConfig) && fillPolygons.Count > 0)
            {
                _AppendFillLines(
                    lines,
                    PreciseHatchAlgorithm.GenerateMerged(fillPolygons, fillConfig));
            }
        }
        /// <summary>
        /// Lays a grid of dot centres over each set module, or over each unset module when Invert
        /// is on, leaving an optional margin at the bottom of each module.
        /// </summary>
        private void _BuildLegacyPointFill(
            CodeMatrix matrix,
            List<Pnt2d> points)
        {
            var (width, height) = GetCodeFrameDimensions(matrix);
            double dx = width / matrix.Width;
            double dy = height / matrix.Height;
            // Falls back to 0.1 when there is no engraving config or the configured spacing is not
            // positive.
            double spacing = Engraving?.PointSpacing is > 0
                ? Engraving.PointSpacing
                : 0.1;
            // Keeping spacing at or below a module width divided by 2.5 makes w / spacing at least
            // 2.5, so the rounding below gives at least two columns per module.
            spacing = Math.Min(spacing, Math.Abs(dx) / 2.5);
            // Caps the dot density over the whole frame. Example: a 100 by 100 frame at spacing
            // 0.1 gives 1,000,000, which is over 150000, so spacing becomes sqrt(10000 / 150000),
            // about 0.258. This can raise spacing above the per-module limit.
            if (Math.Abs(width * height) / (spacing * spacing) > 150000.0)
                spacing = Math.Sqrt(Math.Abs(width * height) / 150000.0);
            // The floor keeps the divisions below finite when the frame has zero size.
            spacing = Math.Max(spacing, 0.001);

            double w = Math.Abs(dx), h = Math.Abs(dy);
            // The margin is limited to 0 to 90 % of the module height, so some usable height
            // remains whenever h is positive.
            double margin = Math.Clamp(
                Engraving?.ModuleBottomMargin ?? 0, 0, h * 0.9);
            double usable = h - margin;
            if (usable <= 0) usable = h;
            // Step counts are rounded and then the steps are recomputed to divide the cell
            // exactly, which centres the dots. Example: w 0.5 and spacing 0.2 give Round(2.5) = 2
            // columns and stepX 0.25, so dots sit at left + 0.125 and left + 0.375.
            int stepsY = Math.Max(1, (int)Math.Round(usable / spacing));
            int stepsX = Math.Max(1, (int)Math.Round(w / spacing));
            double stepY = usable / stepsY, stepX = w / stepsX;

            for (int y = 0; y < matrix.Height; y++)
            {
                // Despite its name, top is the row's lower edge when dy is positive. Dots are
                // placed upward from it after skipping the margin, so the margin ends up at the
                // bottom of the module.
                double top = dy >= 0 ? height - (y + 1) * dy : (y + 1) * dy;
                for (int x = 0; x < matrix.Width; x++)
                {
                    // This reads the Invert property, not the invert flag that
                    // _BuildContourModules receives.
                    if (!(Invert ? !matrix[x, y] : matrix[x, y])) continue;

                    double left = dx >= 0 ? x * dx : (x + 1) * dx;
                    for (int step = 0; step < stepsY; step++)
                    {
                        for (int point = 0; point < stepsX; point++)
                        {
                            points.Add(new Pnt2d(
                                left + (point + 0.5) * stepX,
                                top + margin + (step + 0.5) * stepY));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads only row 0. Each run of consecutive set cells becomes one bar spanning the full
        /// frame height, and the bar is hatched with parallel lines.
        /// </summary>
        private protected virtual void _BuildOneDimensionalLines(
            CodeMatrix matrix,
            List<Pnt2d[]> lines)
        {
            var (width, height) = GetCodeFrameDimensions(matrix);
            double dx = width / matrix.Width;
            double dy = height;
            bool horizontal = Engraving?.BarCodeHorizontalEngraving == true;
            var style = Engraving?.BarCodeLineFillMode
                ?? HatchStyle.ParallelNoConnect;
            // Falls back to 0.1 unless the configured spacing is above 0.001.
            double spacing = Engraving?.BarCodeLineSpacing is > 0.001
                ? Engraving.BarCodeLineSpacing
                : 0.1;

            for (int x = 0; x < matrix.Width; x++)
            {
                if (!matrix[x, 0]) continue;
                // Example: for row 0 values 1,1,0,1, the first bar starts at x 0 with run 2, and
                // the next bar starts at x 3 with run 1.
                int run = 1;
                while (x + run < matrix.Width && matrix[x + run, 0]) run++;

                double left = x * dx, barWidth = run * dx;
                if (horizontal)
                {
                    _AppendParallelFill(
                        lines, left, 0, barWidth, dy, spacing, style, true);
                }
                else
                {
                    _AppendParallelFill(
                        lines, left, 0, barWidth, dy, spacing, style, false);
                }
                // Together with the loop's own x++, this moves x to the first cell after the run.
                x += run - 1;
            }
        }

        /// <summary>
        /// Places count lines at even steps across the extent, both edges included, with at least
        /// two lines. Example: extent 1 and spacing 0.3 give count 3 by truncation, step 0.5, and
        /// lines at 0, 0.5 and 1. step keeps the sign of width or height, so negative sizes step
        /// backward.
        /// </summary>
        private protected static void _AppendParallelFill(
            List<Pnt2d[]> lines,
            double x,
            double y,
            double width,
            double height,
            double spacing,
            HatchStyle style,
            bool horizontal)
        {
            double extent = horizontal ? Math.Abs(height) : Math.Abs(width);
            int count = Math.Max(2, (int)(extent / spacing));
            double step = (horizontal ? height : width) / (count - 1);
            // Bow emits one connected polyline that zigzags through every line. The first line
            // adds only its far end, because the start point already sits at its near end. Later
            // lines alternate direction, so short connectors join them.
            if (style == HatchStyle.Bow)
            {
                var path = new List<Pnt2d>(count * 2 + 1);
                if (horizontal)
                {
                    path.Add(new Pnt2d(x, y));
                    for (int i = 0; i < count; i++)
                    {
                        double lineY = y + i * step;
                        if (i == 0)
                        {
                            path.Add(new Pnt2d(x + width, lineY));
                        }
                        else if ((i & 1) != 0)
                        {
                            path.Add(new Pnt2d(x + width, lineY));
                            path.Add(new Pnt2d(x, lineY));
                        }
                        else
                        {
                            path.Add(new Pnt2d(x, lineY));
                            path.Add(new Pnt2d(x + width, lineY));
                        }
                    }
                }
                else
                {
                    // The vertical case starts at the top of the first line, runs down it, then
                    // alternates up and down across the bars.
                    path.Add(new Pnt2d(x, y + height));
                    for (int i = 0; i < count; i++)
                    {
                        double lineX = x + i * step;
                        if (i == 0)
                        {
                            path.Add(new Pnt2d(lineX, y));
                        }
                        else if ((i & 1) != 0)
                        {
                            path.Add(new Pnt2d(lineX, y));
                            path.Add(new Pnt2d(lineX, y + height));
                        }
                        else
                        {
                            path.Add(new Pnt2d(lineX, y + height));
                            path.Add(new Pnt2d(lineX, y));
                        }
                    }
                }
                lines.Add(path.ToArray());
                return;
            }
            // Other styles emit separate two-point segments; all of them run the same way except
            // ParallelNoConnect.
            for (int i = 0; i < count; i++)
            {
                // ParallelNoConnect keeps the flat serpentine.
                bool reverse = style == HatchStyle.ParallelNoConnect
                    && (i & 1) != 0;
                if (horizontal)
                {
                    double lineY = y + i * step;
                    lines.Add([
                        new Pnt2d(reverse ? x + width : x, lineY),
                        new Pnt2d(reverse ? x : x + width, lineY)
                    ]);
                }
                else
                {
                    double lineX = x + i * step;
                    lines.Add([
                        new Pnt2d(lineX, reverse ? y : y + height),
                        new Pnt2d(lineX, reverse ? y + height : y)
                    ]);
                }
            }
        }

        /// <summary>
        /// True only when a config exists and at least one of its three slots is enabled with a
        /// style other than None.
        /// </summary>
        private static bool _ShouldFillDirectModules(EngravingConfig config)
        {
            return config is not null && ((config.IsFillEnabled
                && config.Style != HatchStyle.None)
                || (config.Slot2Enabled && config.Slot2Style != HatchStyle.None)
                || (config.Slot3Enabled
                    && config.Slot3Style != HatchStyle.None));
        }

        /// <summary>
        /// Hatches a single contour in that contour's own coordinates and returns an empty list
        /// when no slot is active. The result has the type _AppendTranslated accepts.
        /// </summary>
        private IReadOnlyList<Pnt2d[]> _BuildFillTemplate(
            Pnt2d[] contour,
            EngravingConfig fillConfig)
        {
            if (!_ShouldFillDirectModules(fillConfig))
                return [];

            var fill = PreciseHatchAlgorithm.GenerateMerged([contour], fillConfig);
            var template = new List<Pnt2d[]>(fill.Count);
            _AppendFillLines(template, fill);
            return template;
        }

        /// <summary>
        /// Turns each hatch segment into a two-point array, dropping Z. A null fill adds nothing.
        /// </summary>
        private static void _AppendFillLines(
            List<Pnt2d[]> target,
            List<(Pnt a, Pnt b)>? fill)
        {
            if (fill is null) return;
            foreach (var (a, b) in fill)
            {
                target.Add([
                    new Pnt2d(a.X, a.Y),
                    new Pnt2d(b.X, b.Y)
                ]);
            }
        }

        /// <summary>
        /// Copies into new arrays, so the source list is left unchanged and can be appended again
        /// at other offsets.
        /// </summary>
        private static void _AppendTranslated(
            List<Pnt2d[]> target,
            IReadOnlyList<Pnt2d[]> source,
            double dx,
            double dy)
        {
            if (source is null) return;
            for (int i = 0; i < source.Count; i++)
            {
                var points = source[i];
                var translated = new Pnt2d[points.Length];
                for (int j = 0; j < points.Length; j++)
                {
                    translated[j] = new Pnt2d(
                        points[j].X + dx,
                        points[j].Y + dy);
                }
                target.Add(translated);
            }
        }

        /// <summary>
        /// Corners run counterclockwise in y-up coordinates, starting at (x, y). With close set, a
        /// fifth point repeats the first to make a closed polyline; module fill rectangles use the
        /// open four-point form.
        /// </summary>
        private static Pnt2d[] _Rectangle(
            double x,
            double y,
            double width,
            double height,
            bool close)
        {
            var points = new Pnt2d[close ? 5 : 4];
            points[0] = new Pnt2d(x, y);
            points[1] = new Pnt2d(x + width, y);
            points[2] = new Pnt2d(x + width, y + height);
            points[3] = new Pnt2d(x, y + height);
            if (close) points[4] = points[0];
            return points;
        }

        /// <summary>
        /// Uses a deviation tolerance of 0.01.
        /// </summary>
        private static Pnt2d[] _Circle(double cx, double cy, double radius)
            => _Circle(cx, cy, radius, 0.01);

        /// <summary>
        /// A chord spanning 2π/n lies r(1 − cos(π/n)) inside the circle, so n = π / acos(1 −
        /// tolerance / r) keeps that gap within tolerance. Example: r 1 and tolerance 0.01 give
        /// acos(0.99) ≈ 0.1415 and π / 0.1415 ≈ 22.2, so 23 segments. At least 12 segments are
        /// always used.
        /// </summary>
        private static Pnt2d[] _Circle(
            double cx,
            double cy,
            double radius,
            double tolerance,
            int maxSegments = 4096)
        {
            // Note that an invalid tolerance becomes 0.005 here, not the 0.01 that the short
            // overload passes.
            tolerance = double.IsFinite(tolerance) && tolerance > 0
                ? tolerance
                : 0.005;
            double required = radius <= tolerance
                ? 12
                : Math.Ceiling(
                    Math.PI / Math.Acos(Math.Clamp(
                        1 - tolerance / radius, -1, 1)));
            // Returns an empty array, not a coarser polygon, when the count is not finite or more
            // than maxSegments are needed.
            if (!double.IsFinite(required) || required > maxSegments)
                return [];
            int count = Math.Clamp((int)required, 12, maxSegments);
            var points = new Pnt2d[count + 1];
            for (int i = 0; i <= count; i++)
            {
                double angle = Math.PI * 2 * i / count;
                points[i] = new Pnt2d(
                    cx + radius * Math.Cos(angle),
                    cy + radius * Math.Sin(angle));
            }
            // Setting the last point exactly to the first closes the ring without rounding error
            // from cos and sin at 2π.
            points[count] = points[0];
            return points;
        }
        /// <summary>
        /// Each margin is the module pitch on its axis times that side's ratio, with negative
        /// ratios treated as zero. Line mode adds one closed rectangle around the frame plus its
        /// margins. Point mode places dots along the four sides, spaced at 30 % of the smaller
        /// pitch.
        /// </summary>
        private void _AddQuietZoneFrame(
            CodeMatrix matrix,
            List<Pnt2d[]> lines,
            List<Pnt2d> points,
            bool pointMode)
        {
            var (width, height) = GetCodeFrameDimensions(matrix);
            double dx = Math.Abs(width) / matrix.Width;
            double dy = Math.Abs(height) / matrix.Height;
            double top = dy * Math.Max(0, QuietZoneTopRatio);
            double bottom = dy * Math.Max(0, QuietZoneBottomRatio);
            double left = dx * Math.Max(0, QuietZoneLeftRatio);
            double right = dx * Math.Max(0, QuietZoneRightRatio);

            if (!pointMode)
            {
                lines.Add(_Rectangle(
                    -left,
                    -bottom,
                    width + left + right,
                    height + top + bottom,
                    true));
                return;
            }

            double spacing = Math.Max(Math.Min(dx, dy) * 0.3, 0.001);
            // The half-spacing slack lets the last dot of each horizontal row reach the right edge
            // despite accumulated float error. The side columns start one spacing up and stop
            // below the top row, so the corners are not repeated.
            for (double x = -left; x <= width + right + spacing * 0.5;
                x += spacing)
            {
                points.Add(new Pnt2d(x, -bottom));
                points.Add(new Pnt2d(x, height + top));
            }
            for (double y = -bottom + spacing; y < height + top; y += spacing)
            {
                points.Add(new Pnt2d(-left, y));
                points.Add(new Pnt2d(width + right, y));
            }
        }
        /// <summary>
        /// Shifts everything by half the frame, so the frame centre lands at the origin. The linear
        /// part maps each point about an anchor: the given anchors (in uncentred coordinates) or
        /// the minimum X and Y found over all geometry.
        /// </summary>
        private void _ApplyCodeTransform(
            List<Pnt2d[]> lines,
            List<Pnt2d> points,
            CodeMatrix matrix,
            double? sourceAnchorX = null,
            double? sourceAnchorY = null)
        {
            var (width, height) = GetCodeFrameDimensions(matrix);
            double originX = -width / 2;
            double originY = -height / 2;
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                for (int j = 0; j < line.Length; j++)
                {
                    line[j] = new Pnt2d(
                        line[j].X + originX,
                        line[j].Y + originY);
                }
            }
            for (int i = 0; i < points.Count; i++)
            {
                points[i] = new Pnt2d(
                    points[i].X + originX,
                    points[i].Y + originY);
            }
            // Centering is always applied; the linear part is skipped when skew and scale are
            // within these tolerances and neither mirror nor flip is set. The same tests appear in
            // CaptureDirectOutlineDisplaySource and must stay equal.
            if (Math.Abs(SkewAngle) <= 1e-5
                && Math.Abs(SkewAngleY) <= 1e-5
                && Math.Abs(ScaleX - 1) <= 1e-12
                && Math.Abs(ScaleY - 1) <= 1e-12
                && !IsMirrored && !IsFlippedY)
            {
                return;
            }

            // When only one anchor is given, the scan below starts from it and can still lower it.
            double minX = sourceAnchorX.HasValue
                ? sourceAnchorX.Value + originX : double.MaxValue;
            double minY = sourceAnchorY.HasValue
                ? sourceAnchorY.Value + originY : double.MaxValue;
            if (!sourceAnchorX.HasValue || !sourceAnchorY.HasValue)
            {
                foreach (var line in lines)
                {
                    foreach (var point in line)
                    {
                        minX = Math.Min(minX, point.X);
                        minY = Math.Min(minY, point.Y);
                    }
                }
                foreach (var point in points)
                {
                    minX = Math.Min(minX, point.X);
                    minY = Math.Min(minY, point.Y);
                }
            }

            // With no geometry and no anchors there is nothing to anchor on, so only the centring
            // stays applied.
            if (minX == double.MaxValue)
                return;
            double sx = ScaleX * (IsMirrored ? -1 : 1);
            double sy = ScaleY * (IsFlippedY ? -1 : 1);
            double kx = Math.Tan(SkewAngle * Math.PI / 180);
            double ky = Math.Tan(SkewAngleY * Math.PI / 180);

            // Example: SkewAngle 45 gives kx 1, so a point 2 above the anchor moves 2 to the
            // right. IsMirrored negates sx, which reflects x about the anchor rather than about
            // the frame centre.
            Pnt2d Transform(Pnt2d p)
            {
                double lx = p.X - minX;
                double ly = p.Y - minY;
                return new Pnt2d(
                    minX + sx * lx + kx * ly,
                    minY + ky * lx + sy * ly);
            }

            for (int i = 0; i < lines.Count; i++)
            {
                var points2 = lines[i];
                for (int j = 0; j < points2.Length; j++)
                    points2[j] = Transform(points2[j]);
            }
            for (int i = 0; i < points.Count; i++)
                points[i] = Transform(points[i]);
        }

        /// <summary>
        /// The base ignores the matrix and returns the stored size. Every builder here derives its
        /// module pitch from this, so an override changes all of them at once.
        /// </summary>
        protected virtual (double Width, double Height) GetCodeFrameDimensions(
            CodeMatrix matrix)
        {
            return (_Width, _Height);
        }

        protected virtual (double Width, double Height)
            GetCurrentCodeFrameDimensions()
        {
            return (_Width, _Height);
        }

        /// <summary>
        /// Fits n − 1 full pitches plus one module of ratio size into the frame. Example: width 10,
        /// 21 columns and ratio 1 give 10 / 21. Max(1, …) keeps the divisor at least 1 for tiny
        /// matrices.
        /// </summary>
        protected virtual (double Width, double Height) GetRectangleModulePitch(
            CodeMatrix matrix,
            double ratio)
        {
            var (width, height) = GetCodeFrameDimensions(matrix);
            return (
                width / Math.Max(1, matrix.Width - 1 + ratio),
                height / Math.Max(1, matrix.Height - 1 + ratio));
        }

        /// <summary>
        /// The base cannot resize and reports false.
        /// </summary>
        protected virtual bool ResizeCodeFrame(double width, double height)
        {
            return false;
        }

        /// <summary>
        /// The base reports the stored size and leaves shape creation to MakeFlatShape.
        /// </summary>
        protected virtual bool MakeFlatShapeWithFrame(
            out TopoDS_Shape shape,
            out double width,
            out double height)
        {
            width = _Width;
            height = _Height;
            return MakeFlatShape(out shape);
        }

        /// <summary>
        /// Both cached display sources are cleared, disposing any readable-text shape they hold,
        /// before base invalidation runs.
        /// </summary>
        public override void Invalidate()
        {
            ClearOutlineDisplaySource();
            ClearDirectOutlineDisplaySource();
            base.Invalidate();
        }
        protected virtual bool HasSpecializedOutlineDisplayFill => false;

        /// <summary>
        /// False for a QrCode not in a 2D format and for point output: the point-cloud style under
        /// QR module engraving, or the point draw mode for other 2D formats. Otherwise it is true
        /// when any fill is enabled, QR line-fill engraving is used, or a subclass reports a
        /// specialised fill.
        /// </summary>
        internal bool HasOutlineDisplayFill =>
            !((this is QrCode && !Is2DFormat(Format))
                || (UsesQrModuleEngraving
                    ? Engraving.EngravingStyle
                        == QREngravingStyle.PointCloud
                    : Is2DFormat(Format)
                      && DataMatrixDrawMode
                        == DataMatrixDrawMode.Point))
                && ((Engraving?.HasEnabledFill ?? false)
                || (UsesQrModuleEngraving
                    && Engraving.EngravingStyle
                        == QREngravingStyle.LineFill)
                || HasSpecializedOutlineDisplayFill);

        private void ClearOutlineDisplaySource()
        {
            // The text shape is disposed before the reference is dropped, because nothing else
            // releases it.
            _OutlineDisplaySource?.ReadableText?.Dispose();
            _OutlineDisplaySource = null;
        }

        private void ClearDirectOutlineDisplaySource()
        {
            _DirectOutlineDisplaySource?.ReadableText?.Dispose();
            _DirectOutlineDisplaySource = null;
        }

        /// <summary>
        /// Replaces any earlier source. The identity transform stays in place until
        /// CompleteOutlineDisplaySource sets the real one.
        /// </summary>
        protected void BeginOutlineDisplaySource(
            DirectCodeMatrixInfo info)
        {
            ClearOutlineDisplaySource();
            _OutlineDisplaySource = new OutlineDisplaySource
            {
                Matrix = info,
                Transform = Affine2D.Identity
            };
        }

        /// <summary>
        /// Does nothing unless BeginOutlineDisplaySource ran first. Replaces and disposes any
        /// earlier text, stores a located copy, and saves a non-positive pen as −1.
        /// </summary>
        protected void CaptureOutlineDisplayText(
            TopoDS_Shape text,
            int pen)
        {
            if (_OutlineDisplaySource is null) return;
            _OutlineDisplaySource.ReadableText?.Dispose();
            using var location = text.Location();
            _OutlineDisplaySource.ReadableText = text.Located(location);
            _OutlineDisplaySource.TextPen = pen > 0 ? pen : -1;
        }

        private void CompleteOutlineDisplaySource(Affine2D transform)
        {
            CompleteOutlineDisplaySource(_OutlineDisplaySource, transform);
        }

        /// <summary>
        /// Stamping the current display and module signatures lets TryGetOutlineDisplayContours
        /// reject the source once either one changes.
        /// </summary>
        private void CompleteOutlineDisplaySource(
            OutlineDisplaySource source,
            Affine2D transform)
        {
            if (source is null) return;
            source.Transform = transform;
            source.Signature = DisplaySignature;
            source.ModuleSignature =
                Engraving?.QrModuleParameterSignature ?? 0;
        }

        /// <summary>
        /// Returns the display transform it computes, which TransformMarkingParts applies to the
        /// marking parts; with no geometry to anchor on, that is the centering alone.
        /// </summary>
        private Affine2D CaptureDirectOutlineDisplaySource(
            DirectCodeMatrixInfo info,
            List<Pnt2d[]> lines,
            List<Pnt2d> points)
        {
            ClearDirectOutlineDisplaySource();
            var source = new OutlineDisplaySource { Matrix = info };
            var (frameWidth, frameHeight) = GetCodeFrameDimensions(info.Matrix);
            var transform = Affine2D.Translate(
                -frameWidth / 2,
                -frameHeight / 2);
            if (Math.Abs(SkewAngle) > 1e-5 || Math.Abs(SkewAngleY) > 1e-5
                || Math.Abs(ScaleX - 1) > 1e-12
                || Math.Abs(ScaleY - 1) > 1e-12
                || IsMirrored || IsFlippedY)
            {
                // The anchor is the minimum over the centred geometry, the same point
                // _ApplyCodeTransform anchors on when it is given no explicit anchors.
                double anchorX = double.MaxValue;
                double anchorY = double.MaxValue;
                foreach (var point in lines.SelectMany(line => line)
                    .Concat(points))
                {
                    anchorX = Math.Min(anchorX, point.X - frameWidth / 2);
                    anchorY = Math.Min(anchorY, point.Y - frameHeight / 2);
                }
                if (anchorX == double.MaxValue) return transform;
                var displayTransform = new Affine2D
                {
                    M11 = ScaleX * (IsMirrored ? -1 : 1),
                    M12 = Math.Tan(SkewAngle * Math.PI / 180),
                    M21 = Math.Tan(SkewAngleY * Math.PI / 180),
                    M22 = ScaleY * (IsFlippedY ? -1 : 1)
                };
                // The product combines the centring with the linear map about the anchor. M11,
                // M12, M21 and M22 take the same sx, kx, ky and sy that the Transform function in
                // _ApplyCodeTransform uses.
                transform = Affine2D.Translate(anchorX, anchorY)
                    .Multiply(displayTransform)
                    .Multiply(Affine2D.Translate(-anchorX, -anchorY))
                    .Multiply(transform);
            }
            CompleteOutlineDisplaySource(source, transform);
            // The source is stored only after completion, so it already carries its signatures.
            _DirectOutlineDisplaySource = source;
            return transform;
        }
        /// <summary>
        /// 2D symbols using QR module engraving become cell runs, plus a quiet-zone rectangle when
        /// Invert is set; other 2D symbols become boolean contours at tolerance 0.01; 1D symbols
        /// use the one-dimensional builder. The empty list passed for points is not read in line
        /// mode.
        /// </summary>
        protected virtual List<Pnt2d[]> BuildOutlineDisplayModules(
            DirectCodeMatrixInfo info)
        {
            var modules = new List<Pnt2d[]>();
            if (info.IsTwoDimensional)
            {
                if (UsesQrModuleEngraving)
                {
                    _BuildBooleanCellRuns(
                        info.Matrix,
                        info.EffectiveInvert,
                        modules);
                    if (Invert)
                    {
                        _AddQuietZoneFrame(
                            info.Matrix,
                            modules,
                            [],
                            false);
                    }
                }
                else
                {
                    _BuildTwoDimensionalBooleanContours(info, 0.01, modules);
                }
            }
            else
            {
                _BuildOneDimensionalBooleanContours(info, modules);
            }

            return modules;
        }

        /// <summary>
        /// Uses the direct source only when the direct geometry cache is valid, its signatures
        /// match and useNativeSource is false; otherwise it uses the native source. Cached contours
        /// are returned straight away. Otherwise it builds module polylines, appends the
        /// readable-text edges, transforms every point, caches the result and disposes the text
        /// shape. An exception marks the source Failed, so later calls return false until it is
        /// cleared.
        /// </summary>
        internal bool TryGetOutlineDisplayContours(
            out PenIndexedPolylines contours,
            bool useNativeSource = false)
        {
            contours = default;
            var source = _DirectCodeGeometryCache?.IsValid == true
                && _DirectCodeGeometrySignature == DisplaySignature
                && _QrModuleGeometrySignature
                    == (Engraving?.QrModuleParameterSignature ?? 0)
                && !useNativeSource
                ? _DirectOutlineDisplaySource
                : _OutlineDisplaySource;
            if (Engraving?.Enable3D == true || !HasOutlineDisplayFill
                || source is null || source.Failed
                || source.Signature != DisplaySignature
                || source.ModuleSignature != (
                    Engraving?.QrModuleParameterSignature ?? 0))
                return false;
            if (source.Contours is { } cached)
            {
                contours = cached;
                return true;
            }

            try
            {
                // A result over the vertex bound returns false without marking the source failed,
                // so each later call checks the bound again.
                if (EstimateBooleanVertexUpperBound(
                    source.Matrix,
                    0.01) > 2000000)
                {
                    return false;
                }
                var modules = BuildOutlineDisplayModules(source.Matrix);
                // Module polylines use pen −1, and pens stays index-aligned with modules.
                var pens = Enumerable.Repeat(-1, modules.Count).ToList();
                if (source.ReadableText is not null)
                {
                    int initialCount = modules.Count;
                    using var explorer = new TopExp_Explorer(
                        source.ReadableText,
                        TopAbs_ShapeEnum.TopAbs_EDGE);
                    while (explorer.More())
                    {
                        using var candidate = explorer.Current();
                        using var edge = TopoDS.Edge(candidate);
                        var sample = Laser.SketchConverter.SampleEdgeWorld(
                            edge,
                            Trsf.Identity);
                        // An edge yielding fewer than two samples throws, which the catch below
                        // turns into a failed source.
                        if (sample.Count < 2)
                        {
                            throw new InvalidOperationException(
                                "Readable code contour is unavailable.");
                        }
                        modules.Add(sample
                            .Select(point => new Pnt2d(point.X, point.Y))
                            .ToArray());
                        pens.Add(source.TextPen);
                        explorer.Next();
                    }
                    // A text shape with no edges is treated the same as a failed sample.
                    if (modules.Count == initialCount)
                        throw new InvalidOperationException(
                            "Readable code contour is unavailable.");
                }
                if (modules.Count == 0) return false;

                var transformed = new List<Pnt2d[]>(modules.Count);
                foreach (var module in modules)
                {
                    var points = new Pnt2d[module.Length];
                    for (int i = 0; i < module.Length; i++)
                    {
                        var p = source.Transform.TransformPoint(
                            module[i].X,
                            module[i].Y);
                        // A non-finite point returns false without caching and without marking the
                        // source failed, so the text shape stays held.
                        if (!double.IsFinite(p.Item1) || !double.IsFinite(p.Item2))
                            return false;
                        points[i] = new Pnt2d(p.Item1, p.Item2);
                    }
                    transformed.Add(points);
                }

                contours = new PenIndexedPolylines(transformed, pens);
                source.Contours = contours;
                source.ReadableText?.Dispose();
                source.ReadableText = null;
                return true;
            }
            catch (Exception)
            {
                source.Failed = true;
                source.ReadableText?.Dispose();
                source.ReadableText = null;
                return false;
            }
        }

        /// <summary>
        /// Reads every CodeDataField value, but fields whose numeric value is 34 or more are
        /// included only for a QrCode.
        /// </summary>
        internal Dictionary<CodeDataField, object?> CapturePreparedCodeData()
        {
            var values = new Dictionary<CodeDataField, object?>();
            foreach (CodeDataField field in Enum.GetValues<CodeDataField>())
            {
                if ((int)field >= 34
                    && this is not QrCode)
                {
                    continue;
                }
                values.Add(field, ReadPreparedCodeData(field));
            }
            return values;
        }
    }
}
