/*
 * Extends Text with fixed-width single-line glyph layout, hollow outline merging, jump gapping of
 * contours, a second TrueType face for non-ASCII characters, and an explicit line gap. Each
 * property setter returns early on an unchanged value; otherwise it saves an undo entry,
 * invalidates the shape and raises change notification. BuildSpacedJsfPolylines places stroke
 * glyphs either along one curve or line by line, and MakeSpacedJsf turns display polylines into
 * straight edges. Jump results are cached by the identity of the raw contour list and the jump
 * size. JumpNativeText flattens an OCCT shape tree into contours, jumps them, then rebuilds only
 * the branches whose contours changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Occt;
using TELVIBEX.Resources;

namespace TELVIBEX.Core.Shapes
{
    public partial class Text : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, IDisplayPoint2DProvider
    {
        private bool _UsedSingleWidthCharacter;
        private double _SingleCharWidth;
        private double _SingleCharSpacing;

        /// <summary>
        /// Fixed-width characters for single-line (JSF) text laid out with glyph spacing: every
        /// glyph is stretched to SingleCharWidth, which becomes its advance.
        /// </summary>
        [SerializeMember]
        public bool UsedSingleWidthCharacter
        {
            get => _UsedSingleWidthCharacter;
            set
            {
                // Returning on an equal value means a no-op set creates no undo entry and triggers
                // no rebuild.
                if (_UsedSingleWidthCharacter == value) return;
                SaveUndo(nameof(UsedSingleWidthCharacter));
                _UsedSingleWidthCharacter = value;
                Invalidate();
                RaisePropertyChanged(nameof(UsedSingleWidthCharacter));
            }
        }

        /// <summary>
        /// Width of one fixed-width character in mm. 0 or less keeps each glyph's own width.
        /// </summary>
        [SerializeMember]
        public double SingleCharWidth
        {
            get => _SingleCharWidth;
            set
            {
                // Non-finite input is rejected first because NaN would fail the tolerance test
                // below and be stored.
                if (!double.IsFinite(value))
                    throw new ArgumentOutOfRangeException(nameof(value));
                // Differences of up to 1e-6 mm count as no change, so no undo entry is written.
                if (Math.Abs(_SingleCharWidth - value) <= 1e-6) return;
                SaveUndo(nameof(SingleCharWidth));
                _SingleCharWidth = value;
                Invalidate();
                RaisePropertyChanged(nameof(SingleCharWidth));
            }
        }

        /// <summary>
        /// Extra advance in mm added after every single-line (JSF) glyph of the spaced layout.
        /// </summary>
        [SerializeMember]
        public double SingleCharSpacing
        {
            get => _SingleCharSpacing;
            set
            {
                if (!double.IsFinite(value))
                    throw new ArgumentOutOfRangeException(nameof(value));
                if (Math.Abs(_SingleCharSpacing - value) <= 1e-6) return;
                SaveUndo(nameof(SingleCharSpacing));
                _SingleCharSpacing = value;
                Invalidate();
                RaisePropertyChanged(nameof(SingleCharSpacing));
            }
        }

        /// <summary>
        /// Returns stroke polylines in mm. With a path (the override, or else the shape's own path
        /// adaptor) the glyphs follow that curve; otherwise they are laid out on horizontal lines,
        /// bent onto the arc when it is enabled.
        /// </summary>
        private List<Pnt2d[]> BuildSpacedJsfPolylines(Auxiliary.JsfFont font, Auxiliary.JsfFont fallback, string text, System.Text.Encoding encoding, Adaptor3d_Curve pathOverride)
        {
            // Falls back to a 5 mm height when _SingleHeight is not positive, and to a 32 unit em
            // when the font reports no cell height.
            double height = _SingleHeight > 0 ? _SingleHeight : 5;
            float emSize = font.CellHeight > 0 ? font.CellHeight : 32f;
            // Italic angle becomes an x shear per unit y; for example, 15 degrees gives about
            // 0.268.
            double shear = Math.Tan(_ItalicAngle * Math.PI / 180.0);
            // The cache lives for this call only, so each distinct character is built once;
            // JsfGlyph receives width 0 when fixed width is off, which keeps natural widths.
            var cache = new Dictionary<char, StrokeGlyph>();

            StrokeGlyph Glyph(char c)
            {
                if (!cache.TryGetValue(c, out var paths))
                    cache[c] = paths = JsfGlyph(font, fallback, c, height, emSize,
                        UsedSingleWidthCharacter ? SingleCharWidth : 0,
                        _SingleCharSpacing, shear, encoding);
                return paths;
            }

            // Normalising CRLF and lone CR to LF makes the split below yield one entry per visual
            // line, e.g. "A\r\nB" becomes "A\nB".
            text = text.Replace("\r\n", "\n").Replace("\r", "\n");
            // The whole string is reversed, newlines included, so in line layout the line order
            // reverses too: "ab\ncd" becomes "dc\nba".
            bool reverseRun = this is PathText { ReverseOrder: true } ||
                              this is ArcText arc && arc.ReverseOrder ||
                              _ArcEnabled && _ArcReverse;
            if (reverseRun)
                text = new string(text.Reverse().ToArray());
            var pathOverride0 = pathOverride ?? GetPathAdaptor();
            var paths = new List<Pnt2d[]>();

            if (pathOverride0 != null)
            {
                // PathText, ArcText and the single-line arc-cursor path each describe one
                // continuous baseline, so line breaks are dropped.
                var pathChars = text.Where(c => c != '\n').ToArray();
                // Spacing is computed from each glyph's horizontal extent in unscaled font
                // coordinates; Origins and Width come back from GlyphSpacingRun.
                var geometry = new GlyphSpacingRun(pathChars.Select(c => Glyph(c).Extent), SpacingMode, _TextSpacing);
                var curveMetric = CreateCurveMetric(pathOverride0);
                double naturalRunWidth = geometry.Width;
                // AdjustCurveRunWidth may rewrite naturalRunWidth through ref, and returns an
                // extra advance that is added i times for glyph i.
                double runSpacing = AdjustCurveRunWidth(ref naturalRunWidth, pathChars.Length,
                    curveMetric.TotalLength);
                double curveTextFit = GetCurveTextFitScale(naturalRunWidth, curveMetric.TotalLength);
                // The start position is worked out from the fitted run width, so alignment on the
                // curve matches the scaled glyphs.
                double start = CalculateStartPathLength(curveMetric, naturalRunWidth * curveTextFit);
                double[] segLens, cumLens;
                _TryGetSegmentLengths(pathOverride0, curveMetric, out segLens, out cumLens);
                // segErr carries the shift that segment fitting gave earlier glyphs, so later
                // glyphs move by the same amount and keep their gaps.
                double segErr = 0;
                for (int i = 0; i < pathChars.Length; i++)
                {
                    StrokeGlyph glyph = Glyph(pathChars[i]);
                    GlyphHorizontalExtent extent = geometry.Glyphs[i];
                    // GlyphSpacingRun is authored in font-scale-one coordinates. Fitting keeps
                    // those ratios when the curve is shorter or longer.
                    double naturalArcDistance = start + ((geometry.Origins[i] + extent.Minimum +
                                                         i * runSpacing) * curveTextFit) + segErr;
                    double arcDistance = _AdjustArcLenForSegmentFit(naturalArcDistance,
                        extent.Width * curveTextFit, segLens, cumLens);
                    segErr += arcDistance - naturalArcDistance;
                    // Each glyph is shifted so its left extent sits at x 0 and is scaled by the
                    // fit, so arcDistance marks its left edge; half its width is passed as the
                    // centre offset.
                    var glyphPaths = glyph.Paths.Select(path => path.Select(p => new Pnt2d(
                        (p.X - extent.Minimum) * curveTextFit, p.Y * curveTextFit)).ToArray()).ToList();
                    var curvePaths = MapCharPolylinesToCurve(glyphPaths, pathOverride0, curveMetric,
                        arcDistance, extent.Width * curveTextFit * 0.5, GetDistanceFromPath(),
                        (pathOverride0.IsClosed() || pathOverride0.IsPeriodic()) && GetFlipForClosedCurve(pathOverride0));
                    if (curvePaths != null) paths.AddRange(curvePaths);
                }
                return paths;
            }

            var lines = text.Split('\n');
            double cursorY = 0;

            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                string line = lines[lineIndex];
                // Without a path, each line gets its own spacing run, and AlignGlyphRun supplies
                // its start origin and the extra advance between glyphs.
                var geometry = new GlyphSpacingRun(line.Select(c => Glyph(c).Extent), SpacingMode, _TextSpacing);
                var align = AlignGlyphRun(geometry);
                // This per-line scale is read by _ArcUnderline while the line is built, and is
                // reset to 1.0 after the loop.
                _CurArcCursorScale = _ArcEnabled ? _ArcCursorScale(geometry.Width) : 1.0;

                for (int charIndex = 0; charIndex < line.Length; charIndex++)
                {
                    StrokeGlyph glyph = Glyph(line[charIndex]);
                    // Example: align origin 2, glyph origin 8, third glyph (index 2), delta 0.5
                    // gives x offset 2 + 8 + 1 = 11.
                    double origin = align.Origin + geometry.Origins[charIndex] + charIndex * align.SpacingDelta;
                    foreach (var glyphPath in glyph.Paths)
                    {
                        var contour = glyphPath.Select(p => new Pnt2d(p.X + origin, p.Y + cursorY)).ToArray();
                        // Arc bending is applied after the glyph is positioned on the flat line,
                        // so x is the distance along the arc.
                        if (_ArcEnabled) contour = contour.Select(p => { var a = _ArcTransform(p.X, p.Y); return new Pnt2d(a.X, a.Y); }).ToArray();
                        paths.Add(contour);
                    }
                }
                // Empty lines get no underline; the line sits 15 % of height below the baseline,
                // e.g. 0.75 mm for a 5 mm height.
                if (_IsUnderline && geometry.Glyphs.Length != 0)
                {
                    // Despite its name this is the end x of the run: start origin, natural width
                    // and every inter-glyph delta.
                    double runWidth = align.Origin + geometry.Width + (geometry.Glyphs.Length - 1) * align.SpacingDelta;
                    double y = cursorY - height * 0.15;
                    paths.Add(_ArcEnabled ? _ArcUnderline(align.Origin, runWidth, y)
                        : [new Pnt2d(align.Origin, y), new Pnt2d(runWidth, y)]);
                }
                // Lines advance downward, so cursorY becomes more negative with each line.
                cursorY -= GetLineAdvanceMm(height, _LineSpacing);
            }
            // Resetting the scale leaves neutral arc state for any later use outside this layout.
            _CurArcCursorScale = 1.0;
            return paths;
        }

        /// <summary>
        /// An underline from x0 to x1 at height y, bent onto the arc like the glyphs above it, with
        /// a point at every degree of turn. The arc cursor scale of the current line applies.
        /// </summary>
        private Pnt2d[] _ArcUnderline(double x0, double x1, double y)
        {
            // A diameter below about 2e-6 falls back to radius 1 so the step count below cannot
            // divide by zero.
            double radius = _ArcDiameter * 0.5 < 1e-6 ? 1.0 : _ArcDiameter * 0.5;
            // One point per degree of turn: 10 mm at scale 1 on radius 20 is 0.5 rad, about 28.6
            // degrees, so 29 steps and 30 points; never fewer than one step.
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(x1 - x0) * _CurArcCursorScale / radius * 180.0 / Math.PI));
            var points = new Pnt2d[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                var a = _ArcTransform(x0 + (x1 - x0) * i / steps, y);
                points[i] = new Pnt2d(a.X, a.Y);
            }
            return points;
        }

        private bool MakeSpacedJsf(Shape.MakeFlags flags)
        {
            // Each consecutive point pair becomes one straight edge; pairs closer than 1e-5 mm
            // (squared 1e-10) are skipped, since they would be degenerate edges.
            var polylines = BuildJsfDisplayPolylines(GetPathAdaptor());
            var builder = new BRep_Builder();
            TopoDS_Compound compound = new();
            builder.MakeCompound(compound);
            foreach (var polyline in polylines)
            {
                for (int i = 1; i < polyline.Length; i++)
                {
                    if (polyline[i - 1].SquareDistance(polyline[i]) <= 1e-10) continue;
                    using var edge = new BRepBuilderAPI_MakeEdge(new Pnt(polyline[i - 1].X, polyline[i - 1].Y, 0), new Pnt(polyline[i].X, polyline[i].Y, 0));
                    if (edge.IsDone()) builder.Add(compound, edge.Edge());
                }
            }
            // BRep must hold the compound before base.MakeInternal runs, since the base build
            // works from it.
            BRep = compound;
            return base.MakeInternal(flags);
        }
        [SerializeMember]
        public bool HollowText
        {
            get => _HollowText;
            set
            {
                if (_HollowText == value) return;
                SaveUndo(nameof(HollowText));
                _HollowText = value;
                Invalidate();
                RaisePropertyChanged(nameof(HollowText));
            }
        }

        /// <summary>
        /// Converts a world tolerance into local glyph units using the subclass's own scale and
        /// skew; ArcText scales y by RadiusY/RadiusX as well.
        /// </summary>
        private double HollowPostTolerance(double worldTolerance)
        {
            (double sx, double sy, double skewX, double skewY) = this switch
            {
                ArcText a => (a.ScaleX, a.ScaleY * a.RadiusY / a.RadiusX, a.SkewAngle, a.SkewAngleY),
                PathText p => (p.ScaleX, p.ScaleY, p.SkewAngle, p.SkewAngleY),
                RectangleText rt => (rt.ScaleX, rt.ScaleY, rt.SkewAngle, rt.SkewAngleY),
                _ => (_ScaleX, _ScaleY, _SkewAngle, _SkewAngleY)
            };
            return ManagedCurveTessellator.GetStrictLocalTolerance(
                Math.Abs(sx), Math.Abs(Math.Tan(skewX * Math.PI / 180.0)),
                Math.Abs(Math.Tan(skewY * Math.PI / 180.0)), Math.Abs(sy), worldTolerance);
        }

        private double HollowGlyphTolerance(double unitScale, double widthScale, double shear,
            double requested = double.NaN)
        {
            // When hollow, jump and glyph spacing are all off, the requested value passes through
            // unchanged, even if it is NaN.
            if (!_HollowText && !UsesTextJump && !UsesGlyphSpacing) return requested;
            // Jump tightens the tolerance to a twentieth of the jump size; for example, a 0.1 mm
            // jump allows at most 0.005 mm.
            double post = UsesTextJump ? Math.Min(SingleLineArcToleranceMm, _JumpSize / 20) : SingleLineArcToleranceMm;
            // Spaced strokes become adjacent lines; keep their cumulative line envelope tool-scale.
            if (UsesGlyphSpacing) post = Math.Min(post, 0.0005);
            double local = GetRawGlyphTolerance(HollowPostTolerance(post), unitScale, widthScale,
                shear, 1, 1, 0, 0);
            // A positive finite requested value can only make the tolerance tighter, never looser.
            return double.IsFinite(requested) && requested > 0 ? Math.Min(requested, local) : local;
        }

        private List<Pnt2d[]> HollowGlyph(CachedGlyphPolylines glyph, double tolerance)
        {
            var glyphPaths = GetGlyphPolylines(glyph, tolerance);
            // Non-hollow text, a null result and an empty list come back untouched.
            if (!_HollowText || glyphPaths == null || glyphPaths.Count == 0)
                return glyphPaths;
            // Union merges the overlapping contours of one glyph into outer outlines, at a
            // precision of at most 0.0001 or an eighth of the tolerance.
            return TextContourOperations.Union(new[] { glyphPaths },
                    Math.Min(0.0001, tolerance / 8)).ToList();
        }

        private IReadOnlyList<Pnt2d[]> FinishHollowText(List<Pnt2d[]> contours)
        {
            // A second union across all glyphs merges outlines that overlap between neighbouring
            // characters.
            if (!_HollowText || contours.Count <= 0) return contours;
            return TextContourOperations.Union(new[] { contours },
                Math.Min(0.0001, HollowPostTolerance(0.0001)));
        }

        /// <summary>
        /// Returns null for empty content, a missing font file or a face that could not be loaded,
        /// so callers must handle a missing shape.
        /// </summary>
        private TopoDS_Shape BuildHollowTextShape(double height, double width, string content)
        {
            if (string.IsNullOrEmpty(content) || !File.Exists(_FontPath)) return null;
            IntPtr face = FreeTypeFontCache.GetFace(_FontPath);
            if (face == IntPtr.Zero) return null;
            FreeTypeFontCache.SetPixelSizesIfNeeded(_FontPath, 0, _GlyphRefPixelHeight);
            double capHeight = FreeTypeFontCache.GetCapHeightFactor(_FontPath, face, _GlyphRefPixelHeight);
            // The scale grows linearly with the requested height relative to the reference height,
            // and with the face's cap height factor.
            double unitScale = 0.08466666666666667 * (height / _GlyphReferenceHeightMm) * capHeight;
            double skew = Math.Tan(_ItalicAngle * Math.PI / 180.0);
            Adaptor3d_Curve path = GetPathAdaptor();
            IReadOnlyList<Pnt2d[]> polylines = path != null
                ? BuildCurvePolylines(content, face, unitScale, width, skew, path)
                : BuildLinearOrArcPolylines(content, face, unitScale, width, skew);

            var builder = new BRep_Builder();
            TopoDS_Compound compound = new();
            builder.MakeCompound(compound);
            foreach (var contour in polylines)
            {
                if (contour.Length < 2) continue;
                // A contour counts as closed when its ends are within 1e-7; its repeated last
                // point is then dropped and Close() rejoins it. Two-point contours always stay
                // open.
                bool closed = contour.Length > 2 && contour[0].Distance(contour[^1]) <= 1e-7;
                using BRepBuilderAPI_MakePolygon polygon = new();
                int count = closed ? contour.Length - 1 : contour.Length;
                for (int i = 0; i < count; i++) polygon.Add(new Pnt(contour[i].X, contour[i].Y, 0));
                if (closed) polygon.Close();
                // A failed polygon throws instead of being skipped, so a partial text shape is
                // never returned.
                if (!polygon.IsDone())
                    throw new InvalidOperationException("A hollow text contour could not be built.");
                builder.Add(compound, polygon.Wire());
            }
            return compound;
        }

        [SerializeMember]
        public bool JumpEnabled
        {
            get => _JumpEnabled;
            set
            {
                if (_JumpEnabled == value) return;
                SaveUndo(nameof(JumpEnabled));
                _JumpEnabled = value;
                Invalidate();
                RaisePropertyChanged(nameof(JumpEnabled));
            }
        }

        [SerializeMember]
        public double JumpSize
        {
            get => _JumpSize;
            set
            {
                if (!double.IsFinite(value) || value < 0)
                    throw new ArgumentOutOfRangeException(nameof(value));
                // Unlike the width setters, this uses exact equality, so any different value
                // writes an undo entry.
                if (_JumpSize == value) return;
                SaveUndo(nameof(JumpSize));
                _JumpSize = value;
                Invalidate();
                RaisePropertyChanged(nameof(JumpSize));
            }
        }

        /// <summary>
        /// Jump applies only when enabled with a positive size, and never to DotMatrix fonts or to
        /// CodeBase shapes.
        /// </summary>
        internal bool UsesTextJump =>
            _JumpEnabled && _JumpSize > 0 && _FontType != TextFontType.DotMatrix && this is not CodeBase;

        /// <summary>
        /// True when every enabled fill slot uses style 0 to 6 or BowOptimized; disabled slots are
        /// ignored, so with all slots off it is true.
        /// </summary>
        private bool HasManagedTextFill => new[]
        {
            (Enabled: Engraving.IsFillEnabled, Style: Engraving.Style),
            (Enabled: Engraving.Slot2Enabled, Style: Engraving.Slot2Style),
            (Enabled: Engraving.Slot3Enabled, Style: Engraving.Slot3Style),
        }.All(slot => !slot.Enabled || (int)slot.Style is >= 0 and <= 6 || slot.Style == HatchStyle.BowOptimized);

        /// <summary>
        /// Jump and fill must observe the exact same planarized text coverage.
        /// Decorations remain out of band while base text is being jumped.</summary>
        public virtual IReadOnlyList<Pnt2d[]> GetDisplayPolylines()
        {
            // The cache key is the reference of the raw list plus the jump size; a new list with
            // equal contents still forces a recompute.
            var raw = GetUngappedDisplayPolylines();
            if (!UsesTextJump) return raw;
            if (ReferenceEquals(raw, _JumpOutlineInput) && _JumpOutlineSize == _JumpSize) return _JumpOutlineOutput;
            _JumpOutlineOutput = JumpTextWithDecoration(raw);
            _JumpOutlineInput = raw;
            _JumpOutlineSize = _JumpSize;
            return _JumpOutlineOutput;
        }

        /// <summary>
        /// Decorations are taken to be the last TextDecorationCount entries of the raw polyline
        /// list.
        /// </summary>
        protected virtual int TextDecorationCount => 0;
        internal virtual IReadOnlyList<Pnt2d[]> GetTextFillContours()
        {
            var raw = GetUngappedDisplayPolylines();
            if (TextDecorationCount != 0)
            {
                // For example, 10 raw contours with 2 decorations gives the first 8; the count
                // never goes below zero.
                return raw.Take(Math.Max(0, raw.Count - TextDecorationCount)).ToArray();
            }
            return raw;
        }

        protected IReadOnlyList<Pnt2d[]> JumpTextWithDecoration(IReadOnlyList<Pnt2d[]> paths)
        {
            // Without decorations the whole list is jumped; otherwise only the base text is jumped
            // and the decorations are appended after it unchanged.
            if (!UsesTextJump || TextDecorationCount == 0) return JumpTextContours(paths);
            int baseCount = Math.Max(0, paths.Count - TextDecorationCount);
            return TextContourOperations.Jump(paths.Take(baseCount).ToArray(), _JumpSize, null).Concat(paths.Skip(baseCount)).ToArray();
        }

        private IReadOnlyList<Pnt2d[]> JumpTextHatches(IReadOnlyList<Pnt2d[]> raw)
        {
            if (!UsesTextJump) return raw;
            // Hatches keep a separate cache from the outline cache, keyed the same way.
            if (ReferenceEquals(raw, _JumpHatchInput) && _JumpHatchSize == _JumpSize) return _JumpHatchOutput;
            _JumpHatchOutput = TextContourOperations.Jump(raw, _JumpSize);
            _JumpHatchInput = raw;
            _JumpHatchSize = _JumpSize;
            return _JumpHatchOutput;
        }

        protected IReadOnlyList<Pnt2d[]> JumpTextContours(IReadOnlyList<Pnt2d[]> paths)
        {
            if (!UsesTextJump) return paths;
            return TextContourOperations.Jump(paths, _JumpSize);
        }

        /// <summary>Splits contours crossing OCCT's exact native line junction.</summary>
        private TopoDS_Shape JumpNativeText(TopoDS_Shape source)
        {
            if (!UsesTextJump || source == null) return source;
            var all = new List<Pnt2d[]>();
            // The tessellation tolerance is the tighter of the arc tolerance and a twentieth of
            // the jump size.
            double tolerance = Math.Min(SingleLineArcToleranceMm, _JumpSize / 20.0);
            long inputVertices = 0;
            // The tree records, for each edge or wire, which range of the flat list holds its
            // contours.
            var tree = CaptureJumpNode(source, all, tolerance, ref inputVertices);
            var ownership = new List<int>();
            // ownership receives, for each output piece, the index of the input contour it came
            // from.
            var jumped = TextContourOperations.Jump(all, _JumpSize, ownership, 0.0002);
            // Getting the same list back means nothing was cut, so the original shape is kept.
            if (ReferenceEquals(jumped, all)) return source;
            var pieces = new List<Pnt2d[]>[all.Count];
            for (int i = 0; i < jumped.Count; i++)
                (pieces[ownership[i]] ??= []).Add(jumped[i]);
            return RestoreJumpNode(tree, all, pieces);
        }

        /// <summary>
        /// A leaf holds a range (First, Count) into the flat contour list; a container holds
        /// Children in iteration order.
        /// </summary>
        private sealed class JumpNode
        {
            public TopoDS_Shape Source;
            public int First;
            public int Count;
            public List<JumpNode> Children;
        }

        private static JumpNode CaptureJumpNode(TopoDS_Shape source, List<Pnt2d[]> paths, double tolerance, ref long inputVertices)
        {
            var node = new JumpNode { Source = source, First = paths.Count };
            var type = source.ShapeType();
            // Edges and wires are leaves and are tessellated to polylines; every other shape type
            // is treated as a container.
            if (type is TopAbs_ShapeEnum.TopAbs_EDGE or TopAbs_ShapeEnum.TopAbs_WIRE)
            {
                if (!Boolean2DTool.ConvertShapeToPaths(source, tolerance, 1.0, out var curvePaths))
                    throw new InvalidOperationException("A text jump stroke could not be read.");
                var curves = ManagedCurveTessellator.Build(curvePaths, tolerance, 2000000, true, 1e-07);
                foreach (var curve in curves)
                    if ((inputVertices += curve.Length) > 2000000)
                        throw new InvalidOperationException("Text jump input exceeds the x86 contour capacity.");
                paths.AddRange(curves);
                node.Count = curves.Count;
                return node;
            }
            // Children are visited in iterator order, so the paths list fills in the same order as
            // the First indices.
            node.Children = [];
            using TopoDS_Iterator it = new(source);
            while (it.More()) { node.Children.Add(CaptureJumpNode(it.Value(), paths, tolerance, ref inputVertices)); it.Next(); }
            return node;
        }

        private static TopoDS_Shape RestoreJumpNode(JumpNode node, IReadOnlyList<Pnt2d[]> paths, List<Pnt2d[]>[] pieces)
        {
            var builder = new BRep_Builder();
            TopoDS_Compound compound = new();
            builder.MakeCompound(compound);
            bool changed = false;
            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    TopoDS_Shape item = RestoreJumpNode(child, paths, pieces);
                    // A container counts as changed if any child returned a new shape.
                    changed |= !ReferenceEquals(item, child.Source);
                    builder.Add(compound, item);
                }
            }
            else
            {
                for (int p = node.First; p < node.First + node.Count; p++)
                {
                    var piece = pieces[p];
                    // A leaf is unchanged only if each of its contours yields exactly one piece
                    // that is the same array as the input.
                    changed |= piece == null || piece.Count != 1 || piece[0] != paths[p];
                }
                // Unchanged leaves return their original OCCT shape, so exact curve geometry
                // survives.
                if (!changed) return node.Source;
                for (int p = node.First; p < node.First + node.Count; p++)
                    foreach (var contour in pieces[p] ?? Enumerable.Empty<Pnt2d[]>())
                    {
                        if (contour.Length < 2) continue;
                        using BRepBuilderAPI_MakePolygon polygon = new();
                        // This rebuild uses a tighter closure tolerance (1e-9) than the hollow
                        // build (1e-7).
                        bool closed = contour.Length > 2 && contour[0].Distance(contour[^1]) <= 1e-9;
                        for (int i = 0; i < contour.Length - (closed ? 1 : 0); i++) polygon.Add(new Pnt(contour[i].X, contour[i].Y, 0));
                        if (closed) polygon.Close();
                        if (!polygon.IsDone())
                            throw new InvalidOperationException("A text jump stroke could not be rebuilt.");
                        builder.Add(compound, polygon.Wire());
                    }
            }
            // An unchanged container is returned as is; otherwise the rebuilt compound replaces
            // it.
            if (!changed) return node.Source;
            return compound;
        }

        [SerializeMember]
        public string OtherTtfFontPath
        {
            get => _OtherTtfFontPath;
            set
            {
                if (_OtherTtfFontPath == value) return;
                SaveUndo(nameof(OtherTtfFontPath));
                _OtherTtfFontPath = value;
                // While styles are being restored, the saved bold and italic flags are kept
                // instead of being read from the font file.
                if (!RestoringFontStyles)
                {
                    (OtherIsBold, OtherIsItalic) = FontFileResolver.GetFaceStyle(value);
                }
                Invalidate();
                RaisePropertyChanged(nameof(OtherTtfFontPath));
            }
        }

        private bool ResolveTextGlyphFace(string mainPath, IntPtr mainFace, char character,
            out IntPtr useFace, out string usePath)
        {
            // Only characters above 127 try the second face, and only when its path differs from
            // the main path (ignoring case) and the file exists.
            if (character > 127 &&
                OtherStyleFontPath(mainPath) is { } subPath &&
                !string.Equals(mainPath, subPath, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(subPath))
            {
                IntPtr subFace = FreeTypeFontCache.GetFace(subPath);
                // The second face is used only if it contains the character; otherwise the main
                // resolver decides.
                if (subFace != IntPtr.Zero && FreeTypeNative.FaceHasChar(subFace, character))
                {
                    // Sub may have a different unitsPerEm than main; set before advancing so pen stays uniform.
                    FreeTypeFontCache.SetPixelSizesIfNeeded(subPath, 0, _GlyphRefPixelHeight);
                    useFace = subFace;
                    usePath = subPath;
                    return true;
                }
            }
            return ResolveGlyphFace(mainPath, mainFace, character, out useFace, out usePath);
        }

        /// <summary>Optional inter-line gap in mm. Null keeps the historical size-relative advance.</summary>
        [SerializeMember]
        public double? LineGapMm
        {
            get => _LineGapMm;
            set
            {
                // Null is allowed and selects the size-relative advance; only non-finite numbers
                // are rejected.
                if (value != null && !double.IsFinite(value.Value))
                    throw new ArgumentOutOfRangeException(nameof(value));
                if (_LineGapMm == value) return;
                SaveUndo(nameof(LineGapMm));
                _LineGapMm = value;
                Invalidate();
                RaisePropertyChanged(nameof(LineGapMm));
                // EffectiveLineGapMm is derived from this value, so it is notified as well.
                RaisePropertyChanged(nameof(EffectiveLineGapMm));
            }
        }

        /// <summary>UI value shown and saved on confirmation.</summary>
        public double EffectiveLineGapMm
        {
            get
            {
                // Without an explicit gap the value is derived from the multiplier: TrueType uses
                // _LineSpacing * 0.05, single-line fonts use _LineSpacing directly; e.g. 5 mm at
                // 1.5 gives 7.5 - 5 = 2.5 mm.
                double height = _FontType == TextFontType.TrueTypeFont ? _Height : _SingleHeight;
                double legacyMultiplier = _FontType == TextFontType.TrueTypeFont
                    ? _LineSpacing * 0.05 : _LineSpacing;
                return (_LineGapMm ?? height * legacyMultiplier - height);
            }
            // Setting stores an explicit gap, so from then on the line advance is height plus this
            // gap instead of the multiplier.
            set => LineGapMm = value;
        }

        /// <summary>
        /// Example: height 5 with multiplier 1.5 and no gap advances 7.5 mm; with a 2 mm gap it
        /// advances 7 mm.
        /// </summary>
        private double GetLineAdvanceMm(double height, double legacyMultiplier)
            => _LineGapMm == null ? height * legacyMultiplier : height + _LineGapMm.Value;
    }
}
