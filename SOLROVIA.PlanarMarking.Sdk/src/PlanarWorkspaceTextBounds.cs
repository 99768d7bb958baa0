/*
 * Computes the axis-aligned bounds of text entities from Windows GDI glyph metrics, and lays out
 * glyph bitmaps for previews. Each font is measured at a fixed reference pixel size and scaled so
 * that the font's 'H' height equals the entity height in millimetres. Measure collects text
 * layouts from the targets and starts from the root's bounds. MeasureTexts then carries each glyph
 * box corner through rotation and the entity transform, growing a min/max box. VisitPreviewGlyphs
 * walks the same layout without rotation or transform and passes each glyph rectangle and a
 * grayscale bitmap to a callback. FontContext owns one memory DC and font per family, and every
 * call builds and disposes its own contexts.
 */
namespace SOLROVIA.PlanarMarking.Sdk;

using System.Runtime.InteropServices;

// Measures text bounds from Windows GDI glyph metrics taken at a 2048 pixel
// reference font size.
internal static class PlanarWorkspaceTextBounds {
    /// <summary>
    /// Metrics are taken at this size and then scaled by HeightMm / CapHeight, so the size only
    /// affects rounding precision, not the scale of the result.
    /// </summary>
    private const int ReferencePixels = 2048;
    /// <summary>
    /// Cap on the total character count summed over every text in one MeasureTexts call, not per
    /// text.
    /// </summary>
    private const int MaximumCharacters = 1_000_000;

    /// <summary>
    /// Every failure raised in this file uses this type; the inner exception is only set when an
    /// EntityBounds constructor error is rewrapped.
    /// </summary>
    internal sealed class TextBoundsException : Exception {
        internal TextBoundsException(string message, Exception? inner = null)
            : base(message, inner) {
        }
    }

    /// <summary>
    /// Seeds the box with root.Bounds(), so the result covers the root and all measured text
    /// together; Value assumes MeasureTexts had that start box or at least one glyph with ink.
    /// </summary>
    internal static EntityBounds Measure(
        EntityState root,
        List<EntityState> targets,
        PlanarWorkspaceJobOptions options) {
        var texts = new List<TextEntity>();
        foreach (var target in targets) {
            // Text and arc text may expand into several text entities for measurement; an encoded
            // graphic yields at most one layout, and a null layout contributes nothing.
            if (target.Kind is EntityKind.Text or EntityKind.ArcText) {
                texts.AddRange(PlanarWorkspace.CreateTextJobEntitiesForBounds(target, options));
            }
            else if (target.Kind == EntityKind.EncodedGraphic) {
                var encoded = EncodedGraphicTextLayout.Create(target, options);
                if (encoded is not null) {
                    texts.Add(encoded);
                }
            }
        }
        // Conservative mode pads every glyph box, so the bounds err on the large side.
        const bool conservative = true;
        var measured = MeasureTexts(
            texts,
            root.Bounds(),
            conservative)!;
        return measured.Value;
    }

    /// <summary>
    /// Measures a single text with no start box; returns null when no character has ink, for
    /// example an empty string or only spaces and line breaks.
    /// </summary>
    internal static EntityBounds? MeasureText(TextEntity text, bool conservative) =>
        MeasureTexts([text], initial: null, conservative);

