/*
 * Builds text geometry from two kinds of font: stroke fonts read from .jsf files, and dot-matrix
 * fonts. MakeJsf resolves each character through a fallback chain and turns its stroke segments
 * into OCCT edges, collected in one compound while a cursor advances along X. MakeDotMatrix puts
 * each dot at its cell centre as a vertex plus a small cross of two edges, or hands the work to
 * the spaced or path layouts. Both may map points through _ArcTransform, setting
 * _CurArcCursorScale from an estimated string length before layout and resetting it to 1.0 before
 * calling base.MakeInternal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TELVIBEX.Core.Auxiliary;
using System.IO;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

public partial class Text : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, IDisplayPoint2DProvider
{
    /// <summary>内置数字笔画数据（字体缺字时兜底）。</summary>
    private static List<(float, float)[]>? _GetBuiltinDigitStrokes(char ch)
    {
        // Each digit is a set of polylines on a grid 6 units wide and 10 high, with Y pointing up.
        // MakeJsf scales them by charH / 10 and advances 7 units, so at 5 mm height the digit is 3
        // mm wide and advances 3.5 mm. Any character other than 0-9 returns null.
        return ch switch
        {
            '0' => new List<(float, float)[]>
            {
                new[] { (1f,0f), (5f,0f), (6f,1f), (6f,9f), (5f,10f), (1f,10f), (0f,9f), (0f,1f), (1f,0f) }
            },
            '1' => new List<(float, float)[]>
            {
                new[] { (2f,8f), (3f,10f), (3f,0f) },
                new[] { (1f,0f), (5f,0f) }
            },
            '2' => new List<(float, float)[]>
            {
                new[] { (0f,8f), (1f,10f), (5f,10f), (6f,9f), (6f,7f), (0f,0f), (6f,0f) }
            },
            '3' => new List<(float, float)[]>
            {
                new[] { (0f,9f), (1f,10f), (5f,10f), (6f,9f), (6f,6f), (5f,5f), (2f,5f) },
                new[] { (5f,5f), (6f,4f), (6f,1f), (5f,0f), (1f,0f), (0f,1f) }
            },
            '4' => new List<(float, float)[]>
            {
                new[] { (4f,0f), (4f,10f), (0f,4f), (6f,4f) }
            },
            '5' => new List<(float, float)[]>
            {
                new[] { (6f,10f), (0f,10f), (0f,5f), (5f,5f), (6f,4f), (6f,1f), (5f,0f), (1f,0f), (0f,1f) }
            },
            '6' => new List<(float, float)[]>
            {
                new[] { (5f,10f), (1f,10f), (0f,9f), (0f,1f), (1f,0f), (5f,0f), (6f,1f), (6f,4f), (5f,5f), (0f,5f) }
            },
            '7' => new List<(float, float)[]>
            {
                new[] { (0f,10f), (6f,10f), (2f,0f) }
            },
            '8' => new List<(float, float)[]>
            {
                new[] { (1f,5f), (0f,4f), (0f,1f), (1f,0f), (5f,0f), (6f,1f), (6f,4f), (5f,5f), (1f,5f), (0f,6f), (0f,9f), (1f,10f), (5f,10f), (6f,9f), (6f,6f), (5f,5f) }
            },
            '9' => new List<(float, float)[]>
            {
                new[] { (1f,0f), (5f,0f), (6f,1f), (6f,9f), (5f,10f), (1f,10f), (0f,9f), (0f,6f), (1f,5f), (6f,5f) }
            },
            _ => null,
        };
    }

    /// <summary>
    /// Uses the same path priority as MakeJsf: the English path, then the Chinese path, then the
    /// general path. Only the first non-empty path is tested, so a non-empty English path that is
    /// not .jsf gives false even if a later path is .jsf.
    /// </summary>
    private bool _IsCurrentFontJsf()
    {
        var p = _EnFontPath;
        if (string.IsNullOrEmpty(p))
            p = _CnFontPath;
        if (string.IsNullOrEmpty(p))
            p = _FontPath;
        return !string.IsNullOrEmpty(p)
            && string.Equals(System.IO.Path.GetExtension(p), ".jsf", StringComparison.OrdinalIgnoreCase);
    }
    
    /// <summary>
    /// Returns false with an empty compound as BRep when no font path is set, the font fails to
    /// load or it has no glyphs. Empty text returns false before BRep is touched.
    /// </summary>
    protected bool MakeJsf(Shape.MakeFlags flags)
    {
        if (UsesGlyphSpacing)
            return MakeSpacedJsf(flags);

        string text = GetEffectiveTextContent();
        if (string.IsNullOrEmpty(text))
            return false;

        // 仅 Arc 模式支持倒序
        if (_ArcEnabled && _ArcReverse)
        {
            // Reversal runs on the whole string, so line breaks also move to mirrored positions.
            var chars = text.ToCharArray();
            Array.Reverse(chars);
            text = new string(chars);
        }

        string? fontPath = _EnFontPath;
        if (string.IsNullOrEmpty(fontPath))
            fontPath = _CnFontPath;
        if (string.IsNullOrEmpty(fontPath))
            fontPath = _FontPath;
        if (string.IsNullOrEmpty(fontPath))
        {
            BRep = new TopoDS_Compound();
            return false;
        }

        JsfFont? jsf = null;
        try
        {
            jsf = JsfFontCache.GetOrLoad(fontPath);
        }
        catch (Exception)
        {
            BRep = new TopoDS_Compound();
            return false;
        }
        if (jsf == null || jsf.Glyphs.Count == 0)
        {
            BRep = new TopoDS_Compound();
            return false;
        }

        // 当前字体缺字时回退查同目录下的 ROMANS2.jsf。
        JsfFont? romAns2 = null;
        try
        {
            // If GetDirectoryName returns null, the twin path is just the bare file name. The
            // fallback is skipped when the current font is already ROMANS2.jsf, and any error here
            // is swallowed so the main font still renders without it.
            var twin = Path.Combine(Path.GetDirectoryName(fontPath) ?? "", "ROMANS2.jsf");
            if (!string.Equals(Path.GetFileName(fontPath), "ROMANS2.jsf", StringComparison.OrdinalIgnoreCase)
                && File.Exists(twin))
            {
                romAns2 = JsfFontCache.GetOrLoad(twin);
            }
        }
        catch { }

        System.Text.StringBuilder dbgSb = new();
        foreach (var ch in jsf.Glyphs.Keys)
            dbgSb.Append(ch >= 32 && ch < 127 ? ch.ToString() : $"\\u{(int)ch:X4}");

        // Converts font units to millimetres. For example, a 5 mm height with a 32-unit cell gives
        // 0.15625 mm per unit; 32 and 5.0 are the defaults when either value is unset.
        float cellH = (jsf.CellHeight > 0) ? jsf.CellHeight : 32f;
        double scale = (_SingleHeight > 0 ? _SingleHeight : 5.0) / cellH;

        BRep_Builder builder = new BRep_Builder();
        TopoDS_Compound compound = new TopoDS_Compound();
        builder.MakeCompound(compound);

        double curX = 0;
        double curY = 0;
        int renderedChars = 0;
        int fallbackChars = 0;
        double lineAdvance = GetLineAdvanceMm(_SingleHeight > 0 ? _SingleHeight : 5.0, _LineSpacing > 0 ? _LineSpacing : 1.0);
        double arcCharW = (jsf.CellWidth > 0f) ? jsf.CellWidth : 16.0f;
        
        // Estimates the arc length using the nominal cell width for every character, not the real
        // glyph widths, and skips line breaks. For example, 3 characters with a 16-unit cell,
        // scale 0.15625 and 0.5 spacing give 3 × (2.5 + 0.5) = 9 mm.
        double strLength = 0d;
        foreach (var c in text)
        {
            if (c == '\n' || c == '\r') { continue; }
            strLength += arcCharW * scale + _CharSpacing;
        }
        _CurArcCursorScale = _ArcEnabled ? _ArcCursorScale(strLength) : 1.0;

        // If neither the GB2312 name nor code page 936 can be resolved, cp936 stays null and both
        // CJK lookups below are skipped.
        System.Text.Encoding? cp936 = null;
        try { cp936 = System.Text.Encoding.GetEncoding("GB2312"); } catch {
            try { cp936 = System.Text.Encoding.GetEncoding(936); } catch { }
        }
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            // A line feed returns the cursor to X 0 and moves one line down; a carriage return is
            // ignored, so CRLF counts as one break.
            if (ch == '\n') { curX = 0; curY -= lineAdvance; continue; }
            if (ch == '\r') continue;

            // 字形查找：原字符，字母再试大写
            JsfFont cur = jsf;
            JsfFont.Glyph? g;
            // A lowercase letter missing from the font is retried as its uppercase form.
            if (!jsf.TryGetGlyph(ch, out g) && char.IsLetter(ch))
                jsf.TryGetGlyph(char.ToUpperInvariant(ch), out g);

            // CJK fallback
            if (g == null && ch > 127 && cp936 != null)
            {
                var bytes = cp936.GetBytes(new[] { ch });
                if (bytes.Length >= 2)
                {
                    // Packs the two encoded bytes into one key, high byte first; bytes 0xB0 and
                    // 0xA1 give key 0xB0A1. Characters that encode to a single byte are not looked
                    // up this way.
                    char code = (char)((bytes[0] << 8) | bytes[1]);
                    jsf.TryGetGlyph(code, out g);
                }
            }

            // ROMANS2 回退（同大小写）
            if (g == null && romAns2 != null)
            {
                if (!romAns2.TryGetGlyph(ch, out g) && char.IsLetter(ch))
                    romAns2.TryGetGlyph(char.ToUpperInvariant(ch), out g);
                // Switching cur makes the cell height and width used for scaling and advance come
                // from the font that supplied the glyph.
                if (g != null) cur = romAns2;
            }
            // ROMANS2 CJK fallback
            if (g == null && romAns2 != null && ch > 127 && cp936 != null)
            {
                var bytes = cp936.GetBytes(new[] { ch });
                if (bytes.Length >= 2)
                {
                    char code = (char)((bytes[0] << 8) | bytes[1]);
                    if (romAns2.TryGetGlyph(code, out g)) cur = romAns2;
                }
            }

            // 内置 0-9 笔画兜底：仅在 g == null 时启用
            List<(float, float)[]>? builtinDigit = null;
            // The built-in digit strokes apply only after every font lookup has failed.
            if (g == null && ch >= '0' && ch <= '9')
                builtinDigit = _GetBuiltinDigitStrokes(ch);

            if (g != null || builtinDigit != null)
            {
                double charH = (_SingleHeight > 0 ? _SingleHeight : 5.0);
                // A found glyph is scaled by its own font's cell height, falling back to the
                // primary font's cell. The built-in digits use 10, their grid height.
                float gCellH = g != null
                    ? (cur.CellHeight > 0 ? cur.CellHeight : cellH)
                    : 10f;
                double charScale = charH / gCellH;

                IEnumerable<(float, float)[]> strokesIter = g != null
                    ? g.Strokes
                    : (IEnumerable<(float, float)[]>)builtinDigit!;

                // 偏移：X 取笔画实际最小 X，Y 取包围盒最小 Y；内置数字不偏移。
                double offsetY = g != null ? -g.BBoxMinY : 0d;
                // The X extent comes from the actual stroke points, so the visible left edge sits
                // on the cursor. If the glyph has no points, the bounding box is used instead.
                // offsetY places the bottom of the bounding box on the baseline.
                double strokeMinX = 0d, strokeMaxX = 0d;
                if (g != null)
                {
                    strokeMinX = double.MaxValue;
                    strokeMaxX = double.MinValue;
                    foreach (var strokeSeg in g.Strokes)
                    {
                        foreach (var p0 in strokeSeg)
                        {
                            if (p0.Item1 < strokeMinX) strokeMinX = p0.Item1;
                            if (p0.Item1 > strokeMaxX) strokeMaxX = p0.Item1;
                        }
                    }
                    if (strokeMinX == double.MaxValue)
                    {
                        strokeMinX = g.BBoxMinX;
                        strokeMaxX = g.BBoxMaxX;
                    }
                }
                double offsetX = g != null ? -strokeMinX : 0d;

                foreach (var stroke in strokesIter)
                {
                    // A stroke with one point draws nothing. Consecutive points closer than 1e-6
                    // in both axes are skipped because they would give a degenerate edge.
                    if (stroke.Length < 2) continue;
                    for (int k = 0; k < stroke.Length - 1; k++)
                    {
                        var (px1, py1) = stroke[k];
                        var (px2, py2) = stroke[k + 1];
                        if (Math.Abs(px2 - px1) < 1e-6 && Math.Abs(py2 - py1) < 1e-6)
                            continue;
                        try
                        {
                            double lx1 = (px1 + offsetX) * charScale;
                            double ly1 = (py1 + offsetY) * charScale;
                            double lx2 = (px2 + offsetX) * charScale;
                            double ly2 = (py2 + offsetY) * charScale;
                            Pnt ptA, ptB;
                            // In arc mode, both ends of each segment are mapped through
                            // _ArcTransform; otherwise they are placed on the Z = 0 plane.
                            if (_ArcEnabled)
                            {
                                ptA = _ArcTransform(curX + lx1, curY + ly1);
                                ptB = _ArcTransform(curX + lx2, curY + ly2);
                            }
                            else
                            {
                                ptA = new Pnt(curX + lx1, curY + ly1, 0);
                                ptB = new Pnt(curX + lx2, curY + ly2, 0);
                            }
                            BRepBuilderAPI_MakeEdge eMaker = new BRepBuilderAPI_MakeEdge(ptA, ptB);
                            // A segment whose edge cannot be built, or that throws, is dropped
                            // without stopping the rest of the text.
                            if (eMaker.IsDone())
                                builder.Add(compound, eMaker.Edge());
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // 前进距离：笔画宽度 + 0.15 倍单元高的间距，超过 1.2 倍单元宽时取单元宽。
                double origin;
                if (g != null)
                {
                    // Example with gCellH 32 and cellW 16: a glyph 10 units wide advances 10 + 4.8
                    // = 14.8, which is under 19.2 and kept. A glyph 20 units wide gives 24.8,
                    // which is capped to 16. A zero-width glyph with strokes uses 3.2 + 4.8. A
                    // glyph with no strokes starts from cellW and is capped to cellW.
                    double glyphWidth = strokeMaxX - strokeMinX;
                    double cellW = cur.CellWidth > 0 ? cur.CellWidth : gCellH;
                    double effW;
                    if (glyphWidth > MinScale)
                        effW = glyphWidth;
                    else if (g.Strokes.Count() > 0)
                        effW = gCellH * 0.1;
                    else
                        effW = cellW;
                    double strokeSpacing = gCellH * 0.15;
                    origin = effW + strokeSpacing;
                    if (origin > cellW * 1.2) origin = cellW;
                } else
                {
                    // Built-in digits advance 0.7 of their 10-unit grid, that is 7 units before
                    // charScale.
                    origin = gCellH * 0.7;
                }
                // The scaled advance passes through _ApplySpacingMode before moving the cursor.
                curX += _ApplySpacingMode(origin * charScale, 0d);
                renderedChars++;
            }
            else
            {
                // A character no source can supply leaves a gap of the primary cell width plus 4
                // units, scaled. For example, (16 + 4) × 0.15625 = 3.125 mm. CellWidth is used
                // here without the default.
                double adv = (jsf.CellWidth + 4f) * scale;
                curX += _ApplySpacingMode(adv, 0d);
                fallbackChars++;
            }
        }

        // If nothing rendered, a rectangle half the text height wide and the full height tall is
        // drawn at the origin, so the shape still has geometry; at 5 mm that is 2.5 × 5 mm.
        if (renderedChars == 0)
        {
            double rectW = (_SingleHeight > 0 ? _SingleHeight : 5.0) * 0.5;
            Pnt p0 = new Pnt(0, 0, 0), p1 = new Pnt(rectW, 0, 0), p2 = new Pnt(rectW, (_SingleHeight > 0 ? _SingleHeight : 5.0), 0), p3 = new Pnt(0, (_SingleHeight > 0 ? _SingleHeight : 5.0), 0);
            foreach (var (a, b) in new[] { (p0, p1), (p1, p2), (p2, p3), (p3, p0) })
            {
                BRepBuilderAPI_MakeEdge eMaker = new BRepBuilderAPI_MakeEdge(a, b);
                if (eMaker.IsDone()) builder.Add(compound, eMaker.Edge());
            }
        }

        BRep = compound;

        // _ArcTransform reads this field, so it is reset to keep other callers from using this
        // layout's scale.
        _CurArcCursorScale = 1.0; // 构建后复位

        return base.MakeInternal(flags);
    }

    /// <summary>
    /// Returns false without building when the text is empty. Without a font path, or if the font
    /// fails to load, it also sets an empty compound. It clears IsPointCloudMode in all these
    /// cases.
    /// </summary>
    protected bool MakeDotMatrix(Shape.MakeFlags flags)
    {
        string text = GetEffectiveTextContent();
        // 多行模式下统一换行符为 \n
        if (_LineGapMm.HasValue && text != null)
            text = text.Replace("\r\n", "\n").Replace("\r", "\n");
        // 仅 Arc 模式支持倒序
        if (!UsesGlyphSpacing && !string.IsNullOrEmpty(text) && _ArcEnabled && _ArcReverse)
        {
            var chars = text.ToCharArray();
            Array.Reverse(chars);
            text = new string(chars);
        }
        if (string.IsNullOrEmpty(text))
        {
            IsPointCloudMode = false;
            return false;
        }

        if (string.IsNullOrEmpty(_DotMatrixFontPath))
        {
            BRep = new TopoDS_Compound();
            IsPointCloudMode = false;
            return false;
        }

        JczDmfFont? dmf = null;
        try
        {
            dmf = JczDmfFontCache.GetOrLoad(_DotMatrixFontPath);
        }
        catch
        {
            BRep = new TopoDS_Compound();
            IsPointCloudMode = false;
            return false;
        }
        

        // Defaults to a 5 × 7 cell when the font reports no size.
        float cellW = (dmf.CellWidth > 0) ? dmf.CellWidth : 5.0f;
        float cellH = (dmf.CellHeight > 0) ? dmf.CellHeight : 7.0f;
        double scale = (_SingleHeight > 0 ? _SingleHeight : 5.0) / cellH;

        // Outside glyph-spacing mode the width scale is clamped to at least 0.01. With height 5
        // and a 7-row cell, scale is about 0.714, and it stays the same at width scale 1.
        double xWidthScale = scale * (UsesGlyphSpacing ? _WidthScale : Math.Max(_WidthScale, 0.01));
        double dotMatrixGlyphWidth = cellW * xWidthScale;
        // Example with cellW 5 and xWidthScale 0.714: the glyph is 3.57 wide. Link advances 3.57,
        // Auto advances 4.29 (one extra dot column), and Center advances only _CharSpacing. The
        // default adds _CharSpacing, or one column when the spacing is near zero.
        double dotMatrixAdvance = _SpacingMode switch
        {
            TextSpacingMode.Center => _CharSpacing,
            TextSpacingMode.Link => dotMatrixGlyphWidth,
            TextSpacingMode.Auto => dotMatrixGlyphWidth + xWidthScale,
            _ => dotMatrixGlyphWidth + (_CharSpacing > 1e-6 ? _CharSpacing : xWidthScale),
        };
        // A configured dot size sets the cross half-size to half that size. Otherwise it is 0.35 ×
        // scale, about 0.25 at a 5 mm height with 7 rows.
        double dotRadius = _DotMatrixDotSize > 1e-6
            ? _DotMatrixDotSize * 0.5
            : scale * 0.35;

        if (UsesGlyphSpacing)
            return MakeSpacedDotMatrix(flags, dmf, text, scale, xWidthScale, dotRadius);

        // PathText 与参考布局的 ArcText 沿路径排布；无路径适配器时按直线排版。
        if (this is PathText || this is ArcText { UseReferenceLayout: true })
        {
            // With no path adaptor, the text falls through to the straight or arc layout below.
            var _pathAdaptor = GetPathAdaptor();
            if (_pathAdaptor != null)
                return MakePathDotMatrix(flags, this, _pathAdaptor, dmf, text, scale, xWidthScale,
                                         dotMatrixGlyphWidth, dotMatrixAdvance, dotRadius);
        }
        
        BRep_Builder builder = new BRep_Builder();
        TopoDS_Compound compound = new TopoDS_Compound();
        builder.MakeCompound(compound);

        double curX = 0;
        double curY = 0;
        // In multi-line mode only the longest line counts toward the arc length. Otherwise every
        // character does, including any line breaks.
        double _totalStrLen = _LineGapMm.HasValue
            ? text.Split('\n').Max(line => (double)line.Length)
            : (double)text.Length;
        double _fLineAdvance = dotMatrixAdvance;
        _CurArcCursorScale = _ArcEnabled ? _ArcCursorScale(_totalStrLen * _fLineAdvance) : 1.0;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];

            // A line break resets X and moves down without advancing. It uses _LineSpacing as
            // given, with no default.
            if (_LineGapMm.HasValue && ch == '\n')
            {
                curX = 0;
                curY -= GetLineAdvanceMm(_SingleHeight > 0 ? _SingleHeight : 5.0, _LineSpacing);
            }
            else if (dmf.TryGetDots(ch, out var dots))
            {
                foreach (var (dcol, drow) in dots)
                {
                    // 点位取单元中心
                    double relX = curX + (dcol + 0.5) * xWidthScale;
                    // Dots sit at cell centres: column 2 with xWidthScale 0.714 lands 1.785 right
                    // of the cursor, and rows are scaled by the height scale.
                    double relY = curY + (drow + 0.5) * scale;

                    Pnt p0, p1, p2, p3, p4, pt;
                    if (_ArcEnabled)
                    {
                        p0 = _ArcTransform(relX, relY);
                        // theta is the arc angle for the scaled cursor distance, with the radius
                        // defaulting to 1 when the diameter is zero. The cross arms follow the
                        // diagonals of the local tangent and normal, so each cross turns with its
                        // character. Inside and upside-down modes flip these directions.
                        double R = _ArcDiameter * 0.5; if (R < 1e-6) R = 1.0;
                        double theta = relX * _CurArcCursorScale / R;
                        double phi = _ArcBaseAngle * Math.PI / 180.0 - theta;
                        double cTh = Math.Cos(phi), sTh = Math.Sin(phi);
                        double nT = -sTh, nR = cTh, tT = cTh, tR = sTh;
                        if (_ArcTextInside) { tT = -tT; tR = -tR; }
                        if (_ArcTextUpsideDown) { nT = -nT; nR = -nR; tT = -tT; tR = -tR; }
                        p1 = new Pnt(p0.X + (-nT - tT) * dotRadius, p0.Y + (-nR - tR) * dotRadius, 0);
                        p2 = new Pnt(p0.X + (nT + tT) * dotRadius, p0.Y + (nR + tR) * dotRadius, 0);
                        p3 = new Pnt(p0.X + (-nT + tT) * dotRadius, p0.Y + (-nR + tR) * dotRadius, 0);
                        p4 = new Pnt(p0.X + (nT - tT) * dotRadius, p0.Y + (nR - tR) * dotRadius, 0);
                    }
                    else
                    {
                        pt = new Pnt(relX, relY, 0);
                        p0 = pt;
                        // On a straight line, the cross arms are the diagonals of a square with
                        // side 2 × dotRadius centred on the dot.
                        p1 = new Pnt(relX - dotRadius, relY - dotRadius, 0);
                        p2 = new Pnt(relX + dotRadius, relY + dotRadius, 0);
                        p3 = new Pnt(relX - dotRadius, relY + dotRadius, 0);
                        p4 = new Pnt(relX + dotRadius, relY - dotRadius, 0);
                    }

                    // The vertex at the dot centre carries the point itself, and the two crossing
                    // edges are added beside it.
                    TopoDS_Vertex vertex = new TopoDS_Vertex();
                    builder.MakeVertex(vertex, p0, 1e-7);
                    builder.Add(compound, vertex);

                    // 每个点附加一个小叉号，便于观察
                    BRepBuilderAPI_MakeEdge e1 = new BRepBuilderAPI_MakeEdge(p1, p2);
                    BRepBuilderAPI_MakeEdge e2 = new BRepBuilderAPI_MakeEdge(p3, p4);

                    if (e1.IsDone()) builder.Add(compound, e1.Edge());
                    if (e2.IsDone()) builder.Add(compound, e2.Edge());
                }
                curX += dotMatrixAdvance;
            }
            else
            {
                // An unknown character still advances the cursor, leaving an empty cell.
                curX += dotMatrixAdvance;
            }
        }

        BRep = compound;

        // Marks the result as a point cloud rather than a wire cloud before the shared
        // MakeInternal step runs.
        IsPointCloudMode = true;
        IsWireCloudMode  = false;
        _CurArcCursorScale = 1.0;
        return base.MakeInternal(flags);
    }
}
