/*
 * Turns content into a boolean CodeMatrix, then into OCCT geometry and marking tracks for
 * one-dimensional barcodes and matrix codes. Runs of equal cells in a row become rectangles
 * measured in module units, and the bar and space ratio properties can stretch those units. For
 * one-dimensional codes with Invert set, the ink is the body rectangle, extended by the quiet
 * zones, minus the bars. US_POSTNET bars take their own heights from the matrix rows.
 * MakeFlatShape, TryGetSpecializedMarkingParts and the contour overrides encode the same matrix
 * and share the row-unit arithmetic, so flat geometry, marking tracks and outlines stay aligned.
 * Optional human-readable text is templated, scaled, centred under the bars and hatched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes.Primitives;

/// <summary>
/// Every public property setter follows one pattern: it compares with the current value, calls
/// SaveUndo, assigns the field, calls Invalidate and raises the change notification. A no-op
/// assignment therefore records no undo step and triggers no rebuild.
/// </summary>
[SerializeType]
public class BarCode : CodeBase
{
    /// <summary>
    /// Chooses between the two inner-fill modes. When true, the fill keeps
    /// InnerFillBoundaryDistance away from the bar edges and uses the path builder. When false,
    /// tracks are centred in each bar using LaserSpotDiameter.
    /// </summary>
    private bool _InnerFillUsesBoundaryDistance;
    /// <summary>
    /// Subclass used only by CanEncodeContent. It carries a format and discards property
    /// notifications, so encoding can be tried without touching any instance the user sees.
    /// </summary>
    private sealed class ContentValidationProbe : BarCode
    {
        /// <summary>
        /// Sets the backing field directly, so no setter logic runs for the probe.
        /// </summary>
        internal ContentValidationProbe(BarcodeFormat format) { _Format = format; }
        /// <summary>
        /// Empty override: any notification raised while the probe encodes content goes nowhere.
        /// </summary>
        protected override void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") { }
    }

    private bool _ShowText;
    /// <summary>
    /// Inset from bar edges in boundary-distance mode. _UsesInnerFill accepts any finite value that
    /// is zero or more, so 0 fills right up to the edges.
    /// </summary>
    private double _InnerFillBoundaryDistance = 0.025;
    private double _FontSize = 2.0;
    private double _TextMargin = 1.0;
    private bool _AddChecksum = false;
    private bool _ShowChecksum = true;
    private double _TextScaleX = 1.0;
    private double _TextOffsetX = 0.0;
    private double _TextOffsetY = 0.0;
    private double _TextCharSpacing = 0.0;
    private bool _TextFixedSizeEnabled = false;
    private double _TextFixedWidth = 10.0;
    private double _TextFixedHeight = 10.0;
    private bool _CustomDisplayEnabled = false;
    private string _CustomDisplayTemplate = "";

    // Inner Fill properties
    private bool _InnerFillEnabled = false;
    /// <summary>
    /// Runs whose width is at or below this value get one centre track. Wider runs keep at least
    /// half this diameter between the outer tracks and the run edges.
    /// </summary>
    private double _LaserSpotDiameter = 0.05;
    /// <summary>
    /// Pitch between inner-fill tracks and boundary-fill lines. It must be finite and positive, or
    /// _UsesInnerFill reports false and no inner fill is built.
    /// </summary>
    private double _InnerFillSpacing = 0.1;
    private int _TextPenIndex = 0;

    private double _QuietZoneCenterRatio = 10.0;
    /// <summary>
    /// Widths in module units given to bar runs of one to four modules. The defaults equal the run
    /// length, so with defaults the geometry matches the raw matrix. _HasCustomBarSpaceRatios
    /// compares against exactly these defaults.
    /// </summary>
    private double _BarRatio1 = 1.0;
    private double _BarRatio2 = 2.0;
    private double _BarRatio3 = 3.0;
    private double _BarRatio4 = 4.0;
    /// <summary>
    /// Space counterparts of the bar ratios. They apply only to spaces between the first and last
    /// bar, because quiet-zone spaces keep their raw length in _RunUnits.
    /// </summary>
    private double _SpaceRatio1 = 1.0;
    private double _SpaceRatio2 = 2.0;
    private double _SpaceRatio3 = 3.0;
    private double _SpaceRatio4 = 4.0;
    /// <summary>
    /// Replaces the width of a space run that _IsInterCharacterGapRun detects as a gap between
    /// characters. This only happens for CODABAR and CODE_39.
    /// </summary>
    private double _InterCharacterSpacingRatio = 1.0;

    /// <summary>
    /// New instances encode CODE_128 and take the first installed font from a fixed candidate list,
    /// or an empty path if none exists.
    /// </summary>
    public BarCode()
    {
        _Format = BarcodeFormat.CODE_128;

        // Default proportional font path on Windows
        FontPath = GetDefaultSystemFontPath();
    }

    [SerializeMember]
    public bool InnerFillUsesBoundaryDistance
    {
        get => _InnerFillUsesBoundaryDistance;
        // SaveUndo runs before the assignment, while the property still holds its old value.
        // Invalidate then forces the shape to rebuild with the new mode.
        set
        {
            if (_InnerFillUsesBoundaryDistance != value)
            {
                SaveUndo(nameof(InnerFillUsesBoundaryDistance));
                _InnerFillUsesBoundaryDistance = value;
                Invalidate();
                RaisePropertyChanged(nameof(InnerFillUsesBoundaryDistance));
            }
        }
    }

    [SerializeMember]
    public double InnerFillBoundaryDistance
    {
        get => _InnerFillBoundaryDistance;
        set
        {
            if (_InnerFillBoundaryDistance != value)
            {
                SaveUndo(nameof(InnerFillBoundaryDistance));
                _InnerFillBoundaryDistance = value;
                Invalidate();
                RaisePropertyChanged(nameof(InnerFillBoundaryDistance));
            }
        }
    }

    /// <summary>
    /// Inner fill is active only when it is enabled, the spacing is finite and positive, and the
    /// parameter of the chosen mode is valid. Example: enabled, spacing 0.1, boundary mode with
    /// distance 0 gives true. Spot mode with diameter 0 gives false, because the spot diameter must
    /// be strictly positive.
    /// </summary>
    private bool _UsesInnerFill => InnerFillEnabled && double.IsFinite(InnerFillSpacing) && InnerFillSpacing > 0 && (InnerFillUsesBoundaryDistance
        ? double.IsFinite(InnerFillBoundaryDistance) && InnerFillBoundaryDistance >= 0
        : double.IsFinite(LaserSpotDiameter) && LaserSpotDiameter > 0);

    /// <summary>
    /// Builds the polyline paths of boundary-distance fill. Without Invert, each bar is shrunk by
    /// the distance and filled on its own. With Invert, the quiet-zone frame is shrunk and every
    /// bar, grown by the same distance, becomes a hole that lines are cut around. The result is
    /// used both for OCCT geometry and directly as marking tracks.
    /// </summary>
    private List<List<Pnt2d>> _BuildBoundaryFillPaths(CodeMatrix matrix)
    {
        // With no engraving settings the fill defaults to vertical lines in ParallelNoConnect
        // style.
        bool horizontal = Engraving?.BarCodeHorizontalEngraving ?? false;
        var style = Engraving?.BarCodeLineFillMode ?? HatchStyle.ParallelNoConnect;
        double distance = InnerFillBoundaryDistance;
        double spacing = InnerFillSpacing;
        // Bars come from the source matrix regardless of Invert. They are either the areas to fill
        // or the holes to avoid.
        var holes = _InverseSourceBars(matrix);
        var result = new List<List<Pnt2d>>();

        // Called with the coordinate along the line first and the line's position second.
        // Horizontal mode yields (along, position), giving lines of constant Y. Vertical mode
        // yields (position, along), giving lines of constant X.
        Pnt2d PointAt(double along, double across)
            => horizontal ? new Pnt2d(along, across) : new Pnt2d(across, along);

        // Fills one axis-aligned rectangle with parallel lines spaced by `spacing`, cutting each
        // line where it crosses a hole. Paths go to `result`. In Bow style, consecutive segments
        // are chained into one path when the connecting jump is clear.
        void FillRectangle(double left, double bottom, double right, double top, List<(double Left, double Bottom, double Right, double Top)> holes)
        {
            // A Bow jump is allowed only if both points share the line-direction coordinate, so
            // the jump runs straight across to the next line, and that straight jump does not pass
            // through any hole interior.
            bool CanDrawBoundaryJumpStraight(Pnt2d p, Pnt2d q)
            {
                if (horizontal ? Math.Abs(p.X - q.X) > 1e-8 : Math.Abs(p.Y - q.Y) > 1e-8) return false;
                foreach (var hole in holes)
                {
                    // The 1e-9 tolerances make the hole test strict, so a jump that runs exactly
                    // along a hole edge still counts as clear.
                    if (horizontal && p.X > hole.Left + 1e-9 && p.X < hole.Right - 1e-9
                        && Math.Max(p.Y, q.Y) > hole.Bottom + 1e-9
                        && Math.Min(p.Y, q.Y) < hole.Top - 1e-9)
                        return false;
                    if (!horizontal && p.Y > hole.Bottom + 1e-9 && p.Y < hole.Top - 1e-9
                        && Math.Max(p.X, q.X) > hole.Left + 1e-9
                        && Math.Min(p.X, q.X) < hole.Right - 1e-9)
                        return false;
                }
                return true;
            }

            // A rectangle inverted by the inset, for example a frame smaller than twice the
            // distance, produces no lines at all.
            if (right < left || top < bottom) return;
            double along0 = horizontal ? bottom : left;
            double along1 = horizontal ? top : right;
            double across0 = horizontal ? left : bottom;
            double across1 = horizontal ? right : top;
            // Example: an extent of 0.35 with spacing 0.1 gives lineCount 3, which means four
            // lines. The 1e-9 keeps exact multiples such as 0.3/0.1 from rounding down. An extent
            // of 0 still gives one line. `checked` throws instead of wrapping when the count
            // overflows an int.
            int lineCount = checked((int)Math.Floor((along1 - along0) / spacing + 1e-9));
            // Centres the lines in the extent. With extent 0.35 and three gaps of 0.1, the first
            // line sits 0.025 in and the last 0.025 before the far edge.
            double firstAlong = (along0 + along1 - lineCount * spacing) / 2;
            List<Pnt2d>? currentWithHoles = null;
            for (int i = 0; i <= lineCount; i++)
            {
                double along = firstAlong + i * spacing;
                // Each line starts as one full segment, and every hole it passes through splits it
                // further.
                var segments = new List<(double Start, double End)> { (across0, across1) };
                foreach (var hole in holes)
                {
                    double holeAlongStart = horizontal ? hole.Bottom : hole.Left;
                    double holeAlongEnd = horizontal ? hole.Top : hole.Right;
                    // A line exactly on a hole's edge, or outside the hole's span, is not cut by
                    // that hole.
                    if (along <= holeAlongStart + 1e-9 || along >= holeAlongEnd - 1e-9) continue;

                    double holeAcrossStart = horizontal ? hole.Left : hole.Bottom;
                    double holeAcrossEnd = horizontal ? hole.Right : hole.Top;
                    var updated = new List<(double Start, double End)>();
                    foreach (var segment in segments)
                    {
                        // A segment that misses the hole is kept whole. An overlapped segment
                        // keeps only the parts outside the hole. Example: segment (0,10) and hole
                        // 3..5 give (0,3) and (5,10). Slivers of 1e-9 or less are dropped.
                        if (holeAcrossEnd <= segment.Start || holeAcrossStart >= segment.End)
                        {
                            updated.Add(segment);
                            continue;
                        }
                        if (holeAcrossStart > segment.Start + 1e-9)
                            updated.Add((segment.Start, holeAcrossStart));
                        if (holeAcrossEnd < segment.End - 1e-9)
                            updated.Add((holeAcrossEnd, segment.End));
                    }
                    segments = updated;
                }

                // Every style except ZNoConnect runs odd lines backwards, so the end of one line
                // is near the start of the next. The segment order is reversed as well.
                bool reverse = style != HatchStyle.ZNoConnect && i % 2 != 0;
                if (reverse) segments.Reverse();
                // When a line is cut away entirely, the chain is broken so the next line cannot
                // join to a path two lines back.
                if (segments.Count == 0) currentWithHoles = null;
                foreach (var segment in segments)
                {
                    var start = PointAt(reverse ? segment.End : segment.Start, along);
                    var end = PointAt(reverse ? segment.Start : segment.End, along);
                    // Only Bow joins segments, and only when a previous path exists and the
                    // straight jump passes the hole test. Any other case starts a fresh path.
                    bool canConnect = style == HatchStyle.Bow
                        && currentWithHoles != null
                        && CanDrawBoundaryJumpStraight(currentWithHoles[^1], start);
                    if (!canConnect)
                    {
                        currentWithHoles = new List<Pnt2d> { start };
                        result.Add(currentWithHoles);
                    }
                    else if (currentWithHoles![^1].Distance(start) > 1e-9) currentWithHoles.Add(start);
                    // A segment of zero length leaves a one-point path. Callers turn these into
                    // vertices or marking points.
                    if (start.Distance(end) > 1e-9)
                        currentWithHoles!.Add(end);
                    // Outside Bow each segment is its own path, so the chain is cleared after
                    // every segment.
                    if (style != HatchStyle.Bow) currentWithHoles = null;
                }
            }
        }

        // Inverted: ink fills the frame minus the bars, kept `distance` away from both the outer
        // frame and every bar edge.
        if (Invert)
        {
            var frame = _InverseFrame(matrix);
            var clippedHoles = holes.Select(bar => (
                Left: bar.X - distance,
                Bottom: bar.Y - distance,
                Right: bar.X + bar.Width + distance,
                Top: bar.Y + bar.Height + distance)).ToList();
            FillRectangle(frame.Left + distance,
                frame.Bottom + distance,
                frame.Left + frame.Width - distance,
                frame.Bottom + frame.Height - distance,
                clippedHoles);
        }
        else
        {
            // Not inverted: each bar is filled on its own. The inset is clamped to half the bar
            // size, so a bar narrower than twice the distance collapses to its centre line instead
            // of vanishing. Example: width 0.04 with distance 0.025 gives an inset of 0.02.
            foreach (var bar in holes)
            {
                double insetX = Math.Min(distance, bar.Width / 2);
                double insetY = Math.Min(distance, bar.Height / 2);
                FillRectangle(bar.X + insetX, bar.Y + insetY, bar.X + bar.Width - insetX, bar.Y + bar.Height - insetY, new());
            }
        }

        return result;
    }

    /// <summary>
    /// Wraps the boundary paths into one compound. One-point paths become vertices and longer paths
    /// become open polygon wires. It also switches the instance into wire-cloud mode as a side
    /// effect.
    /// </summary>
    private TopoDS_Shape _BuildBoundaryFill(CodeMatrix matrix)
    {
        var paths = _BuildBoundaryFillPaths(matrix);

        var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        foreach (var path in paths)
        {
            if (path.Count == 1)
            {
                builder.Add(compound,
                    new BRepBuilderAPI_MakeVertex(new Pnt(path[0].X, path[0].Y, 0)).Vertex());
                continue;
            }
            var polygon = new BRepBuilderAPI_MakePolygon();
            foreach (var p in path) polygon.Add(new Pnt(p.X, p.Y, 0));
            // A path is added only when the polygon builder reports success.
            if (polygon.IsDone()) builder.Add(compound, polygon.Wire());
        }
        IsPointCloudMode = false;
        IsWireCloudMode = true;
        return compound;
    }

    /// <summary>
    /// Validates that the content is encodable for the given one-dimensional
    /// barcode format (length + checksum).
    /// </summary>
    public static bool CanEncodeContent(string? content, BarcodeFormat format, bool addChecksum = false)
    {
        // Null or empty content, and any format that is not one-dimensional, are rejected without
        // encoding.
        if (string.IsNullOrEmpty(content) || !_IsOneDimensionalFormat(format)) return false;
        try
        {
            // A temporary instance avoids mutating the caller's object.
            var helper = new ContentValidationProbe(format);
            // The check passes only if checksum insertion and preview encoding both succeed and
            // yield a non-empty matrix. Any exception from either step is traced and reported as
            // not encodable.
            var encoded = helper.GetEncodedContent(content, addChecksum);
            var matrix = helper.BuildPreviewMatrix(encoded);
            return matrix.GetLength(0) > 0 && matrix.GetLength(1) > 0;
        }
        catch (Exception ex)
        {
            Trace.TraceInformation("Barcode content validation ({0}): {1}", format, ex);
            return false;
        }
    }

    /// <summary>
    /// Returns the text printed under the bars. With showChecksum false this is the raw content.
    /// Otherwise it is the encoded string, so nothing is appended when addChecksum is false, except
    /// for POSTNET.
    /// </summary>
    public string GetHumanReadableContent(string? content, bool showChecksum, bool addChecksum)
    {
        content ??= "";
        if (!showChecksum)
        {
            return content;
        }

        // For POSTNET the check digit is shown even when addChecksum is false. Example: "12345"
        // sums to 15, and (10 - 15 % 10) % 10 gives 5, so "123455" is displayed. A digit sum of 20
        // gives (10 - 0) % 10 = 0.
        if (Format == BarcodeFormat.US_POSTNET && CanEncodePostNet(content))
        {
            int checksum = (10 - content.Sum(c => c - '0') % 10) % 10;
            return content + checksum.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return GetEncodedContent(content, addChecksum);
    }

    /// <summary>
    /// Turns on text generation in MakeFlatShape. It also disables direct and managed-boolean code
    /// options.
    /// </summary>
    [SerializeMember]
    public bool ShowText
    {
        get => _ShowText;
        set { 
            if (_ShowText != value) {
                SaveUndo(nameof(ShowText));
                _ShowText = value;
                Invalidate();
                RaisePropertyChanged(nameof(ShowText));
            }
        }
    }

    /// <summary>
    /// False when the template reduces the text to empty or whitespace. For example, an enabled
    /// custom display with an empty template yields "".
    /// </summary>
    internal bool HasHumanReadableMarkingText => ShowText
        && !string.IsNullOrWhiteSpace(_ApplyCustomDisplay(GetHumanReadableContent(GetEffectiveCodeContent(), ShowChecksum, AddChecksum)));

    /// <summary>
    /// Passed to GenerateRawTextCompound both for the whole string and for each character in spaced
    /// mode.
    /// </summary>
    [SerializeMember]
    public double FontSize
    {
        get => _FontSize;
        set { 
            if (_FontSize != value) {
                SaveUndo(nameof(FontSize));
                _FontSize = value;
                Invalidate();
                RaisePropertyChanged(nameof(FontSize));
            }
        }
    }

    /// <summary>
    /// Gap between the lowest point of the barcode geometry and the top of the text, applied before
    /// TextOffsetY.
    /// </summary>
    [SerializeMember]
    public double TextMargin
    {
        get => _TextMargin;
        set { 
            if (_TextMargin != value) {
                SaveUndo(nameof(TextMargin));
                _TextMargin = value;
                Invalidate();
                RaisePropertyChanged(nameof(TextMargin));
            }
        }
    }

    [SerializeMember]
    public bool AddChecksum
    {
        get => _AddChecksum;
        set { 
            if (_AddChecksum != value) {
                SaveUndo(nameof(AddChecksum));
                _AddChecksum = value;
                Invalidate();
                RaisePropertyChanged(nameof(AddChecksum));
            }
        }
    }

    [SerializeMember]
    public bool ShowChecksum
    {
        get => _ShowChecksum;
        set { 
            if (_ShowChecksum != value) {
                SaveUndo(nameof(ShowChecksum));
                _ShowChecksum = value;
                Invalidate();
                RaisePropertyChanged(nameof(ShowChecksum));
            }
        }
    }

    /// <summary>
    /// Horizontal text scale handed to the font generator, applied before any fixed-size scaling.
    /// </summary>
    [SerializeMember]
    public double TextScaleX
    {
        get => _TextScaleX;
        set { 
            if (_TextScaleX != value) {
                SaveUndo(nameof(TextScaleX));
                _TextScaleX = value;
                Invalidate();
                RaisePropertyChanged(nameof(TextScaleX));
            }
        }
    }

    /// <summary>
    /// Added after the text is centred under the barcode, so 0 means exactly centred.
    /// </summary>
    [SerializeMember]
    public double TextOffsetX
    {
        get => _TextOffsetX;
        set { 
            if (_TextOffsetX != value) {
                SaveUndo(nameof(TextOffsetX));
                _TextOffsetX = value;
                Invalidate();
                RaisePropertyChanged(nameof(TextOffsetX));
            }
        }
    }

    [SerializeMember]
    public double TextOffsetY
    {
        get => _TextOffsetY;
        set { 
            if (_TextOffsetY != value) {
                SaveUndo(nameof(TextOffsetY));
                _TextOffsetY = value;
                Invalidate();
                RaisePropertyChanged(nameof(TextOffsetY));
            }
        }
    }

    /// <summary>
    /// Values above 0.0001 switch to per-character layout for strings of two or more characters.
    /// Smaller values render the string in one call.
    /// </summary>
    [SerializeMember]
    public double TextCharSpacing
    {
        get => _TextCharSpacing;
        set { 
            if (_TextCharSpacing != value) {
                SaveUndo(nameof(TextCharSpacing));
                _TextCharSpacing = value;
                Invalidate();
                RaisePropertyChanged(nameof(TextCharSpacing));
            }
        }
    }

    /// <summary>
    /// Fixed size applies only when both target sizes and the measured text size exceed 0.0001. It
    /// stretches width and height independently.
    /// </summary>
    [SerializeMember]
    public bool TextFixedSizeEnabled
    {
        get => _TextFixedSizeEnabled;
        set { 
            if (_TextFixedSizeEnabled != value) {
                SaveUndo(nameof(TextFixedSizeEnabled));
                _TextFixedSizeEnabled = value;
                Invalidate();
                RaisePropertyChanged(nameof(TextFixedSizeEnabled));
            }
        }
    }

    [SerializeMember]
    public double TextFixedWidth
    {
        get => _TextFixedWidth;
        set { 
            if (_TextFixedWidth != value) {
                SaveUndo(nameof(TextFixedWidth));
                _TextFixedWidth = value;
                Invalidate();
                RaisePropertyChanged(nameof(TextFixedWidth));
            }
        }
    }

    [SerializeMember]
    public double TextFixedHeight
    {
        get => _TextFixedHeight;
        set { 
            if (_TextFixedHeight != value) {
                SaveUndo(nameof(TextFixedHeight));
                _TextFixedHeight = value;
                Invalidate();
                RaisePropertyChanged(nameof(TextFixedHeight));
            }
        }
    }

    /// <summary>
    /// When enabled, the text passes through _ApplyCustomDisplay. An empty template then suppresses
    /// the text.
    /// </summary>
    [SerializeMember]
    public bool CustomDisplayEnabled
    {
        get => _CustomDisplayEnabled;
        set { 
            if (_CustomDisplayEnabled != value) {
                SaveUndo(nameof(CustomDisplayEnabled));
                _CustomDisplayEnabled = value;
                Invalidate();
                RaisePropertyChanged(nameof(CustomDisplayEnabled));
            }
        }
    }

    [SerializeMember]
    public string CustomDisplayTemplate
    {
        get => _CustomDisplayTemplate ?? "";
        set { 
            if (_CustomDisplayTemplate != value) {
                SaveUndo(nameof(CustomDisplayTemplate));
                _CustomDisplayTemplate = value;
                Invalidate();
                RaisePropertyChanged(nameof(CustomDisplayTemplate));
            }
        }
    }

    [SerializeMember]
    public bool InnerFillEnabled
    {
        get => _InnerFillEnabled;
        set { 
            if (_InnerFillEnabled != value) {
                SaveUndo(nameof(InnerFillEnabled));
                _InnerFillEnabled = value;
                Invalidate();
                RaisePropertyChanged(nameof(InnerFillEnabled));
            }
        }
    }

    [SerializeMember]
    public double LaserSpotDiameter
    {
        get => _LaserSpotDiameter;
        set { 
            if (_LaserSpotDiameter != value) {
                SaveUndo(nameof(LaserSpotDiameter));
                _LaserSpotDiameter = value;
                Invalidate();
                RaisePropertyChanged(nameof(LaserSpotDiameter));
            }
        }
    }

    [SerializeMember]
    public double InnerFillSpacing
    {
        get => _InnerFillSpacing;
        set { 
            if (_InnerFillSpacing != value) {
                SaveUndo(nameof(InnerFillSpacing));
                _InnerFillSpacing = value;
                Invalidate();
                RaisePropertyChanged(nameof(InnerFillSpacing));
            }
        }
    }

    /// <summary>
    /// Pen index forwarded with the positioned text to CaptureOutlineDisplayText.
    /// </summary>
    [SerializeMember]
    public int TextPenIndex
    {
        get => _TextPenIndex;
        set { 
            if (_TextPenIndex != value) {
                SaveUndo(nameof(TextPenIndex));
                _TextPenIndex = value;
                Invalidate();
                RaisePropertyChanged(nameof(TextPenIndex));
            }
        }
    }

    [SerializeMember]
    public double QuietZoneCenterRatio
    {
        get => _QuietZoneCenterRatio;
        set
        {
            if (Math.Abs(_QuietZoneCenterRatio - 10.0) > 1e-9)
            {
                SaveUndo(nameof(QuietZoneCenterRatio));
                _QuietZoneCenterRatio = 10.0;
                Invalidate();
                RaisePropertyChanged(nameof(QuietZoneCenterRatio));
            }
        }
    }

    [SerializeMember]
    public double BarRatio1
    {
        get => _BarRatio1;
        set
        {
            if (_BarRatio1 != value)
            {
                SaveUndo(nameof(BarRatio1));
                // Clamped to 0.001 so a run never gets zero or negative width and row units stay
                // positive.
                _BarRatio1 = Math.Max(0.001, value);
                Invalidate();
                RaisePropertyChanged(nameof(BarRatio1));
            }
        }
    }

    [SerializeMember]
    public double BarRatio2
    {
        get => _BarRatio2;
        set
        {
            if (_BarRatio2 != value)
            {
                SaveUndo(nameof(BarRatio2));
                _BarRatio2 = Math.Max(0.001, value);
                Invalidate();
                RaisePropertyChanged(nameof(BarRatio2));
            }
        }
    }

    [SerializeMember]
    public double BarRatio3
    {
        get => _BarRatio3;
        set
        {
            if (_BarRatio3 != value)
            {
                SaveUndo(nameof(BarRatio3));
                _BarRatio3 = Math.Max(0.001, value);
                Invalidate();
                RaisePropertyChanged(nameof(BarRatio3));
            }
        }
    }

    [SerializeMember]
    public double BarRatio4
    {
        get => _BarRatio4;
        set
        {
            if (_BarRatio4 != value)
            {
                SaveUndo(nameof(BarRatio4));
                _BarRatio4 = Math.Max(0.001, value);
                Invalidate();
                RaisePropertyChanged(nameof(BarRatio4));
            }
        }
    }

    [SerializeMember]
    public double SpaceRatio1
    {
        get => _SpaceRatio1;
        set
        {
            if (_SpaceRatio1 != value)
            {
                SaveUndo(nameof(SpaceRatio1));
                _SpaceRatio1 = Math.Max(0.001, value);
                Invalidate();
                RaisePropertyChanged(nameof(SpaceRatio1));
            }
        }
    }

    [SerializeMember]
    public double SpaceRatio2
    {
        get => _SpaceRatio2;
        set
        {
            if (_SpaceRatio2 != value)
            {
                SaveUndo(nameof(SpaceRatio2));
                _SpaceRatio2 = Math.Max(0.001, value);
                Invalidate();
                RaisePropertyChanged(nameof(SpaceRatio2));
            }
        }
    }

    [SerializeMember]
    public double SpaceRatio3
    {
        get => _SpaceRatio3;
        set
        {
            if (_SpaceRatio3 != value)
            {
                SaveUndo(nameof(SpaceRatio3));
                _SpaceRatio3 = Math.Max(0.001, value);
                Invalidate();
                RaisePropertyChanged(nameof(SpaceRatio3));
            }
        }
    }

    [SerializeMember]
    public double SpaceRatio4
    {
        get => _SpaceRatio4;
        set
        {
            if (_SpaceRatio4 != value)
            {
                SaveUndo(nameof(SpaceRatio4));
                _SpaceRatio4 = Math.Max(0.001, value);
                Invalidate();
                RaisePropertyChanged(nameof(SpaceRatio4));
            }
        }
    }

    [SerializeMember]
    public double InterCharacterSpacingRatio
    {
        get => _InterCharacterSpacingRatio;
        set
        {
            if (_InterCharacterSpacingRatio != value)
            {
                SaveUndo(nameof(InterCharacterSpacingRatio));
                // May be 0, in which case the detected inter-character gaps get no width and the
                // neighbouring bars touch.
                _InterCharacterSpacingRatio = Math.Max(0.0, value);
                Invalidate();
                RaisePropertyChanged(nameof(InterCharacterSpacingRatio));
            }
        }
    }

    /// <summary>
    /// Assigns the backing fields directly, so creation records no undo entry and raises no
    /// notifications.
    /// </summary>
    public static BarCode Create(string content, double width, double height)
    {
        return new BarCode
        {
            _Content = content,
            _Width = width,
            _Height = height,
        };
    }

    /// <summary>
    /// Direct code options are offered only without text, and only when the marking check below
    /// passes.
    /// </summary>
    protected override bool SupportsDirectCodeOptions => !ShowText && SupportsDirectMarkingCodeOptions;
    protected override bool HasSpecializedOutlineDisplayFill => _UsesInnerFill;
    /// <summary>
    /// Matrix codes use the shared outlines. One-dimensional codes use the run-based outlines,
    /// drawn row by row only with inner fill, default ratios and no inversion, matching
    /// _BuildBarsWithInnerFillIncludingRows.
    /// </summary>
    protected override List<Pnt2d[]>? BuildOutlineDisplayModules(DirectCodeMatrixInfo info)
        => info.IsTwoDimensional
            ? base.BuildOutlineDisplayModules(info)
            : _BuildSpecializedMarkingOutlines(info.Matrix, _UsesInnerFill && !_HasCustomBarSpaceRatios() && !Invert);

    /// <summary>
    /// Matrix codes always qualify. One-dimensional codes qualify only in the plain case: not
    /// inverted, no inner fill, default ratios and PointCloud engraving, which is assumed when no
    /// engraving settings exist.
    /// </summary>
    protected override bool SupportsDirectMarkingCodeOptions
    {
        get
        {
            if (!_IsOneDimensionalFormat(Format))
            {
                return true;
            }

            bool usesInnerFill = _UsesInnerFill;
            return !Invert
                && !usesInnerFill
                && !_HasCustomBarSpaceRatios()
                && (Engraving?.EngravingStyle ?? QREngravingStyle.PointCloud) == QREngravingStyle.PointCloud;
        }
    }

    /// <summary>
    /// Never with text. One-dimensional codes qualify when inverted, POSTNET, or using default
    /// ratios. Matrix codes qualify unless drawn as points.
    /// </summary>
    protected override bool SupportsManagedBooleanCodeOptions
    {
        get
        {
            if (ShowText)
            {
                return false;
            }
            return _IsOneDimensionalFormat(Format)
                ? Invert || Format == BarcodeFormat.US_POSTNET || !_HasCustomBarSpaceRatios()
                : DataMatrixDrawMode != DataMatrixDrawMode.Point;
        }
    }

    /// <summary>
    /// Builds marking parts for one-dimensional codes. It encodes the matrix as MakeFlatShape does,
    /// picks the same builder, converts the result to 2D tracks and points, and orders copies per
    /// fill slot around the module outline. It returns false only for matrix codes or an empty
    /// matrix, and throws when no geometry results.
    /// </summary>
    private protected override bool TryGetSpecializedMarkingParts(out List<MarkingPart>? parts)
    {
        parts = null;
        if (!_IsOneDimensionalFormat(Format)) return false;

        string barcodeContent = GetEncodedContent(GetEffectiveCodeContent());
        // With Invert, the left and right quiet-zone ratios are converted to whole modules and
        // passed to the encoder. Zeros fill the other two positions, because the vertical zones
        // are handled later by offset and frame.
        var matrix = Invert
            ? EncodeToMatrix(barcodeContent, Format, 0,
                _RatioToModules(QuietZoneRightRatio), 0, _RatioToModules(QuietZoneLeftRatio))
            : EncodeToMatrix(barcodeContent, Format, 0);
        if (matrix.Width <= 0 || matrix.Height <= 0) return false;

        // When there are no fill slots, the quiet-zone frame is built into the shape itself; with
        // slots it is left out of the ink.
        var slots = CreateMarkingFillSlots();
        bool useInnerFill = _UsesInnerFill;
        bool useCustomRatios = _HasCustomBarSpaceRatios();
        // Same priority as MakeFlatShape: boundary fill, then POSTNET, then inverted, then inner
        // fill with custom ratios, row-aware inner fill, custom ratios, and finally the shared
        // builder. The two orders must stay in step, or marking and preview diverge.
        var shape = useInnerFill && InnerFillUsesBoundaryDistance
            ? _BuildBoundaryFill(matrix)
            : Format == BarcodeFormat.US_POSTNET
            ? _BuildPostNetInk(matrix, useInnerFill, slots.Count == 0)
            : Invert
            ? _BuildBarsWithCustomRatios(matrix, useInnerFill, slots.Count == 0)
            : useInnerFill && useCustomRatios
                ? _BuildBarsWithCustomRatios(matrix, true, true)
                : useInnerFill
                    ? _BuildBarsWithInnerFillIncludingRows(matrix)
                    : useCustomRatios
                        ? _BuildBarsWithCustomRatios(matrix, false, true)
                        : BuildBarcodeShape(matrix, false);
        if (shape is null) throw new InvalidDataException("The specialized barcode produced no module geometry.");
        // Shifts inverted geometry by half the difference of the bottom and top quiet zones,
        // matching the flat shape.
        if (Invert) shape = _ApplyVerticalQuietZoneOffset(shape, matrix);

        var outlineTracks = new List<Pnt2d[]>();
        var outlinePoints = new List<Pnt2d>();
        // Boundary fill rebuilds its tracks from the paths rather than from the OCCT shape, which
        // keeps the path point order. The y offset repeats _ApplyVerticalQuietZoneOffset. Example:
        // narrow width 0.2, bottom ratio 10 and top ratio 4 give 0.2 × 6 / 2 = 0.6.
        if (useInnerFill && InnerFillUsesBoundaryDistance)
        {
            double yOffset = Invert
                ? Math.Abs(_GetNarrowWidth(matrix)) * (Math.Max(0, QuietZoneBottomRatio)
                    - Math.Max(0, QuietZoneTopRatio)) / 2
                : 0;
            foreach (var path in _BuildBoundaryFillPaths(matrix))
            {
                var track = new Pnt2d[path.Count];
                for (int i = 0; i < path.Count; i++) track[i] = new Pnt2d(path[i].X, path[i].Y + yOffset);
                if (track.Length == 1) outlinePoints.Add(track[0]);
                else if (track.Length > 1) outlineTracks.Add(track);
            }
        }
        else
        {
            // All other shapes are flattened to tracks. One-point tracks become marking points and
            // longer tracks become polylines.
            var tracks = new SketchConverter().ConvertShapeToTracks(shape, Trsf.Identity);
            foreach (var track in tracks)
            {
                if (track.Points.Count == 1) outlinePoints.Add(new Pnt2d(track.Points[0].X, track.Points[0].Y));
                else if (track.Points.Count > 1)
                {
                    var points = new Pnt2d[track.Points.Count];
                    for (int i = 0; i < points.Length; i++) points[i] = new Pnt2d(track.Points[i].X, track.Points[i].Y);
                    outlineTracks.Add(points);
                }
            }
        }
        if (outlineTracks.Count == 0 && outlinePoints.Count == 0)
            throw new InvalidDataException("The specialized barcode produced no module tracks.");

        // Module outline rectangles are built only when fill slots exist. Otherwise the ink tracks
        // themselves act as the outline.
        var modulePoints = slots.Count > 0
            ? _BuildSpecializedMarkingOutlines(matrix, useInnerFill && !useCustomRatios && !Invert)
            : new List<Pnt2d[]>();
        // The fill carrier holds the ink tracks, the module outlines and the points. It is passed
        // to TransformMarkingParts alongside the parts.
        var moduleInk = new List<Pnt2d[]>(outlineTracks);
        moduleInk.AddRange(modulePoints);
        var fillCarrier = new MarkingPart(null, moduleInk, outlinePoints);
        parts = new List<MarkingPart>(slots.Count + 1);
        // Empty when outlining is disabled. Missing engraving settings count as enabled.
        var modulesOutline = new MarkingPart(null,
            Engraving?.IsOutlineEnabled ?? true ? modulePoints : new List<Pnt2d[]>(),
            new List<Pnt2d>());
        // Without slots, a disabled outline leaves `parts` empty, yet the method still returns
        // true.
        if (slots.Count == 0)
        {
            if (Engraving?.IsOutlineEnabled ?? true)
                parts.Add(new MarkingPart(null, outlineTracks, outlinePoints));
        }
        else
        {
            // Exactly one of the two outline adds runs. An explicit false puts the outline first,
            // while null or true puts it after the fill parts.
            if (Engraving?.FillBeforeOutline == false) parts.Add(modulesOutline);
            foreach (var slot in slots)
            {
                // Each slot gets its own cloned arrays, so no two parts share a point array.
                var copiedTracks = new List<Pnt2d[]>(outlineTracks.Count);
                foreach (var track in outlineTracks) copiedTracks.Add((Pnt2d[])track.Clone());
                parts.Add(new MarkingPart(slot, copiedTracks, new List<Pnt2d>(outlinePoints)));
            }
            if (Engraving?.FillBeforeOutline ?? true) parts.Add(modulesOutline);
        }
        TransformMarkingParts(parts, new DirectCodeMatrixInfo(matrix, false, Invert), fillCarrier);
        return true;
    }

    /// <summary>
    /// Straight outline contours for one-dimensional barcodes. Inverted formats
    /// use exact quiet-zone apertures.
    /// </summary>
    private List<Pnt2d[]> _BuildSpecializedMarkingOutlines(CodeMatrix matrix, bool includeRows)
    {
        if (Invert) return _InverseContours(matrix, true);

        if (Format == BarcodeFormat.US_POSTNET)
            return _PostNetContours(matrix, true);

        var outlines = new List<Pnt2d[]>();
        void AddRectangle(double x, double y, double width, double rectangleHeight)
        {
            outlines.Add(new[]
            {
                new Pnt2d(x, y), new Pnt2d(x + width, y),
                new Pnt2d(x + width, y + rectangleHeight), new Pnt2d(x, y + rectangleHeight),
                new Pnt2d(x, y)
            });
        }

        int rows = includeRows ? matrix.Height : 1;
        double rowHeight = _Height / rows;
        double innerOffset = Invert && _GetNarrowWidth(matrix) > 0
            ? _GetNarrowWidth(matrix) * (Math.Max(0, QuietZoneBottomRatio)
                - Math.Max(0, QuietZoneTopRatio)) / 2
            : 0;
        for (int y = 0; y < rows; y++)
        {
            // Example: a row of 95 units at width 19 gives 0.2 per unit. With includeRows the
            // divisor is the raw matrix width, since ratios are ignored there.
            double moduleWidth = _Width / (includeRows ? matrix.Width : _GetRowUnits(matrix, y));
            double currentX = 0;
            int firstBarRunIndex = _FindFirstBarRunIndex(matrix, y);
            int lastBarRunIndex = _FindLastBarRunIndex(matrix, y);
            int x = 0;
            int runIndex = 0;
            while (x < matrix.Width)
            {
                bool bar = matrix[x, y];
                int start = x;
                while (x < matrix.Width && matrix[x, y] == bar) x++;
                // Spaces advance the cursor just like bars, so each bar keeps its scaled position
                // even though only bars emit rectangles.
                double units = includeRows ? x - start
                    : _RunUnits(x - start, bar, runIndex, firstBarRunIndex, lastBarRunIndex);
                // Row 0 is the top row: it occupies the band from _Height - rowHeight up to
                // _Height.
                if (bar) AddRectangle(currentX * moduleWidth, _Height - (y + 1) * rowHeight + innerOffset,
                    units * moduleWidth, rowHeight);
                currentX += units;
                runIndex++;
            }
        }
        if (Invert)
        {
            double topGap = _GetNarrowWidth(matrix) * Math.Max(0, QuietZoneTopRatio);
            double bottomGap = _GetNarrowWidth(matrix) * Math.Max(0, QuietZoneBottomRatio);
            AddRectangle(0, -bottomGap + innerOffset, _Width, _Height + topGap + bottomGap);
        }
        return outlines;
    }

    /// <summary>
    /// Any encoding exception, or an empty matrix, makes this report false rather than throw. The
    /// inverted flag combines Invert with the matrix black/white inversion.
    /// </summary>
    protected override bool TryCreateDirectMatrix(out DirectCodeMatrixInfo info)
    {
        info = default;
        try
        {
            var content = GetEffectiveCodeContent();
            var barcodeContent = GetEncodedContent(content);

            bool isOneDim = _IsOneDimensionalFormat(Format);
            var matrix = !isOneDim
                ? EncodeDataMatrixWithErrorLevelToMatrix(barcodeContent, Format, 0)
                // Support QuietZone parameters for 1D barcodes in direct mode using Invert scaling
                : Invert
                    ? EncodeToMatrix(barcodeContent, Format, 0,
                        _RatioToModules(QuietZoneRightRatio), 0, _RatioToModules(QuietZoneLeftRatio))
                    : EncodeToMatrix(barcodeContent, Format, 0);
            if (matrix.Width <= 0 || matrix.Height <= 0) return false;

            info = new DirectCodeMatrixInfo(matrix, !isOneDim,
                Invert || DataMatrixBlackWhiteInvert);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Probes a fixed list of Windows font files in order and returns the first that exists, or an
    /// empty string if none is found.
    /// </summary>
    private static string GetDefaultSystemFontPath()
    {
        string[] paths = new[]
        {
            @"C:\Windows\Fonts\msyh.ttc", // Microsoft YaHei
            @"C:\Windows\Fonts\arial.ttf", // Arial
            @"C:\Windows\Fonts\simsun.ttc", // SimSun
            @"C:\Windows\Fonts\segoeui.ttf" // Segoe UI
        };
        foreach (var p in paths)
        {
            if (System.IO.File.Exists(p))
            {
                return p;
            }
        }
        return "";
    }

    /// <summary>
    /// Builds the flat shape. It encodes the matrix, builds bar or module geometry for the current
    /// mode, applies the vertical quiet-zone offset for inverted one-dimensional codes, and, if
    /// ShowText is set, adds positioned and hatched text. A text failure still returns true with
    /// only the barcode.
    /// </summary>
    protected override bool MakeFlatShape(out TopoDS_Shape flatShape)
    {
        flatShape = null;
        string content = GetEffectiveCodeContent();
        // The checksum step runs before the try below, so an exception from a checksum helper
        // leaves this method instead of producing false.
        string barcodeContent = GetEncodedContent(content);

        bool isOneDim = _IsOneDimensionalFormat(Format);
        CodeMatrix matrix;
        try
        {
            if (!isOneDim)
            {
                matrix = EncodeDataMatrixWithErrorLevelToMatrix(barcodeContent, Format, 0);
            }
            else
            {
                matrix = Invert
                    ? EncodeToMatrix(barcodeContent, Format, 0,
                        _RatioToModules(QuietZoneRightRatio), 0, _RatioToModules(QuietZoneLeftRatio))
                    : EncodeToMatrix(barcodeContent, Format, 0);
            }
        }
        catch
        {
            return false;
        }

        if (matrix.Width == 0 || matrix.Height == 0) return false;
        // Registers the matrix for outline display before any geometry exists. Text captured later
        // goes through CaptureOutlineDisplayText.
        BeginOutlineDisplaySource(new DirectCodeMatrixInfo(matrix, !isOneDim, Invert || DataMatrixBlackWhiteInvert));
        TopoDS_Shape barcodeShape;

        bool useInnerFill = _UsesInnerFill;
        if (!isOneDim)
        {
            // Matrix codes are inverted by either flag. Each draw mode has its own module builder,
            // and any unlisted mode uses merged rectangles.
            bool dataMatrixInvert = Invert || DataMatrixBlackWhiteInvert;
            if (DataMatrixDrawMode == DataMatrixDrawMode.Circle)
            {
                barcodeShape = BuildDataMatrixCircleModules(matrix, dataMatrixInvert, DataMatrixDotMultiplier);
            }
            else if (DataMatrixDrawMode == DataMatrixDrawMode.Rectangle)
            {
                barcodeShape = BuildDataMatrixRectangleModules(matrix, dataMatrixInvert, DataMatrixDotMultiplier);
            }
            else if (DataMatrixDrawMode == DataMatrixDrawMode.Point)
            {
                barcodeShape = BuildDataMatrixPointModules(matrix, dataMatrixInvert, DataMatrixDotMultiplier);
            }
            else
            {
                barcodeShape = BuildMergedDataMatrixRectangleModules(matrix, dataMatrixInvert);
            }

            // Inverted matrix: add the quiet-zone frame around the code, as
            // points for point mode and as a closed rectangle otherwise.
            if (Invert && barcodeShape != null && matrix.Width > 0 && matrix.Height > 0)
            {
                // Module size comes from the absolute code size, and each quiet zone is its ratio
                // times that size. Example: width 10 over 20 modules gives 0.5, so a left ratio of
                // 2 leaves a gap of 1.0.
                double moduleW = Math.Abs(_Width) / matrix.Width;
                double moduleH = Math.Abs(_Height) / matrix.Height;
                double topGap = moduleH * Math.Max(0, QuietZoneTopRatio);
                double bottomGap = moduleH * Math.Max(0, QuietZoneBottomRatio);
                double leftGap = moduleW * Math.Max(0, QuietZoneLeftRatio);
                double rightGap = moduleW * Math.Max(0, QuietZoneRightRatio);

                var builder = new BRep_Builder();
                var compound = new TopoDS_Compound();
                builder.MakeCompound(compound);
                builder.Add(compound, barcodeShape);
                // Point mode draws the frame as vertices spaced at 0.3 of the smaller module size.
                // The horizontal rows include both corners. The half-step slack lets rounding in
                // the repeated additions keep the last column, and the vertical loop skips the
                // corner rows already drawn.
                if (DataMatrixDrawMode == DataMatrixDrawMode.Point)
                {
                    double step = Math.Min(moduleW, moduleH) * 0.3;
                    for (double x = -leftGap; x <= _Width + rightGap + step * 0.5; x += step)
                    {
                        var vBottom = new TopoDS_Vertex();
                        builder.MakeVertex(vBottom, new Pnt(x, -bottomGap, 0), 1e-7);
                        builder.Add(compound, vBottom);
                        var vTop = new TopoDS_Vertex();
                        builder.MakeVertex(vTop, new Pnt(x, _Height + topGap, 0), 1e-7);
                        builder.Add(compound, vTop);
                    }
                    for (double y = -bottomGap + step; y < _Height + topGap; y += step)
                    {
                        var vLeft = new TopoDS_Vertex();
                        builder.MakeVertex(vLeft, new Pnt(-leftGap, y, 0), 1e-7);
                        builder.Add(compound, vLeft);
                        var vRight = new TopoDS_Vertex();
                        builder.MakeVertex(vRight, new Pnt(_Width + rightGap, y, 0), 1e-7);
                        builder.Add(compound, vRight);
                    }
                }
                else
                {
                    // Other draw modes get one closed rectangular wire around code and quiet
                    // zones.
                    var polygon = new BRepBuilderAPI_MakePolygon();
                    polygon.Add(new Pnt(-leftGap, -bottomGap, 0));
                    polygon.Add(new Pnt(_Width + rightGap, -bottomGap, 0));
                    polygon.Add(new Pnt(_Width + rightGap, _Height + topGap, 0));
                    polygon.Add(new Pnt(-leftGap, _Height + topGap, 0));
                    polygon.Close();
                    if (polygon.IsDone()) builder.Add(compound, polygon.Wire());
                }
                barcodeShape = compound;
            }
        }
        else if (useInnerFill && InnerFillUsesBoundaryDistance)
        {
            // One-dimensional branches follow the same priority as TryGetSpecializedMarkingParts,
            // but always build the quiet-zone frame.
            barcodeShape = _BuildBoundaryFill(matrix);
        }
        else if (Format == BarcodeFormat.US_POSTNET)
        {
            barcodeShape = _BuildPostNetInk(matrix, useInnerFill);
        }
        else if (Invert)
        {
            barcodeShape = _BuildBarsWithCustomRatios(matrix, useInnerFill);
        }
        else if (useInnerFill && _HasCustomBarSpaceRatios())
        {
            barcodeShape = _BuildBarsWithCustomRatios(matrix, useInnerFill: true);
        }
        else if (useInnerFill)
        {
            barcodeShape = _BuildBarsWithInnerFillIncludingRows(matrix);
        }
        else if (_HasCustomBarSpaceRatios())
        {
            barcodeShape = _BuildBarsWithCustomRatios(matrix, useInnerFill: false);
        }
        else
        {
            barcodeShape = BuildBarcodeShape(matrix, false);
        }

        if (barcodeShape == null)
        {
            return false;
        }

        // Only one-dimensional inverted codes are shifted. Inverted matrix codes got their frame
        // above instead.
        if (Invert && isOneDim)
        {
            barcodeShape = _ApplyVerticalQuietZoneOffset(barcodeShape, matrix);
        }

        // Set before the text is built, so a text failure still returns the bars alone.
        flatShape = barcodeShape;

        if (ShowText)
        {
            // Starts from the raw content, not the encoded string. GetHumanReadableContent
            // re-applies the checksum choice for display.
            string humanContent = GetHumanReadableContent(content, ShowChecksum, AddChecksum);
            string finalTextContent = _ApplyCustomDisplay(humanContent);

            TopoDS_Shape textShape = null;
            try
            {
                if (TextCharSpacing > 0.0001 && finalTextContent.Length > 1)
                {
                    textShape = _BuildSpacedTextCompound(finalTextContent, TextScaleX, TextCharSpacing);
                }
                else
                {
                    textShape = GenerateRawTextCompound(FontSize, TextScaleX, finalTextContent);
                }
            }
            catch
            {
                textShape = null;
            }

            if (textShape != null)
            {
                var builder = new BRep_Builder();
                var compound = new TopoDS_Compound();
                builder.MakeCompound(compound);

                // Place the text centered below the barcode
                var barcodeBox = new Bnd_Box();
                BRepBndLib.Add(barcodeShape, barcodeBox);
                double bMinX = 0, bMinY = 0, bMinZ = 0, bMaxX = 0, bMaxY = 0, bMaxZ = 0;
                barcodeBox.Get(ref bMinX, ref bMinY, ref bMinZ, ref bMaxX, ref bMaxY, ref bMaxZ);
                double barcodeMidX = (bMinX + bMaxX) / 2;

                var textBox = new Bnd_Box();
                BRepBndLib.Add(textShape, textBox);
                double tMinX = 0, tMinY = 0, tMinZ = 0, tMaxX = 0, tMaxY = 0, tMaxZ = 0;
                textBox.Get(ref tMinX, ref tMinY, ref tMinZ, ref tMaxX, ref tMaxY, ref tMaxZ);
                double textWidth = tMaxX - tMinX;
                double textHeight = tMaxY - tMinY;

                // If fixed size is requested, calculate a ratio and apply
                if (TextFixedSizeEnabled && TextFixedWidth > 0.0001 && TextFixedHeight > 0.0001 && textWidth > 0.0001 && textHeight > 0.0001)
                {
                    double ratioX = TextFixedWidth / textWidth;
                    double ratioY = TextFixedHeight / textHeight;

                    // gp_GTrsf indices are 1-based (row, column). Column 4 is the translation
                    // part, left at zero here.
                    var gTrsf = new gp_GTrsf();
                    gTrsf.SetValue(1, 1, ratioX);
                    gTrsf.SetValue(1, 2, 0);
                    gTrsf.SetValue(1, 3, 0);
                    gTrsf.SetValue(1, 4, 0);

                    gTrsf.SetValue(2, 1, 0);
                    gTrsf.SetValue(2, 2, ratioY);
                    gTrsf.SetValue(2, 3, 0);
                    gTrsf.SetValue(2, 4, 0);

                    gTrsf.SetValue(3, 1, 0);
                    gTrsf.SetValue(3, 2, 0);
                    gTrsf.SetValue(3, 3, 1);
                    gTrsf.SetValue(3, 4, 0);

                    var gTrans = new BRepBuilderAPI_GTransform(textShape, gTrsf, true);
                    if (gTrans.IsDone())
                    {
                        textShape = gTrans.Shape();
                        // recompute bounding box after transform
                        textBox = new Bnd_Box();
                        BRepBndLib.Add(textShape, textBox);
                        textBox.Get(ref tMinX, ref tMinY, ref tMinZ, ref tMaxX, ref tMaxY, ref tMaxZ);
                        textWidth = tMaxX - tMinX;
                        textHeight = tMaxY - tMinY;
                    }
                }

                // Moves the text's centre onto the barcode's centre and its top edge TextMargin
                // below the barcode's bottom, then adds the offsets. Example: bMinY 0, margin 1
                // and text top 1.6 give translationY -2.6, so the text top lands at -1.
                double translationX = (barcodeMidX - (tMinX + textWidth / 2)) + TextOffsetX;
                double translationY = (bMinY - TextMargin - tMaxY) + TextOffsetY;

                var trsf = new Trsf();
                trsf.SetTranslation(new Vec(translationX, translationY, 0));
                TopoDS_Shape transformedText = new BRepBuilderAPI_Transform(textShape, trsf, true).Shape();
                // Outline display receives the positioned text before any hatching.
                CaptureOutlineDisplayText(transformedText, TextPenIndex);

                // Without fill the text outline is kept; otherwise the text is
                // hatched into single straight edges, falling back to the outline.
                var textCompound = new TopoDS_Compound();
                builder.MakeCompound(textCompound);
                // Fill disabled keeps the glyph outlines. Fill enabled, the default without
                // settings, replaces them with hatch segments.
                if (!(Engraving?.IsFillEnabled ?? true))
                {
                    builder.Add(textCompound, transformedText);
                }
                else
                {
                    try
                    {
                        // One Bow pass at 0 degrees with no outline margin.
                        var hatchConfig = new EngravingConfig
                        {
                            Style = HatchStyle.Bow,
                            StartAngle = 0,
                            HatchCount = 1,
                            IncrementAngle = 0,
                            OutlineMargin = 0,
                        };
                        // Each hatch segment becomes a standalone edge on a Geom_Line. Segments
                        // shorter than 1e-12 cannot give a direction and are skipped.
                        foreach (var (lineStart, lineEnd) in PreciseHatchAlgorithm.GenerateLinear(transformedText, hatchConfig))
                        {
                            double dirX = lineEnd.X - lineStart.X;
                            double dirY = lineEnd.Y - lineStart.Y;
                            double dirZ = lineEnd.Z - lineStart.Z;
                            double length = Math.Sqrt(dirX * dirX + dirY * dirY + dirZ * dirZ);
                            if (length < 1e-12) continue;

                            var line = new Geom_Line(lineStart, new Dir(dirX / length, dirY / length, dirZ / length));
                            var startVertex = new TopoDS_Vertex();
                            var endVertex = new TopoDS_Vertex();
                            builder.MakeVertex(startVertex, lineStart, 1e-7);
                            builder.MakeVertex(endVertex, lineEnd, 1e-7);
                            var edge = new TopoDS_Edge();
                            builder.MakeEdge(edge, line, 1e-7);
                            builder.Add(edge, startVertex);
                            // The line is parameterised by distance from lineStart along a unit
                            // direction, so the range 0..length ends exactly at lineEnd. The
                            // reversed end vertex marks it as the edge's last vertex.
                            endVertex.Orientation(TopAbs_Orientation.TopAbs_REVERSED);
                            builder.Add(edge, endVertex);
                            builder.Range(edge, 0, length);
                            builder.Add(textCompound, edge);
                        }
                    }
                    catch (Exception)
                    {
                        builder.Add(textCompound, transformedText);
                    }
                }

                // The text goes into the compound before the barcode, ahead of the bars in the
                // shape.
                builder.Add(compound, textCompound);
                builder.Add(compound, barcodeShape);
                flatShape = compound;
            }
        }

        return true;
    }


    private static int _RatioToModules(double ratio)
    {
        return CodeBase.RatioToModules(ratio);
    }

    /// <summary>
    /// Only the listed linear and postal formats count as one-dimensional. USERDEFINE and every
    /// other value take the matrix-code path.
    /// </summary>
    private static bool _IsOneDimensionalFormat(BarcodeFormat format)
    {
        switch (format)
        {
            case BarcodeFormat.EAN_13:
            case BarcodeFormat.EAN_8:
            case BarcodeFormat.UPC_A:
            case BarcodeFormat.CODE_39:
            case BarcodeFormat.CODE_128:
            case BarcodeFormat.CODABAR:
            case BarcodeFormat.ITF:
            case BarcodeFormat.MSI:
            case BarcodeFormat.US_POSTNET:
            case BarcodeFormat.EAN_13_PLUS_2:
            case BarcodeFormat.EAN_13_PLUS_5:
            case BarcodeFormat.EAN_8_PLUS_2:
            case BarcodeFormat.EAN_8_PLUS_5:
            case BarcodeFormat.UPC_A_PLUS_2:
            case BarcodeFormat.UPC_A_PLUS_5:
                return true;
            case BarcodeFormat.USERDEFINE:
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns a negated copy, with cells laid out row by row at index y * w + x. An empty matrix
    /// is returned unchanged.
    /// </summary>
    private static CodeMatrix _InvertMatrix(CodeMatrix source)
    {
        int w = source.Width;
        int h = source.Height;
        if (w <= 0 || h <= 0) return source;

        bool[] cells = new bool[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                cells[y * w + x] = !source[x, y];
            }
        }
        return new CodeMatrix(w, h, cells);
    }

    /// <summary>
    /// Returns the height to show in the property grid / editor. For inverted
    /// 1D barcodes this is the total outer height including the vertical quiet
    /// zones; for every other code type it is the code height unchanged.
    /// </summary>
    public double GetInteractiveCodeHeight()
    {
        if (!Invert || !_IsOneDimensionalFormat(Format))
        {
            return _Height;
        }
        double total = Math.Abs(_Height) + _GetVerticalQuietZoneSize(_Width);
        return _Height < 0 ? -total : total;
    }

    /// <summary>
    /// Inverse of <see cref="GetInteractiveCodeHeight"/>: converts a height typed
    /// by the user (total outer height for inverted 1D barcodes) back into the
    /// internal Height value. Shrinking below the quiet-zone size collapses the
    /// inner barcode to its minimum height.
    /// </summary>
    public double ConvertInteractiveHeightToCodeHeight(double interactiveHeight, double codeWidth)
    {
        if (!Invert || !_IsOneDimensionalFormat(Format))
        {
            return interactiveHeight;
        }
        double inner = Math.Abs(interactiveHeight) - _GetVerticalQuietZoneSize(codeWidth);
        if (inner < 0.001) inner = 0.001;
        return interactiveHeight < 0 ? -inner : inner;
    }

    /// <summary>
    /// Total of the top and bottom quiet zones in drawing units. It encodes the current content
    /// with horizontal quiet zones and divides the absolute width by the row units. Any encoding
    /// failure yields 0.
    /// </summary>
    private double _GetVerticalQuietZoneSize(double codeWidth)
    {
        try
        {
            var info = EncodeToMatrix(_GetFinalBarcodeContentForBounds(), Format, 0,
                _RatioToModules(QuietZoneRightRatio), 0, _RatioToModules(QuietZoneLeftRatio));
            if (info.Width <= 0 || info.Height <= 0) return 0;
            // POSTNET measures its bottom row, where the bar runs are read throughout this class.
            // Other formats use row 0.
            double quietModules = _GetRowUnits(info, Format == BarcodeFormat.US_POSTNET ? info.Height - 1 : 0);
            if (quietModules <= 0) return 0;
            return Math.Abs(codeWidth) / quietModules
                * (Math.Max(0, QuietZoneTopRatio) + Math.Max(0, QuietZoneBottomRatio));
        }
        catch
        {
            return 0;
        }
    }

    private string _GetFinalBarcodeContentForBounds()
    {
        string content = GetEffectiveCodeContent();
        return GetEncodedContent(content);
    }

    public string GetEncodedContent(string baseContent)
    {
        return GetEncodedContent(baseContent, AddChecksum);
    }
    /// <summary>
    /// Formats with fixed lengths add a check digit only at the exact length without one. Example:
    /// EAN_13 with 12 digits becomes 13 digits, while 13 digits pass through unchanged. Null is
    /// treated as empty.
    /// </summary>
    public string GetEncodedContent(string baseContent, bool addChecksum)
    {
        baseContent ??= "";
        if (!addChecksum)
        {
            return baseContent;
        }

        switch (Format)
        {
            case BarcodeFormat.CODE_39:
                return ChecksumHelper.AddCode39Checksum(baseContent);
            case BarcodeFormat.ITF:
                return ChecksumHelper.AddMod10Checksum(baseContent);
            case BarcodeFormat.CODABAR:
                return ChecksumHelper.AddCodabarChecksum(baseContent);
            case BarcodeFormat.MSI:
                return ChecksumHelper.AddMSIChecksum(baseContent);
            case BarcodeFormat.EAN_13:
                return baseContent.Length == 12 ? ChecksumHelper.AddMod10Checksum(baseContent) : baseContent;
            case BarcodeFormat.EAN_8:
                return baseContent.Length == 7 ? ChecksumHelper.AddMod10Checksum(baseContent) : baseContent;
            case BarcodeFormat.UPC_A:
                return baseContent.Length == 11 ? ChecksumHelper.AddMod10Checksum(baseContent) : baseContent;
            // Add-on formats checksum only the main part and keep the trailing supplement digits
            // as they are.
            case BarcodeFormat.EAN_13_PLUS_2:
                return _AddMod10ToMain(baseContent, 2, 12);
            case BarcodeFormat.EAN_13_PLUS_5:
                return _AddMod10ToMain(baseContent, 5, 12);
            case BarcodeFormat.EAN_8_PLUS_2:
                return _AddMod10ToMain(baseContent, 2, 7);
            case BarcodeFormat.EAN_8_PLUS_5:
                return _AddMod10ToMain(baseContent, 5, 7);
            case BarcodeFormat.UPC_A_PLUS_2:
                return _AddMod10ToMain(baseContent, 2, 11);
            case BarcodeFormat.UPC_A_PLUS_5:
                return _AddMod10ToMain(baseContent, 5, 11);
            default:
                return baseContent;
        }
    }

    /// <summary>
    /// Any ratio more than 1e-9 from its default switches to the ratio-aware builders.
    /// </summary>
    private bool _HasCustomBarSpaceRatios()
    {
        return Math.Abs(BarRatio1 - 1.0) > 1e-9
            || Math.Abs(BarRatio2 - 2.0) > 1e-9
            || Math.Abs(BarRatio3 - 3.0) > 1e-9
            || Math.Abs(BarRatio4 - 4.0) > 1e-9
            || Math.Abs(SpaceRatio1 - 1.0) > 1e-9
            || Math.Abs(SpaceRatio2 - 2.0) > 1e-9
            || Math.Abs(SpaceRatio3 - 3.0) > 1e-9
            || Math.Abs(SpaceRatio4 - 4.0) > 1e-9
            || Math.Abs(InterCharacterSpacingRatio - 1.0) > 1e-9;
    }

    /// <summary>
    /// Width in module units of one run. Checks run in order: empty runs give 0, spaces before the
    /// first bar or after the last keep their raw length, inter-character gaps take
    /// InterCharacterSpacingRatio, and runs of one to four take their ratio. Longer runs keep their
    /// length. Example: BarRatio2 = 2.5 makes a two-module bar 2.5 units wide.
    /// </summary>
    private double _RunUnits(
        int runLength,
        bool bar,
        int runIndex = -1,
        int firstBarRunIndex = -1,
        int lastBarRunIndex = -1)
    {
        if (runLength <= 0)
        {
            return 0;
        }

        // Leading and trailing spaces are quiet zones, so ratios never resize them. The default
        // index of -1 disables this check.
        if (!bar && runIndex >= 0 && ((firstBarRunIndex >= 0 && runIndex < firstBarRunIndex)
            || (lastBarRunIndex >= 0 && runIndex > lastBarRunIndex)))
        {
            return runLength;
        }

        if (_IsInterCharacterGapRun(runLength, bar, runIndex, firstBarRunIndex))
        {
            return InterCharacterSpacingRatio;
        }

        return runLength switch
        {
            1 => bar ? BarRatio1 : SpaceRatio1,
            2 => bar ? BarRatio2 : SpaceRatio2,
            3 => bar ? BarRatio3 : SpaceRatio3,
            4 => bar ? BarRatio4 : SpaceRatio4,
            _ => runLength,
        };
    }

    /// <summary>
    /// Counts runs from the first bar. A CODABAR character spans seven runs and a CODE_39 character
    /// nine, so positions 7, 15, 23… (CODABAR) or 9, 19, 29… (CODE_39) are the gaps between
    /// characters. These positions fall on spaces, since bars take the even positions.
    /// </summary>
    private bool _IsInterCharacterGapRun(int runLength, bool bar, int runIndex, int firstBarRunIndex)
    {
        if (bar || runLength <= 0 || runIndex < 0 || firstBarRunIndex < 0)
        {
            return false;
        }

        int gapPosition = runIndex - firstBarRunIndex;
        if (gapPosition < 0)
        {
            return false;
        }

        return Format switch
        {
            BarcodeFormat.CODABAR => gapPosition >= 7 && gapPosition % 8 == 7,
            BarcodeFormat.CODE_39 => gapPosition >= 9 && gapPosition % 10 == 9,
            _ => false,
        };
    }

    /// <summary>
    /// Index of the first bar run in the row, counting runs of either kind from 0, or -1 if the row
    /// has no bar. Example: cells 0 0 1 1 0 1 form runs [00][11][0][1], giving 1. Reading cell 0
    /// requires a non-empty row, which callers check.
    /// </summary>
    private int _FindFirstBarRunIndex(CodeMatrix matrix, int row)
    {
        int width = matrix.Width;
        int runIndex = 0;
        bool current = matrix[0, row];
        if (current)
        {
            return 0;
        }

        for (int x = 1; x < width; x++)
        {
            bool next = matrix[x, row];
            if (next != current)
            {
                runIndex++;
                current = next;
                if (current)
                {
                    return runIndex;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Index of the last bar run, on the same run numbering. The example row 0 0 1 1 0 1 gives 3,
    /// and a row without bars gives -1.
    /// </summary>
    private int _FindLastBarRunIndex(CodeMatrix matrix, int row)
    {
        int width = matrix.Width;
        int runIndex = 0;
        int lastBarRunIndex = matrix[0, row] ? 0 : -1;
        bool current = matrix[0, row];
        for (int x = 1; x < width; x++)
        {
            bool next = matrix[x, row];
            if (next != current)
            {
                runIndex++;
                current = next;
                if (current)
                {
                    lastBarRunIndex = runIndex;
                }
            }
        }
        return lastBarRunIndex;
    }

    /// <summary>
    /// Sums the scaled width of every run in the row, closing the final run after the loop. A
    /// non-positive sum falls back to the raw width, so callers can divide by the result.
    /// </summary>
    private double _GetRowUnits(CodeMatrix matrix, int row)
    {
        int width = matrix.Width;
        double result = 0;
        bool current = matrix[0, row];
        int currentRunLength = 1;
        int runIndex = 0;
        int firstBarRunIndex = _FindFirstBarRunIndex(matrix, row);
        int lastBarRunIndex = _FindLastBarRunIndex(matrix, row);

        for (int x = 1; x < width; x++)
        {
            bool next = matrix[x, row];
            if (next == current)
            {
                currentRunLength++;
                continue;
            }

            result += _RunUnits(currentRunLength, current, runIndex, firstBarRunIndex, lastBarRunIndex);
            current = next;
            currentRunLength = 1;
            runIndex++;
        }

        result += _RunUnits(currentRunLength, current, runIndex, firstBarRunIndex, lastBarRunIndex);
        return result > 0 ? result : width;
    }

    /// <summary>
    /// Total row width of a 1D barcode (plus quiet zones), in module units;
    /// public mirror of the internal <c>_GetRowUnits</c> helper.
    /// Returns <c>0</c> on empty encoding so callers can fall back cleanly.
    /// </summary>
    public double GetWidthUnits(
        string content,
        bool invert,
        double topRatio,
        double leftRatio,
        double rightRatio,
        double bottomRatio)
    {
        var info = EncodeToMatrix(content ?? "", Format, 0,
            invert ? _RatioToModules(rightRatio) : 0, 0,
            invert ? _RatioToModules(leftRatio) : 0);
        if (info.Width <= 0 || info.Height <= 0)
        {
            return 0;
        }
        return _GetRowUnits(info, Format == BarcodeFormat.US_POSTNET ? info.Height - 1 : 0);
    }

    /// <summary>
    /// Drawing width of one module unit: the code width divided by the scaled row width. Example:
    /// 19 / 95 = 0.2. The sign follows _Width, and an empty or zero-width row gives 0.
    /// </summary>
    private double _GetNarrowWidth(CodeMatrix matrix)
    {
        if (matrix.Width <= 0 || matrix.Height <= 0) return 0;

        double quietZoneWidth = _GetRowUnits(matrix, Format == BarcodeFormat.US_POSTNET ? matrix.Height - 1 : 0);
        return quietZoneWidth <= 0 ? 0 : _Width / quietZoneWidth;
    }

    /// <summary>
    /// Moves the shape up by half of the bottom gap minus the top gap. This keeps the bars in place
    /// relative to a frame whose quiet zones differ. Equal zones, or an offset under 1e-9, return
    /// the same shape object.
    /// </summary>
    private TopoDS_Shape _ApplyVerticalQuietZoneOffset(TopoDS_Shape shape, CodeMatrix matrix)
    {
        if (shape == null) return null;

        double narrowWidth = Math.Abs(_GetNarrowWidth(matrix));
        // The narrow width is taken as a magnitude, so a negative width shifts like a positive one.
        if (narrowWidth <= 0) return shape;

        double topGap = narrowWidth * Math.Max(0, QuietZoneTopRatio);
        double bottomGap = narrowWidth * Math.Max(0, QuietZoneBottomRatio);
        double extraOffset = (bottomGap - topGap) / 2.0;

        if (Math.Abs(extraOffset) < 1e-9) return shape;

        var trsf = new Trsf();
        trsf.SetTranslation(new Vec(0, extraOffset, 0));
        return new BRepBuilderAPI_Transform(shape, trsf, true).Shape();
    }

    /// <summary>
    /// Builds bars with ratio-scaled widths from matrix row 0, spanning the full height. Each bar
    /// is filled with inner-fill tracks or engraving run lines. Inverted codes are handed to
    /// _BuildInverseInk. The result is null for an empty matrix or non-positive row units.
    /// </summary>
    private TopoDS_Shape _BuildBarsWithCustomRatios(CodeMatrix matrix, bool useInnerFill = false, bool includeQuietZoneFrame = true)
    {
        if (Invert)
        {
            return _BuildInverseInk(matrix, useInnerFill, includeQuietZoneFrame);
        }

        int width = matrix.Width;
        int height = matrix.Height;
        if (width <= 0 || height <= 0) return null;

        int rows = 1;

        double moduleHeight = _Height / rows;
        int row = 0;
        double rowUnits = _GetRowUnits(matrix, row);
        if (rowUnits <= 0) return null;

        double moduleWidth = _Width / rowUnits;

        bool isHorizontal = Engraving?.BarCodeHorizontalEngraving ?? false;
        var fillStyle = Engraving?.BarCodeLineFillMode ?? HatchStyle.ParallelNoConnect;
        // Uses the engraving spacing when it exceeds 0.001, and 0.1 otherwise, including when no
        // engraving settings exist.
        double lineSpacing = Engraving?.BarCodeLineSpacing > 0.001
            ? Engraving.BarCodeLineSpacing : 0.1;

        var builder = new BRep_Builder();
        var barcodeCompound = new TopoDS_Compound();
        builder.MakeCompound(barcodeCompound);

        if (Invert && includeQuietZoneFrame)
        {
            _AddQuietZoneFrame(builder, barcodeCompound, moduleWidth);
        }

        for (int y = 0; y < rows; y++)
        {
            double currentY = _Height - (y + 1) * moduleHeight;
            double currentX = 0;

            int x = 0;
            int runIndex = 0;
            int firstBarRunIndex = _FindFirstBarRunIndex(matrix, y);
            int lastBarRunIndex = _FindLastBarRunIndex(matrix, y);
            while (x < width)
            {
                bool isBar = matrix[x, y];
                int runStart = x;
                while (x < width && matrix[x, y] == isBar) x++;

                int runLength = x - runStart;
                double runUnits = _RunUnits(runLength, isBar, runIndex, firstBarRunIndex, lastBarRunIndex);

                // Min and Abs keep the rectangle's start at its left edge with a positive width,
                // even when _Width is negative.
                double xStart = Math.Min(currentX * moduleWidth, (currentX + runUnits) * moduleWidth);
                double runW = Math.Abs(runUnits * moduleWidth);
                currentX += runUnits;
                runIndex++;

                // Only bars emit geometry. Bars that scale to 1e-9 or less are skipped.
                if (isBar && runW > 1e-9)
                {
                    if (useInnerFill)
                    {
                        _AddInnerFillRun(builder, barcodeCompound, xStart, currentY, runW, moduleHeight);
                    }
                    else
                    {
                        _AddBarcodeRunLines(builder, barcodeCompound, xStart, currentY, runW, moduleHeight,
                            isHorizontal, fillStyle, lineSpacing);
                    }
                }
            }
        }

        return barcodeCompound;
    }

    /// <summary>
    /// Adds the closed quiet-zone frame rectangle around the barcode, extended
    /// by the top and bottom quiet zones.
    /// </summary>
    private void _AddQuietZoneFrame(BRep_Builder builder, TopoDS_Compound compound, double unitWidth)
    {
        double qzTop = unitWidth * Math.Max(0, QuietZoneTopRatio);
        double qzBottom = unitWidth * Math.Max(0, QuietZoneBottomRatio);
        double left = 0;
        double right = _Width;
        double bottom = -qzBottom;
        double top = _Height + qzTop;
        var polygon = new BRepBuilderAPI_MakePolygon();
        polygon.Add(new Pnt(left, bottom, 0));
        polygon.Add(new Pnt(right, bottom, 0));
        polygon.Add(new Pnt(right, top, 0));
        polygon.Add(new Pnt(left, top, 0));
        polygon.Add(new Pnt(left, bottom, 0));
        if (polygon.IsDone())
        {
            builder.Add(compound, polygon.Wire());
        }
    }

    /// <summary>
    /// Fills a run with vertical tracks spanning its height, whatever the engraving direction. The
    /// outer tracks always stay at least half a spot inside the run, because countN × spacing ≤
    /// runW - spot.
    /// </summary>
    private void _AddInnerFillRun(
        BRep_Builder builder,
        TopoDS_Compound compound,
        double startX,
        double currentY,
        double runW,
        double moduleHeight)
    {
        double laserSpotDiameter = LaserSpotDiameter;
        double innerSpacing = InnerFillSpacing;
        double currentY2 = currentY + moduleHeight;

        if (runW <= laserSpotDiameter + 1e-9)
        {
            double px = startX + (runW / 2.0);
            // An edge with coincident end points, such as in a zero-height run, is not built, so
            // the IsDone guard drops it.
            var builderEdge = new BRepBuilderAPI_MakeEdge(new Pnt(px, currentY, 0), new Pnt(px, currentY2, 0));
            if (builderEdge.IsDone()) builder.Add(compound, builderEdge.Edge());
        }
        else
        {
            // Example: width 0.4, spot 0.05 and spacing 0.1 give countN = floor(3.5) = 3, so four
            // tracks. startOffset reduces to (0.4 - 0.3) / 2 = 0.05, placing the tracks at 0.05,
            // 0.15, 0.25 and 0.35, centred in the run.
            int countN = (int)Math.Floor((runW - laserSpotDiameter) / innerSpacing);
            if (countN < 0) countN = 0;

            double actualStep = innerSpacing;
            double startOffset = (runW - laserSpotDiameter - countN * actualStep + laserSpotDiameter) / 2.0;

            for (int i = 0; i <= countN; i++)
            {
                double px = startX + startOffset + i * actualStep;
                var builderEdge = new BRepBuilderAPI_MakeEdge(new Pnt(px, currentY, 0), new Pnt(px, currentY2, 0));
                if (builderEdge.IsDone()) builder.Add(compound, builderEdge.Edge());
            }
        }
    }

    /// <summary>
    /// Hatches one rectangle with parallel lines for engraving. Horizontal mode steps in Y and
    /// vertical mode steps in X. Bow joins every line into one serpentine wire. ParallelNoConnect
    /// reverses every other edge, and other styles keep every edge pointing the same way.
    /// </summary>
    private static void _AddBarcodeRunLines(
        BRep_Builder builder,
        TopoDS_Compound compound,
        double startX,
        double currentY,
        double runW,
        double moduleHeight,
        bool isHorizontal,
        HatchStyle fillStyle,
        double lineSpacing)
    {
        double currentY2 = currentY + moduleHeight;

        if (isHorizontal)
        {
            // Horizontal scan direction: lines run along X, spaced in Y.
            int lineCount = (int)(Math.Abs(moduleHeight) / lineSpacing);
            // At least two lines are drawn, and the step spreads them from edge to edge. Example:
            // height 1 with spacing 0.3 gives 3 lines at offsets 0, 0.5 and 1.
            if (lineCount < 2) lineCount = 2;
            double step = moduleHeight / (lineCount - 1);

            if (fillStyle == HatchStyle.Bow)
            {
                // The serpentine starts at the bottom-left corner, crosses to the right on the
                // first line, then alternates direction with each line above.
                var poly = new BRepBuilderAPI_MakePolygon();
                poly.Add(new Pnt(startX, currentY, 0));
                for (int i = 0; i < lineCount; i++)
                {
                    double lineY = currentY + i * step;
                    if (i == 0)
                    {
                        poly.Add(new Pnt(startX + runW, lineY, 0));
                    }
                    else if ((i % 2) != 0)
                    {
                        poly.Add(new Pnt(startX + runW, lineY, 0));
                        poly.Add(new Pnt(startX, lineY, 0));
                    }
                    else
                    {
                        poly.Add(new Pnt(startX, lineY, 0));
                        poly.Add(new Pnt(startX + runW, lineY, 0));
                    }
                }
                if (poly.IsDone()) builder.Add(compound, poly.Wire());
            }
            else
            {
                for (int i = 0; i < lineCount; i++)
                {
                    double lineY = currentY + i * step;
                    bool flip = fillStyle == HatchStyle.ParallelNoConnect && (i % 2) != 0;
                    var p1 = new Pnt(flip ? startX + runW : startX, lineY, 0);
                    var p2 = new Pnt(flip ? startX : startX + runW, lineY, 0);
                    var edge = new BRepBuilderAPI_MakeEdge(p1, p2);
                    builder.Add(compound, edge.Edge());
                }
            }
        }
        else
        {
            // Vertical scan direction (default): lines run along Y, spaced in X.
            int lineCount = (int)(Math.Abs(runW) / lineSpacing);
            if (lineCount < 2) lineCount = 2;
            double step = runW / (lineCount - 1);

            if (fillStyle == HatchStyle.Bow)
            {
                var poly = new BRepBuilderAPI_MakePolygon();
                // The vertical serpentine starts at the top-left corner and runs down the first
                // line, then alternates up and down across the run.
                poly.Add(new Pnt(startX, currentY2, 0));
                for (int i = 0; i < lineCount; i++)
                {
                    double x = startX + i * step;
                    if (i == 0)
                    {
                        poly.Add(new Pnt(x, currentY, 0));
                    }
                    else if ((i % 2) != 0)
                    {
                        poly.Add(new Pnt(x, currentY, 0));
                        poly.Add(new Pnt(x, currentY2, 0));
                    }
                    else
                    {
                        poly.Add(new Pnt(x, currentY2, 0));
                        poly.Add(new Pnt(x, currentY, 0));
                    }
                }
                if (poly.IsDone()) builder.Add(compound, poly.Wire());
            }
            else
            {
                for (int i = 0; i < lineCount; i++)
                {
                    double x = startX + i * step;
                    bool flip = fillStyle == HatchStyle.ParallelNoConnect && (i % 2) != 0;
                    var p1 = new Pnt(x, flip ? currentY : currentY2, 0);
                    var p2 = new Pnt(x, flip ? currentY2 : currentY, 0);
                    var edge = new BRepBuilderAPI_MakeEdge(p1, p2);
                    builder.Add(compound, edge.Edge());
                }
            }
        }
    }

    /// <summary>
    /// Inner-fill tracks with raw module widths for every matrix row, top row first. Ratios are
    /// ignored. Each run of ink cells becomes centred vertical tracks spanning one row. IsOn reads
    /// clear cells as ink when Invert is set.
    /// </summary>
    private TopoDS_Shape _BuildBarsWithInnerFillIncludingRows(CodeMatrix matrix)
    {
        int width = matrix.Width;
        int height = matrix.Height;
        if (width <= 0 || height <= 0) return null;

        double moduleWidth = _Width / width;
        double moduleHeight = _Height / height;
        double laserSpotDiameter = LaserSpotDiameter;
        double innerSpacing = InnerFillSpacing;

        var builder = new BRep_Builder();
        var barcodeCompound = new TopoDS_Compound();
        builder.MakeCompound(barcodeCompound);

        for (int y = 0; y < height; y++)
        {
            double currentY = _Height - (y + 1) * moduleHeight;
            double currentY2 = currentY + moduleHeight;

            int x = 0;
            while (x < width)
            {
                bool IsOn(int xx) => !Invert ? matrix[xx, y] : !matrix[xx, y];
                if (!IsOn(x))
                {
                    x++;
                    continue;
                }

                int runStart = x;
                while (x < width && IsOn(x)) x++;

                int runLen = x - runStart;
                double fullW = runLen * moduleWidth;
                double startX = runStart * moduleWidth;

                // Same spot-diameter rule as _AddInnerFillRun: a narrow run gets one centre track.
                if (fullW <= laserSpotDiameter + 1e-9)
                {
                    double px = startX + (fullW / 2.0);
                    var builderEdge = new BRepBuilderAPI_MakeEdge(new Pnt(px, currentY, 0), new Pnt(px, currentY2, 0));
                    if (builderEdge.IsDone()) builder.Add(barcodeCompound, builderEdge.Edge());
                }
                else
                {
                    int countN = (int)Math.Floor((fullW - laserSpotDiameter) / innerSpacing);
                    if (countN < 0) countN = 0;

                    double actualStep = innerSpacing;
                    double startOffset = (fullW - laserSpotDiameter - countN * actualStep + laserSpotDiameter) / 2.0;

                    for (int i = 0; i <= countN; i++)
                    {
                        double px = startX + startOffset + i * actualStep;
                        var builderEdge = new BRepBuilderAPI_MakeEdge(new Pnt(px, currentY, 0), new Pnt(px, currentY2, 0));
                        if (builderEdge.IsDone()) builder.Add(barcodeCompound, builderEdge.Edge());
                    }
                }
            }
        }

        return barcodeCompound;
    }

    /// <summary>
    /// Single-row variant: only row 0 is read, and every track spans from 0 to _Height.
    /// </summary>
    private TopoDS_Shape _BuildBarsWithInnerFill(CodeMatrix matrix)
    {
        bool IsOn(int xx) => !Invert ? matrix[xx, 0] : !matrix[xx, 0];

        int width = matrix.Width;
        int height = matrix.Height;
        if (width <= 0 || height <= 0) return null;

        double moduleWidth = _Width / width;
        double currentY = 0;
        double currentY2 = _Height;
        double laserSpotDiameter = LaserSpotDiameter;
        double innerSpacing = InnerFillSpacing;

        var builder = new BRep_Builder();
        var barcodeCompound = new TopoDS_Compound();
        builder.MakeCompound(barcodeCompound);

        int x = 0;
        while (x < width)
        {
            if (!IsOn(x))
            {
                x++;
                continue;
            }

            int runStart = x;
            while (x < width && IsOn(x)) x++;

            int runLen = x - runStart;
            double fullW = runLen * moduleWidth;
            double startX = runStart * moduleWidth;

            if (fullW <= laserSpotDiameter + 1e-9)
            {
                double px = startX + (fullW / 2.0);
                var builderEdge = new BRepBuilderAPI_MakeEdge(new Pnt(px, currentY, 0), new Pnt(px, currentY2, 0));
                if (builderEdge.IsDone()) builder.Add(barcodeCompound, builderEdge.Edge());
            }
            else
            {
                int countN = (int)Math.Floor((fullW - laserSpotDiameter) / innerSpacing);
                if (countN < 0) countN = 0;

                double actualStep = innerSpacing;
                double startOffset = (fullW - laserSpotDiameter - countN * actualStep + laserSpotDiameter) / 2.0;

                for (int i = 0; i <= countN; i++)
                {
                    double px = startX + startOffset + i * actualStep;
                    var builderEdge = new BRepBuilderAPI_MakeEdge(new Pnt(px, currentY, 0), new Pnt(px, currentY2, 0));
                    if (builderEdge.IsDone()) builder.Add(barcodeCompound, builderEdge.Edge());
                }
            }
        }

        return barcodeCompound;
    }

    /// <summary>
    /// Applies the display template: '#' or '%' copies the next content character, '?' skips one,
    /// and any other character is copied literally. Placeholders beyond the content emit nothing,
    /// and content past the template's end is dropped. Example: "123456" with "##-##?#" gives
    /// "12-346".
    /// </summary>
    private string _ApplyCustomDisplay(string finalContent)
    {
        if (!CustomDisplayEnabled)
        {
            return finalContent;
        }

        string template = CustomDisplayTemplate ?? "";
        if (template.Length == 0) return "";

        var sb = new System.Text.StringBuilder(template.Length);
        int pos = 0;

        foreach (char c in template)
        {
            if (c == '#' || c == '%')
            {
                if (pos < finalContent.Length)
                {
                    sb.Append(finalContent[pos++]);
                }
            }
            else if (c == '?')
            {
                if (pos < finalContent.Length)
                {
                    pos++;
                }
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Lays characters out one by one. Each glyph is moved so its left ink edge sits at the cursor,
    /// and the cursor then advances by the ink width plus the extra spacing. Characters whose glyph
    /// generation throws are skipped.
    /// </summary>
    private TopoDS_Shape _BuildSpacedTextCompound(string text, double scaleX, double extraSpacing)
    {
        var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);

        double currentX = 0;
        foreach (char ch in text)
        {
            TopoDS_Shape charShape;
            try
            {
                charShape = GenerateRawTextCompound(FontSize, scaleX, ch.ToString());
            }
            catch
            {
                continue;
            }

            if (charShape != null)
            {
                var charBox = new Bnd_Box();
                BRepBndLib.Add(charShape, charBox);
                double cMinX = 0, cMinY = 0, cMinZ = 0, cMaxX = 0, cMaxY = 0, cMaxZ = 0;
                charBox.Get(ref cMinX, ref cMinY, ref cMinZ, ref cMaxX, ref cMaxY, ref cMaxZ);
                double charWidth = cMaxX - cMinX;

                var trsfChar = new Trsf();
                double dx = currentX - cMinX;
                trsfChar.SetTranslation(new Vec(dx, 0, 0));
                TopoDS_Shape movedCharShape = new BRepBuilderAPI_Transform(charShape, trsfChar, true).Shape();

                builder.Add(compound, movedCharShape);

                currentX += charWidth + extraSpacing;
            }
        }

        return compound;
    }

    /// <summary>
    /// Splits off the trailing supplement and checksums the main part only when it has exactly the
    /// length without a check digit. Example: EAN_13_PLUS_2 with 14 digits gives a 12-digit main
    /// part, which gains a digit, followed by the 2 supplement digits.
    /// </summary>
    private static string _AddMod10ToMain(string baseContent, int suppLen, int mainLenWithoutChecksum)
    {
        if (string.IsNullOrEmpty(baseContent) || baseContent.Length <= suppLen)
        {
            return baseContent;
        }

        string mainPart = baseContent.Substring(0, baseContent.Length - suppLen);
        string suppPart = baseContent.Substring(baseContent.Length - suppLen);

        if (mainPart.Length == mainLenWithoutChecksum)
        {
            mainPart = ChecksumHelper.AddMod10Checksum(mainPart);
        }

        return mainPart + suppPart;
    }

    /// <summary>
    /// Preview grid indexed [row, column], transposed from the matrix's [x, y]. Inverted
    /// one-dimensional codes get left and right quiet modules. Inverted matrix codes are encoded
    /// with all four quiet zones at their error-level size. An empty encoding yields a 0×0 array.
    /// </summary>
    public bool[,] BuildPreviewMatrix(string content)
    {
        bool invert = Invert && _IsOneDimensionalFormat(Format);
        content ??= "";
        var matrix = _IsOneDimensionalFormat(Format)
            ? EncodeToMatrix(content, Format, 0,
                invert ? _RatioToModules(QuietZoneRightRatio) : 0, 0,
                invert ? _RatioToModules(QuietZoneLeftRatio) : 0)
            : Invert
                ? EncodeDataMatrixToMatrix(content, Format,
                    GetDataMatrixSizeForErrorLevel(content, Format),
                    _RatioToModules(QuietZoneTopRatio), _RatioToModules(QuietZoneRightRatio),
                    _RatioToModules(QuietZoneBottomRatio), _RatioToModules(QuietZoneLeftRatio))
                : EncodeDataMatrixWithErrorLevelToMatrix(content, Format, 0);
        if (matrix.Width <= 0 || matrix.Height <= 0)
        {
            return new bool[0, 0];
        }

        var preview = new bool[matrix.Height, matrix.Width];
        for (int y = 0; y < matrix.Height; y++)
        {
            for (int x = 0; x < matrix.Width; x++)
            {
                preview[y, x] = matrix[x, y];
            }
        }

        return preview;
    }

    /// <summary>
    /// Variant that uses explicit inversion and quiet-zone ratios instead of
    /// the part's own fields.
    /// </summary>
    public bool[,] BuildPreviewMatrix(string content,
        bool invert, double topRatio, double leftRatio, double rightRatio, double bottomRatio)
    {
        bool invert2 = invert && _IsOneDimensionalFormat(Format);
        content ??= "";
        var matrix = _IsOneDimensionalFormat(Format)
            ? EncodeToMatrix(content, Format, 0,
                invert2 ? _RatioToModules(rightRatio) : 0, 0,
                invert2 ? _RatioToModules(leftRatio) : 0)
            : invert
                ? EncodeDataMatrixToMatrix(content, Format,
                    GetDataMatrixSizeForErrorLevel(content, Format),
                    _RatioToModules(topRatio), _RatioToModules(rightRatio),
                    _RatioToModules(bottomRatio), _RatioToModules(leftRatio))
                : EncodeDataMatrixWithErrorLevelToMatrix(content, Format, 0);
        if (matrix.Width <= 0 || matrix.Height <= 0)
        {
            return new bool[0, 0];
        }

        var preview = new bool[matrix.Height, matrix.Width];
        for (int y = 0; y < matrix.Height; y++)
        {
            for (int x = 0; x < matrix.Width; x++)
            {
                preview[y, x] = matrix[x, y];
            }
        }

        return preview;
    }

    /// <summary>
    /// Source bars of the encoded matrix, independent of Invert (used as holes
    /// when the inverse shape subtracts them from the body).
    /// </summary>
    private List<(double X, double Y, double Width, double Height)> _InverseSourceBars(CodeMatrix matrix)
    {
        if (Format == BarcodeFormat.US_POSTNET)
        {
            return _PostNetBars(matrix);
        }

        var result = new List<(double, double, double, double)>();
        if (matrix.Width <= 0 || matrix.Height <= 0)
        {
            return result;
        }

        double moduleWidth = _Width / _GetRowUnits(matrix, 0);
        double currentX = 0;
        int firstBarRunIndex = _FindFirstBarRunIndex(matrix, 0);
        int lastBarRunIndex = _FindLastBarRunIndex(matrix, 0);
        int runIndex = 0;
        int x = 0;
        while (x < matrix.Width)
        {
            int runStart = x;
            bool isBar = matrix[x, 0];
            while (x < matrix.Width && matrix[x, 0] == isBar) x++;

            double runW = _RunUnits(x - runStart, isBar, runIndex++, firstBarRunIndex, lastBarRunIndex) * moduleWidth;
            if (isBar)
            {
                result.Add((
                    X: Math.Min(currentX, currentX + runW),
                    Y: Math.Min(0, _Height),
                    Width: Math.Abs(runW),
                    Height: Math.Abs(_Height)));
            }
            currentX += runW;
        }
        return result;
    }

    /// <summary>
    /// Body rectangle (origin at bottom-left, extended by the quiet zones) whose
    /// source bars are subtracted to yield the inverse ink.
    /// </summary>
    private (double Left, double Bottom, double Width, double Height) _InverseFrame(CodeMatrix matrix)
    {
        double moduleSize = Math.Abs(_GetNarrowWidth(matrix));
        double qzTop = moduleSize * Math.Max(0, QuietZoneBottomRatio);
        double qzBottom = moduleSize * Math.Max(0, QuietZoneTopRatio);
        return (
            Left: Math.Min(0, _Width),
            Bottom: Math.Min(0, _Height) - qzTop,
            Width: Math.Abs(_Width),
            Height: Math.Abs(_Height) + qzTop + qzBottom);
    }

    /// <summary>
    /// Straight outline contours of the inverse-ink region: the body rectangle
    /// first (outer) followed by one reversed (clockwise → subtracted) rectangle
    /// per source bar. Optional quiet-zone offset matches the flat path.
    /// </summary>
    private List<Pnt2d[]> _InverseContours(CodeMatrix matrix, bool applyOffset)
    {
        var frame = _InverseFrame(matrix);
        // The same vertical shift as _ApplyVerticalQuietZoneOffset, so these contours coincide
        // with the shifted flat shape.
        double voffset = applyOffset
            ? Math.Abs(_GetNarrowWidth(matrix)) * (Math.Max(0, QuietZoneBottomRatio)
                    - Math.Max(0, QuietZoneTopRatio)) / 2
            : 0;
        var contours = new List<Pnt2d[]>
        {
            _PostalRectangle(frame.Left, frame.Bottom + voffset, frame.Width, frame.Height)
        };
        foreach (var bar in _InverseSourceBars(matrix))
        {
            var hole = _PostalRectangle(bar.X, bar.Y + voffset, bar.Width, bar.Height);
            // Reversing the point order gives the bar the opposite winding to the body, which is
            // how it reads as a hole.
            Array.Reverse(hole);
            contours.Add(hole);
        }
        return contours;
    }

    /// <summary>
    /// Inverse ink: the body minus the source bars, decomposed into disjoint
    /// rectangles, each filled with inner fill tracks or run lines.
    /// </summary>
    private TELVIBEX.Occt.TopoDS_Shape _BuildInverseInk(
        CodeMatrix matrix,
        bool inner,
        bool includeQuietZoneFrame)
    {
        var builder = new BRep_Builder();
        var barcodeCompound = new TopoDS_Compound();
        builder.MakeCompound(barcodeCompound);
        if (includeQuietZoneFrame)
        {
            _AddQuietZoneFrame(builder, barcodeCompound, Math.Abs(_GetNarrowWidth(matrix)));
        }

        bool isHorizontal = Engraving?.BarCodeHorizontalEngraving ?? false;
        var fillStyle = Engraving?.BarCodeLineFillMode ?? HatchStyle.ParallelNoConnect;
        double lineSpacing = Engraving?.BarCodeLineSpacing > 0.001
            ? Engraving.BarCodeLineSpacing : 0.1;

        foreach (var run in _InverseInkRegions(matrix))
        {
            if (inner)
            {
                _AddInnerFillRun(builder, barcodeCompound, run.X, run.Y, run.Width, run.Height);
            }
            else
            {
                _AddBarcodeRunLines(builder, barcodeCompound, run.X, run.Y, run.Width, run.Height,
                    isHorizontal, fillStyle, lineSpacing);
            }
        }

        IsPointCloudMode = false;
        IsWireCloudMode = true;
        return barcodeCompound;
    }

    /// <summary>
    /// Source-bar geometry of the U.S. POSTNET matrix: each bar gets its own
    /// height from the first row in which its column is set, so tall and short
    /// bars are projected with their actual width and height.
    /// </summary>
    private List<(double X, double Y, double Width, double Height)> _PostNetBars(CodeMatrix matrix)
    {
        var result = new List<(double, double, double, double)>();
        if (matrix.Width <= 0 || matrix.Height <= 0) return result;

        int row = matrix.Height - 1;
        double moduleWidth = _Width / _GetRowUnits(matrix, row);
        int firstBarRunIndex = _FindFirstBarRunIndex(matrix, row);
        int lastBarRunIndex = _FindLastBarRunIndex(matrix, row);
        int x = 0;
        int runIndex = 0;
        double currentX = 0;
        while (x < matrix.Width)
        {
            int runStart = x;
            bool isBar = matrix[x, row];
            while (x < matrix.Width && matrix[x, row] == isBar) x++;
            double runUnits = _RunUnits(x - runStart, isBar, runIndex++, firstBarRunIndex, lastBarRunIndex);
            if (isBar)
            {
                int longRow = 0;
                while (longRow < matrix.Height && !matrix[runStart, longRow]) longRow++;
                double height = _Height * (matrix.Height - longRow) / matrix.Height;
                double left = currentX * moduleWidth;
                double width = runUnits * moduleWidth;
                result.Add((Math.Min(left, left + width), Math.Min(0, height), Math.Abs(width), Math.Abs(height)));
            }
            currentX += runUnits;
        }
        return result;
    }

    /// <summary>
    /// Outline contours for the projected POSTNET bars, plus the quiet-zone
    /// body rectangle when inverted.
    /// </summary>
    private List<Pnt2d[]> _PostNetContours(CodeMatrix matrix, bool applyQuietOffset)
    {
        var contours = new List<Pnt2d[]>();
        double moduleWidth = Math.Abs(_GetNarrowWidth(matrix));
        double voffset = Invert && applyQuietOffset
            ? moduleWidth * (Math.Max(0, QuietZoneBottomRatio) - Math.Max(0, QuietZoneTopRatio)) / 2
            : 0;
        foreach (var bar in _PostNetBars(matrix))
            contours.Add(_PostalRectangle(bar.X, bar.Y + voffset, bar.Width, bar.Height));
        if (Invert)
        {
            double topGap = moduleWidth * Math.Max(0, QuietZoneTopRatio);
            double bottomGap = moduleWidth * Math.Max(0, QuietZoneBottomRatio);
            contours.Add(_PostalRectangle(Math.Min(0, _Width), Math.Min(0, _Height) - bottomGap + voffset,
                Math.Abs(_Width), Math.Abs(_Height) + topGap + bottomGap));
        }
        return contours;
    }

    /// <summary>
    /// Closed five-point ring: bottom-left, bottom-right, top-right, top-left, then bottom-left
    /// again. For positive sizes it runs counter-clockwise.
    /// </summary>
    private static Pnt2d[] _PostalRectangle(double x, double y, double width, double height)
    {
        return new[]
        {
            new Pnt2d(x, y), new Pnt2d(x + width, y),
            new Pnt2d(x + width, y + height), new Pnt2d(x, y + height),
            new Pnt2d(x, y)
        };
    }

    /// <summary>
    /// Boolean contours for inverted and POSTNET barcodes; other formats use
    /// the shared implementation.
    /// </summary>
    private protected override void _BuildOneDimensionalBooleanContours(DirectCodeMatrixInfo info, List<Pnt2d[]> contours)
    {
        if (Invert)
        {
            contours.AddRange(_InverseContours(info.Matrix, applyOffset: true));
            return;
        }
        if (Format != BarcodeFormat.US_POSTNET)
        {
            base._BuildOneDimensionalBooleanContours(info, contours);
            return;
        }
        contours.AddRange(_PostNetContours(info.Matrix, applyQuietOffset: true));
    }

    /// <summary>
    /// Fill lines for POSTNET bars; other formats use the shared implementation.
    /// </summary>
    private protected override void _BuildOneDimensionalLines(CodeMatrix matrix, List<Pnt2d[]> lines)
    {
        if (Format != BarcodeFormat.US_POSTNET)
        {
            base._BuildOneDimensionalLines(matrix, lines);
            return;
        }
        bool horizontal = Engraving?.BarCodeHorizontalEngraving ?? false;
        var style = Engraving?.BarCodeLineFillMode ?? HatchStyle.ParallelNoConnect;
        double spacing = Engraving?.BarCodeLineSpacing > 0.001 ? Engraving.BarCodeLineSpacing : 0.1;
        foreach (var bar in _PostNetBars(matrix))
            _AppendParallelFill(lines, bar.X, bar.Y, bar.Width, bar.Height, spacing, style, horizontal);
    }

    /// <summary>
    /// Inverted POSTNET is handed to _BuildInverseInk. Otherwise each variable-height bar is filled
    /// with inner-fill tracks or run lines.
    /// </summary>
    private TopoDS_Shape _BuildPostNetInk(CodeMatrix matrix, bool inner, bool includeQuietZoneFrame = true)
    {
        if (Invert) return _BuildInverseInk(matrix, inner, includeQuietZoneFrame);
        var builder = new BRep_Builder();
        var barcodeCompound = new TopoDS_Compound();
        builder.MakeCompound(barcodeCompound);
        if (Invert && includeQuietZoneFrame)
            _AddQuietZoneFrame(builder, barcodeCompound, Math.Abs(_GetNarrowWidth(matrix)));

        bool isHorizontal = Engraving?.BarCodeHorizontalEngraving ?? false;
        var fillStyle = Engraving?.BarCodeLineFillMode ?? HatchStyle.ParallelNoConnect;
        double lineSpacing = Engraving?.BarCodeLineSpacing > 0.001
            ? Engraving.BarCodeLineSpacing : 0.1;
        foreach (var bar in _PostNetBars(matrix))
        {
            if (inner)
                _AddInnerFillRun(builder, barcodeCompound, bar.X, bar.Y, bar.Width, bar.Height);
            else
                _AddBarcodeRunLines(builder, barcodeCompound, bar.X, bar.Y, bar.Width, bar.Height,
                    isHorizontal, fillStyle, lineSpacing);
        }
        IsPointCloudMode = false;
        IsWireCloudMode = true;
        return barcodeCompound;
    }

    /// <summary>
    /// Returns, for each preview column, its width factor: its run's scaled units divided by the
    /// run length. Example: BarRatio2 = 2.5 gives both columns of a two-module bar a factor of
    /// 1.25. Runs are read on the bottom row, and non-finite or negative factors fall back to 1.
    /// </summary>
    public double[] GetOneDimensionalPreviewColumnWidths(bool[,] matrix)
    {
        int height = matrix.GetLength(0);
        int width = matrix.GetLength(1);
        double[] result = new double[width];
        if (height == 0 || width == 0) return result;

        var runs = new List<(int Start, int Length, bool Bar)>();
        int runStart = -1;
        int firstBarRun = -1;
        int lastBarRun = -1;
        int x = 0;
        while (x < width)
        {
            int start = x;
            bool bar = matrix[height - 1, x];
            while (x < width && matrix[height - 1, x] == bar) x++;
            if (bar)
            {
                if (runStart < 0) runStart = runs.Count;
                lastBarRun = runs.Count;
            }
            runs.Add((start, x - start, bar));
        }
        for (int i = 0; i < runs.Count; i++)
        {
            var run = runs[i];
            double units = run.Bar
                ? _RunUnits(run.Length, true, i, runStart, lastBarRun)
                : _RunUnits(run.Length, false, i, runStart, lastBarRun);
            double perModule = units / run.Length;
            if (!double.IsFinite(perModule) || perModule < 0) perModule = 1;
            for (int offset = 0; offset < run.Length; offset++)
                result[run.Start + offset] = perModule;
        }
        return result;
    }

    /// <summary>
    /// Axis-aligned column stripes of the inverse ink region: per source bar,
    /// its own column band below and above the bar; between bars, one
    /// full-body-height column. Bars are sorted by X first.
    /// </summary>
    private List<(double X, double Y, double Width, double Height)> _InverseInkRegions(CodeMatrix matrix)
    {
        var frame = _InverseFrame(matrix);
        var regions = new List<(double X, double Y, double Width, double Height)>();
        double cursor = frame.Left;
        double bodyRight = frame.Left + frame.Width;
        double bodyTop = frame.Bottom + frame.Height;

        void AddRegion(double x, double y, double width, double height)
        {
            // Regions of 1e-9 or less in either direction are skipped, so touching bars leave no
            // empty columns.
            if (width > 1e-9 && height > 1e-9)
                regions.Add((x, y, width, height));
        }

        foreach (var bar in _InverseSourceBars(matrix).OrderBy(bar => bar.X))
        {
            AddRegion(cursor, frame.Bottom, bar.X - cursor, frame.Height);
            AddRegion(bar.X, frame.Bottom, bar.Width, bar.Y - frame.Bottom);
            AddRegion(bar.X, bar.Y + bar.Height, bar.Width, bodyTop - bar.Y - bar.Height);
            // Max keeps the cursor from moving back when bars overlap.
            cursor = Math.Max(cursor, bar.X + bar.Width);
        }
        AddRegion(cursor, frame.Bottom, bodyRight - cursor, frame.Height);
        return regions;
    }

}