    private static EntityBounds? MeasureTexts(
        IEnumerable<TextEntity> texts,
        EntityBounds? initial,
        bool conservative) {
        // A missing start box leaves infinity sentinels, so the first included point replaces all
        // four values.
        double minX = initial is { } start ? start.Minimum.X : double.PositiveInfinity;
        double minY = initial is { } startYBounds ? startYBounds.Minimum.Y : double.PositiveInfinity;
        double maxX = initial is { } startXBounds ? startXBounds.Maximum.X : double.NegativeInfinity;
        double maxY = initial is { } startYMaximum ? startYMaximum.Maximum.Y : double.NegativeInfinity;
        // Font contexts are shared by all texts in this query, keyed by family without regard to
        // case, and are all disposed in the finally block.
        var fonts = new Dictionary<string, FontContext>(StringComparer.OrdinalIgnoreCase);
        var query = 0;
        try {
            foreach (var text in texts) {
                // Rotates the local point (x, y) by RotationDegrees around Origin, then applies
                // the entity transform. For example, at 90 degrees the point (1, 0) lands at about
                // Origin + (0, 1) before the transform.
                void Include(double x, double y) {
                    var rotation = text.RotationDegrees * Math.PI / 180.0;
                    var cos = Math.Cos(rotation);
                    var sin = Math.Sin(rotation);
                    var world = text.Transform.Apply(new Point2D(
                        text.Origin.X + x * cos - y * sin,
                        text.Origin.Y + x * sin + y * cos));
                    if (!double.IsFinite(world.X) || !double.IsFinite(world.Y)) {
                        throw new TextBoundsException("The text bounds are not finite.");
                    }

                    minX = Math.Min(minX, world.X);
                    minY = Math.Min(minY, world.Y);
                    maxX = Math.Max(maxX, world.X);
                    maxY = Math.Max(maxY, world.Y);
                }
                // The checked block makes an int overflow throw instead of wrapping to a negative
                // sum that would slip past the limit test.
                checked {
                    query += text.Text.Length;
                }
                if (query > MaximumCharacters) {
                    throw new TextBoundsException("The text bounds query exceeds the character limit.");
                }
                var font = GetFont(fonts, text.FontFamily);
                // Converts reference pixels to millimetres. For example, a CapHeight of 1500 and
                // HeightMm of 5 give a scale of 5 / 1500, about 0.00333 mm per pixel.
                var scale = text.HeightMm / font.CapHeight;
                var cursor = 0.0;
                var line = 0.0;
                // Padding grows with text length. With 10 characters and a scale of 0.004, it is
                // (20 + 4) × 0.004 = 0.096 mm added on every side of each glyph box.
                var advancePadding = conservative ? (text.Text.Length * 2.0 + 4.0) * scale : 0.0;
                foreach (var character in text.Text) {
                    // Skipping '\r' lets a CRLF pair count as a single line break.
                    if (character == '\r') {
                        continue;
                    }
                    // A line break returns the cursor to the left edge and moves the baseline down
                    // by 1.35 times the text height.
                    if (character == '\n') {
                        cursor = 0.0;
                        line -= text.HeightMm * 1.35;
                        continue;
                    }
                    // The GDI calls here take one UTF-16 unit per glyph, so either half of a
                    // surrogate pair is rejected.
                    if (char.IsSurrogate(character)) {
                        throw new TextBoundsException("Supplementary Unicode characters are not supported by the text compiler.");
                    }
                    var selectedGlyph = font.GetGlyph(character);
                    // Only characters that are not whitespace need a glyph. A whitespace character
                    // with no glyph adds neither ink nor advance.
                    if (selectedGlyph is null && !char.IsWhiteSpace(character)) {
                        // The Windows fonts folder is probed again for each character that is
                        // missing from the selected font.
                        var fallback = GetFallbackFamily();
                        if (fallback is not null) {
                            selectedGlyph = GetFont(fonts, fallback).GetGlyph(character);
                        }
                        if (selectedGlyph is null) {
                            throw new TextBoundsException(
                                $"Neither the selected font nor the SOLROVIA fallback contains U+{(int)character:X4}.");
                        }
                    }
                    if (selectedGlyph is { } glyph) {
                        // Glyphs with an empty black box, such as a space, only advance the
                        // cursor.
                        if (glyph.Width != 0 && glyph.Height != 0) {
                            // glyph.X is the left bearing and glyph.Y is the top of the black box
                            // above the baseline, so y0 is the top edge and y1 (Y − Height) is the
                            // bottom edge; the padding pushes each edge outward.
                            var x0 = cursor + glyph.X * scale - advancePadding;
                            var x1 = cursor + (glyph.X + (double)glyph.Width) * scale + advancePadding;
                            var y0 = line + glyph.Y * scale + advancePadding;
                            var y1 = line + (glyph.Y - (double)glyph.Height) * scale - advancePadding;
                            // All four corners are included because, once rotated or transformed,
                            // any of them can be the extreme one.
                            Include(x0, y1);
                            Include(x0, y0);
                            Include(x1, y1);
                            Include(x1, y0);
                        }
                        // The advance is applied for every glyph found, including blank ones, and
                        // adds the per-character spacing in millimetres after scaling.
                        cursor += glyph.AdvanceX * scale + text.CharacterSpacingMm;
                    }
                }
            }
            // minX can only still be +infinity when there was no start box and no corner was
            // included.
            if (double.IsPositiveInfinity(minX)) {
                return null;
            }

            // Any ArgumentException from the EntityBounds constructor is rethrown as a
            // TextBoundsException that keeps the original as the inner exception.
            try {
                return new EntityBounds(new(minX, minY), new(maxX, maxY));
            }
            catch (ArgumentException exception) {
                throw new TextBoundsException("The text bounds are outside the workspace coordinate range.", exception);
            }
        }
        finally {
            foreach (var font in fonts.Values) {
                font.Dispose();
            }
        }
    }

    /// <summary>
    /// Creates a context on first use of a family; if the constructor throws, nothing is added to
    /// the dictionary.
    /// </summary>
    private static FontContext GetFont(Dictionary<string, FontContext> fonts, string family) {
        if (!fonts.TryGetValue(family, out var font)) {
            font = new FontContext(family, ReferencePixels);
            fonts.Add(family, font);
        }
        return font;
    }
    /// <summary>
    /// Left, Bottom, Right and Top are the glyph rectangle offset only by Origin, with no rotation
    /// or transform. Width, Height and Stride describe the 8-bit bitmap, and Pixels may be longer
    /// than Stride × Height.
    /// </summary>
    internal readonly record struct PreviewGlyph(
        double Left,
        double Bottom,
        double Right,
        double Top,
        int Width,
        int Height,
        int Stride,
        byte[] Pixels);

    /// <summary>
    /// Lays out glyphs exactly like MeasureTexts but without rotation, transform, padding or the
    /// character limit, and calls visit once per glyph whose bitmap is not empty.
    /// </summary>
    internal static void VisitPreviewGlyphs(TextEntity text, Action<PreviewGlyph> visit) {
        var layoutFonts = new Dictionary<string, FontContext>(StringComparer.OrdinalIgnoreCase);
        // Raster contexts are made at 128 pixels, separate from the layout contexts at the
        // reference size; both dictionaries are keyed by the family that actually supplied the
        // glyph.
        var rasterFonts = new Dictionary<string, FontContext>(StringComparer.OrdinalIgnoreCase);
        try {
            var layout = GetFont(layoutFonts, text.FontFamily);
            var scale = text.HeightMm / layout.CapHeight;
            var cursor = 0.0;
            var line = 0.0;
            foreach (var character in text.Text) {
                if (character == '\r') continue;
                if (character == '\n') {
                    cursor = 0.0;
                    line -= text.HeightMm * 1.35;
                    continue;
                }
                if (char.IsSurrogate(character)) {
                    throw new TextBoundsException("Supplementary Unicode characters are not supported by the text compiler.");
                }
                var fontFamily = text.FontFamily;
                var selectedGlyph = layout.GetGlyph(character);
                if (selectedGlyph is null && !char.IsWhiteSpace(character)) {
                    // fontFamily switches to the fallback, so the bitmap is rendered from the same
                    // family that supplied the layout metrics.
                    fontFamily = GetFallbackFamily() ?? string.Empty;
                    if (fontFamily.Length != 0) {
                        selectedGlyph = GetFont(layoutFonts, fontFamily).GetGlyph(character);
                    }
                    if (selectedGlyph is null) {
                        throw new TextBoundsException(
                            $"Neither the selected font nor the SOLROVIA fallback contains U+{(int)character:X4}.");
                    }
                }
                if (selectedGlyph is { } glyph) {
                    // Only glyphs with ink are rasterized, but the cursor still advances for blank
                    // ones.
                    if (glyph.Width > 0 && glyph.Height > 0) {
                        if (!rasterFonts.TryGetValue(fontFamily, out var raster)) {
                            raster = new FontContext(fontFamily, 128);
                            rasterFonts.Add(fontFamily, raster);
                        }
                        // GGO_GRAY8_BITMAP pixels hold GDI's 65 gray levels, from 0 to 64, not 0
                        // to 255.
                        var (width, height, stride, pixels) = raster.GetGrayBitmap(character);
                        if (width > 0 && height > 0) {
                            visit(new PreviewGlyph(
                                text.Origin.X + cursor + glyph.X * scale,
                                text.Origin.Y + line + (glyph.Y - (double)glyph.Height) * scale,
                                text.Origin.X + cursor + (glyph.X + (double)glyph.Width) * scale,
                                text.Origin.Y + line + glyph.Y * scale,
                                width,
                                height,
                                stride,
                                pixels));
                        }
                    }
                    cursor += glyph.AdvanceX * scale + text.CharacterSpacingMm;
                }
            }
        }
        finally {
            foreach (var font in layoutFonts.Values) {
                font.Dispose();
            }
            foreach (var font in rasterFonts.Values) {
                font.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns the face name of the first listed file found in the Windows fonts folder, checked in
    /// list order, or null. The family is only confirmed as installed later, when FontContext
    /// enumerates it.
    /// </summary>
    private static string? GetFallbackFamily() {
        var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        foreach (var candidate in new[] {
            ("msyh.ttc", "Microsoft YaHei"), ("msyh.ttf", "Microsoft YaHei"),
            ("msyhl.ttc", "Microsoft YaHei Light"), ("simsun.ttc", "SimSun"),
            ("simsun.ttf", "SimSun"), ("simhei.ttf", "SimHei")
        }) {
            if (File.Exists(Path.Combine(fonts, candidate.Item1))) return candidate.Item2;
        }
        return null;
    }

    /// <summary>
    /// Holds a memory DC with one font selected into it, plus the object that font replaced.
    /// CapHeight is the height of 'H' in pixels at the requested size.
    /// </summary>
    private sealed class FontContext : IDisposable {
        private IntPtr _dc, _font, _previous;
        /// <summary>
        /// Missing glyphs are cached as null, so repeated lookups skip the GDI calls.
        /// </summary>
        private readonly Dictionary<char, GlyphMetrics?> _glyphs = [];
        private readonly string _family;
        internal double CapHeight { get; }
        internal FontContext(string family, int pixelSize = ReferencePixels) {
            _family = family;
            if (!OperatingSystem.IsWindows()) {
                throw new TextBoundsException("Text bounds require Windows font services.");
            }
            // A LOGFONT face name holds 32 characters including its terminator, so 31 is the
            // longest family name that fits.
            if (string.IsNullOrWhiteSpace(family) || family.Length > 31) {
                throw new TextBoundsException($"The font family '{family}' cannot be measured by Windows GDI.");
            }
            try {
                _dc = CreateCompatibleDC(IntPtr.Zero);
                if (_dc == IntPtr.Zero) {
                    throw new TextBoundsException("Could not create a Windows font measurement context.");
                }
                var found = false;
                // Charset 1 is DEFAULT_CHARSET, so fonts of any character set match the face name.
                var logFont = new LogFont { Face = family, Charset = 1 };
                // The callback records a match and returns 0, which stops the enumeration at the
                // first hit.
                FontEnumProc callback = (_, _, _, _) => { found = true; return 0; };
                _ = EnumFontFamiliesExW(_dc, ref logFont, callback, IntPtr.Zero, 0);
                // Keeps the delegate from being collected while native code may still call it.
                GC.KeepAlive(callback);
                if (!found) {
                    throw new TextBoundsException($"The font family '{family}' is not installed.");
                }
                // A negative height asks GDI for the character (em) height rather than the cell
                // height; 400 is normal weight.
                _font = CreateFontW(-pixelSize, 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 0, 0, family);
                if (_font == IntPtr.Zero) {
                    throw new TextBoundsException($"The font family '{family}' could not be opened.");
                }
                // The replaced object is saved so ReleaseHandles can put it back before the font
                // is deleted.
                _previous = SelectObject(_dc, _font);
                if (_previous == IntPtr.Zero || _previous == new IntPtr(-1)) {
                    throw new TextBoundsException($"The font family '{family}' could not be selected.");
                }
                // This must run after the font is selected, because GetGlyph measures through the
                // DC. If 'H' is missing or blank, the pixel size is used instead.
                CapHeight = GetGlyph('H') is { Height: > 0 } measured ? measured.Height : pixelSize;
            }
            catch {
                Dispose();
                throw;
            }
        }

        internal GlyphMetrics? GetGlyph(char character) {
            if (_glyphs.TryGetValue(character, out var cached)) {
                return cached;
            }
            ushort[] indices = new ushort[1];
            // Flag 1 (GGI_MARK_NONEXISTING_GLYPHS) makes GDI report a missing glyph as index
            // 0xFFFF; uint.MaxValue is GDI_ERROR.
            if (GetGlyphIndicesW(_dc, character.ToString(), 1, indices, 1) == uint.MaxValue) {
                throw new TextBoundsException($"Could not inspect a glyph in font '{_family}'.");
            }
            if (indices[0] == 0xffff) {
                return _glyphs[character] = null;
            }
            // An identity MAT2: Value 1 with a zero fraction on the diagonal.
            var matrix = new Mat2 { XX = new() { Value = 1 }, YY = new() { Value = 1 } };
            // With a zero buffer size this returns only the unhinted metrics, not outline data.
            if (GetGlyphOutlineW(
                    _dc,
                    character,
                    GGO_UNHINTED_METRICS,
                    out var metrics,
                    0,
                    IntPtr.Zero,
                    ref matrix) == uint.MaxValue) {
                throw new TextBoundsException($"Could not measure U+{(int)character:X4} in font '{_family}'.");
            }
            return _glyphs[character] = metrics;
        }
        /// <summary>
        /// Calls GDI twice: first with no buffer to learn the size and metrics, then with a buffer
        /// of that size to fetch the bitmap.
        /// </summary>
        internal (int Width, int Height, int Stride, byte[] Pixels) GetGrayBitmap(char character) {
            var matrix = new Mat2 { XX = new() { Value = 1 }, YY = new() { Value = 1 } };
            var size = GetGlyphOutlineW(_dc, character, GGO_GRAY8_BITMAP, out var metrics, 0, IntPtr.Zero, ref matrix);
            // Refuses bitmaps larger than 1 MiB as well as GDI errors.
            if (size == uint.MaxValue || size > 1024 * 1024) {
                throw new TextBoundsException($"Could not rasterize U+{(int)character:X4} in font '{_family}'.");
            }
            var width = checked((int)metrics.Width);
            var height = checked((int)metrics.Height);
            // Rows are padded to 4-byte boundaries; for example, a width of 13 gives a stride of
            // 16.
            var stride = checked((width + 3) & ~3);
            if (size == 0 || width == 0 || height == 0) {
                return (0, 0, 0, Array.Empty<byte>());
            }
            // Ensures the buffer that GDI reported holds every padded row before it is copied.
            if ((long)stride * height > size) {
                throw new TextBoundsException("The Windows glyph bitmap is incomplete.");
            }
            var buffer = Marshal.AllocHGlobal(checked((int)size));
            try {
                if (GetGlyphOutlineW(
                        _dc, character, GGO_GRAY8_BITMAP, out metrics, size, buffer, ref matrix) == uint.MaxValue) {
                    throw new TextBoundsException($"Could not rasterize U+{(int)character:X4} in font '{_family}'.");
                }
                // All size bytes are returned, which may be more than Stride × Height.
                var pixels = new byte[checked((int)size)];
                Marshal.Copy(buffer, pixels, 0, pixels.Length);
                return (width, height, stride, pixels);
            }
            finally {
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// The finalizer releases the handles if Dispose was never called.
        /// </summary>
        ~FontContext() => ReleaseHandles();
        public void Dispose() {
            ReleaseHandles();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The previous object is selected back in before the font is deleted, and the DC is
        /// deleted last. Zeroing the fields turns repeated calls into no-ops.
        /// </summary>
        private void ReleaseHandles() {
            if (_dc != IntPtr.Zero && _previous != IntPtr.Zero && _previous != new IntPtr(-1)) {
                _ = SelectObject(_dc, _previous);
            }
            if (_font != IntPtr.Zero) {
                _ = DeleteObject(_font);
            }
            if (_dc != IntPtr.Zero) {
                _ = DeleteDC(_dc);
            }
            _dc = _font = _previous = IntPtr.Zero;
        }
    }

    /// <summary>
    /// GDI format codes for GetGlyphOutlineW: metrics only, unhinted, and an 8-bit gray bitmap.
    /// </summary>
    private const uint GGO_UNHINTED_METRICS = 256;
    private const uint GGO_GRAY8_BITMAP = 6;

    /// <summary>
    /// Mirrors GLYPHMETRICS: the black box size, the upper-left origin of the box relative to the
    /// pen position, and the advance in pixels.
    /// </summary>
    private struct GlyphMetrics {
        public uint Width;
        public uint Height;
        public int X;
        public int Y;
        public short AdvanceX;
        public short AdvanceY;
    }

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateFontW(
        int height,
        int width,
        int escapement,
        int orientation,
        int weight,
        uint italic,
        uint underline,
        uint strike,
        uint charset,
        uint output,
        uint clip,
        uint quality,
        uint pitch,
        string face);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr value);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);

    /// <summary>
    /// Signature of the font enumeration callback; only its return value is used here.
    /// </summary>
    private delegate int FontEnumProc(IntPtr font, IntPtr metrics, uint type, IntPtr state);

    /// <summary>
    /// Mirrors LOGFONTW, with the face name marshalled as a fixed 32-character field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LogFont {
        public int Height; public int Width; public int Escapement; public int Orientation; public int Weight;
        public byte Italic, Underline, StrikeOut, Charset, OutputPrecision, ClipPrecision, Quality, PitchAndFamily;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Face;
    }
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int EnumFontFamiliesExW(IntPtr dc, ref LogFont font, FontEnumProc callback, IntPtr state, uint flags);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetGlyphOutlineW(
        IntPtr dc,
        uint character,
        uint format,
        out GlyphMetrics metrics,
        uint size,
        IntPtr buffer,
        ref Mat2 matrix);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetGlyphIndicesW(
        IntPtr dc,
        string text,
        int count,
        [Out] ushort[] glyphs,
        uint flags);

    /// <summary>
    /// A 16.16 fixed-point value, with the fraction stored before the integer part as GDI's FIXED
    /// expects.
    /// </summary>
    private struct Fixed {
        public ushort Fraction;
        public short Value;
    }

    /// <summary>
    /// The 2×2 transform handed to GetGlyphOutlineW.
    /// </summary>
    private struct Mat2 {
        public Fixed XX, XY, YX, YY;
    }
}
/// <summary>
/// Rejects the request at construction unless the name and text pass RequestRules and the height
/// lies between 0.000001 and 1,000,000.
/// </summary>
public sealed class AddTextRequest {
    public AddTextRequest(EntityName name, TextContent text, Point2 origin, double height, PenProfileIndex pen) {
        RequestRules.RequireName(name);
        RequestRules.RequireText(text);
        NumericRules.RequireRange(height, 0.000001, 1_000000, nameof(height));
        Name = name; Text = text; Origin = origin; Height = height; Pen = pen;
    }
    public EntityName Name { get; }
    public TextContent Text { get; }
    public Point2 Origin { get; }
    public double Height { get; }
    public PenProfileIndex Pen { get; }
}

/// <summary>
/// Checks the radius range and each extreme of the circle as a coordinate, reporting failures under
/// the radius name. For example, center X 10 with radius 3 checks 7 and 13.
/// </summary>
public sealed class AddCircleRequest {
    public AddCircleRequest(EntityName name, Point2 center, double radius, PenProfileIndex pen) {
        RequestRules.RequireName(name);
        NumericRules.RequireRange(radius, 0.000001, 1_000000, nameof(radius));
        NumericRules.RequireCoordinate(center.X - radius, nameof(radius));
        NumericRules.RequireCoordinate(center.X + radius, nameof(radius));
        NumericRules.RequireCoordinate(center.Y - radius, nameof(radius));
        NumericRules.RequireCoordinate(center.Y + radius, nameof(radius));
        Name = name; Center = center; Radius = radius; Pen = pen;
    }
    public EntityName Name { get; }
    public Point2 Center { get; }
    public double Radius { get; }
    public PenProfileIndex Pen { get; }
}

/// <summary>
/// Points exposes the read-only collection that CopyPoints returns, not the list the caller passed
/// in.
/// </summary>
public sealed class AddCurveRequest {
    private readonly System.Collections.ObjectModel.ReadOnlyCollection<Point2> _points;
    public AddCurveRequest(EntityName name, IReadOnlyList<Point2> points, PenProfileIndex pen) {
        RequestRules.RequireName(name);
        _points = RequestRules.CopyPoints(points, 2, nameof(points));
        Name = name; Pen = pen;
    }
    public EntityName Name { get; }
    public IReadOnlyList<Point2> Points => _points;
    public PenProfileIndex Pen { get; }
}
