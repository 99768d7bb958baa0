/*
 * Holds the code shape's prepared-edit plumbing and its QR module engraving. Field values travel
 * as boxed objects keyed by CodeDataField: IsPreparedCodeType checks a value's type,
 * InstallPreparedCodeData unboxes it into a backing field, and ReadPreparedCodeData reads it back,
 * with text-range and QR-only fields handed to other members. PrepareCodeGeometryEdit turns a
 * requested width or height into draft field values. It builds a throwaway QrCode probe from the
 * merged data to find the matrix dimensions and the resulting frame, then pairs the draft with old
 * and new display bounds. BuildQrModuleGeometry lays a per-module template cell over each drawn
 * matrix module, and BuildQrModuleShape and TryBuildQrModuleMarkingParts turn that into an OCCT
 * compound or marking parts. Smaller helpers test and edge Data Matrix modules and store a
 * row-major boolean matrix.
 */
using CoelWu.Zint.Net;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;


namespace TELVIBEX.Core.Shapes.Primitives;

/// <summary>
/// 条形码和 QR 码的基类。
/// </summary>
public abstract partial class CodeBase : Text, IResizableShape, IDisplayPoint2DProvider
{
    #region Field-preserving edit boundary

    /// <summary>
    /// Returns the boxed backing value for a field. The relational arms depend on the enum order:
    /// every member from TextHeight through IsFlippedY goes to ReadPreparedCodeTextData, and
    /// members after IsFlippedY are read by ReadPreparedQrData only when this instance is a QrCode.
    /// Any other value, including a QR-only field on a non-QR code, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private object ReadPreparedCodeData(CodeDataField field) => field switch
    {
        CodeDataField.Content => _Content,
        CodeDataField.UserDefineMatrixContent => _UserDefineMatrixContent,
        CodeDataField.Invert => _Invert,
        CodeDataField.Format => _Format,
        CodeDataField.CodeWidth => _Width,
        CodeDataField.CodeHeight => _Height,
        CodeDataField.GenerateFaces => _GenerateFaces,
        CodeDataField.DataMatrixErrorCorrectionLevel =>
            _DataMatrixErrorCorrectionLevel,
        CodeDataField.DataMatrixDrawMode => _DataMatrixDrawMode,
        CodeDataField.DataMatrixDotMultiplier => _DataMatrixDotMultiplier,
        CodeDataField.DataMatrixRectangleModuleRatio =>
            _DataMatrixRectangleModuleRatio,
        CodeDataField.DataMatrixBlackWhiteInvert =>
            _DataMatrixBlackWhiteInvert,
        CodeDataField.DataMatrixSymbolSize => _DataMatrixSymbolSize,
        CodeDataField.DataMatrixDeleteCenter => _DataMatrixDeleteCenter,
        CodeDataField.DataMatrixDeleteCenterCount =>
            _DataMatrixDeleteCenterCount,
        CodeDataField.QuietZoneTopRatio => _QuietZoneTopRatio,
        CodeDataField.QuietZoneLeftRatio => _QuietZoneLeftRatio,
        CodeDataField.QuietZoneRightRatio => _QuietZoneRightRatio,
        CodeDataField.QuietZoneBottomRatio => _QuietZoneBottomRatio,
        CodeDataField.DataMatrixEncoding => _DataMatrixEncoding,
        CodeDataField.UserDefineRows => _UserDefineRows,
        CodeDataField.UserDefineColumns => _UserDefineColumns,
        CodeDataField.UserDefineDataMode => _UserDefineDataMode,
        >= CodeDataField.TextHeight and <= CodeDataField.IsFlippedY =>
            ReadPreparedCodeTextData(field),
        > CodeDataField.IsFlippedY when this is QrCode qr =>
            qr.ReadPreparedQrData(field),
        _ => throw new ArgumentOutOfRangeException(nameof(field))
    };

    /// <summary>
    /// Inverse of ReadPreparedCodeData: unboxes value and writes the backing field directly,
    /// bypassing any property setter. Each cast needs the exact boxed type, so a boxed int offered
    /// for a double field throws InvalidCastException. IsPreparedCodeType applies the same type
    /// rules as these casts.
    /// </summary>
    private void InstallPreparedCodeData(CodeDataField field, object value)
    {
        switch (field)
        {
            // A null content is accepted, since casting null to string succeeds.
            case CodeDataField.Content: _Content = (string)value; break;
            case CodeDataField.UserDefineMatrixContent: _UserDefineMatrixContent = (string)value; break;
            case CodeDataField.Invert: _Invert = (bool)value; break;
            case CodeDataField.Format: _Format = (BarcodeFormat)value; break;
            case CodeDataField.CodeWidth: _Width = (double)value; break;
            case CodeDataField.CodeHeight: _Height = (double)value; break;
            case CodeDataField.GenerateFaces: _GenerateFaces = (bool)value; break;
            case CodeDataField.DataMatrixErrorCorrectionLevel:
                _DataMatrixErrorCorrectionLevel = (int)value; break;
            case CodeDataField.DataMatrixDrawMode:
                _DataMatrixDrawMode = (DataMatrixDrawMode)value; break;
            case CodeDataField.DataMatrixDotMultiplier:
                _DataMatrixDotMultiplier = (int)value; break;
            case CodeDataField.DataMatrixRectangleModuleRatio:
                _DataMatrixRectangleModuleRatio = (double)value; break;
            case CodeDataField.DataMatrixBlackWhiteInvert:
                _DataMatrixBlackWhiteInvert = (bool)value; break;
            case CodeDataField.DataMatrixSymbolSize:
                // The nullable cast lets null clear the symbol size, which IsPreparedCodeType also
                // allows.
                _DataMatrixSymbolSize = (DataMatrixSize?)value; break;
            case CodeDataField.DataMatrixDeleteCenter:
                _DataMatrixDeleteCenter = (bool)value; break;
            case CodeDataField.DataMatrixDeleteCenterCount:
                _DataMatrixDeleteCenterCount = (int)value; break;
            case CodeDataField.QuietZoneTopRatio: _QuietZoneTopRatio = (double)value; break;
            case CodeDataField.QuietZoneLeftRatio: _QuietZoneLeftRatio = (double)value; break;
            case CodeDataField.QuietZoneRightRatio: _QuietZoneRightRatio = (double)value; break;
            case CodeDataField.QuietZoneBottomRatio: _QuietZoneBottomRatio = (double)value; break;
            case CodeDataField.DataMatrixEncoding: _DataMatrixEncoding = (int)value; break;
            case CodeDataField.UserDefineRows: _UserDefineRows = (int)value; break;
            case CodeDataField.UserDefineColumns: _UserDefineColumns = (int)value; break;
            case CodeDataField.UserDefineDataMode: _UserDefineDataMode = (int)value; break;
            // Same enum range as in ReadPreparedCodeData, so reading and writing route text fields
            // to matching helpers.
            case >= CodeDataField.TextHeight and <= CodeDataField.IsFlippedY:
                InstallPreparedCodeTextData(field, value); break;
            default:
                // On a QrCode every field not matched above is handed to InstallPreparedQrData,
                // not only members after IsFlippedY; on any other code it throws.
                if (this is QrCode qr) qr.InstallPreparedQrData(field, value);
                else throw new ArgumentOutOfRangeException(nameof(field));
                break;
        }
    }

    /// <summary>
    /// Wraps the draft values, the owner document and this shape in a PreparedCodeData, passing
    /// false as its last argument; PrepareCodeGeometryEdit uses it to carry the field changes.
    /// </summary>
    internal PreparedObjectEditPart PrepareCodeDataEdit(
        Model owner, IReadOnlyDictionary<CodeDataField, object> values) =>
        new PreparedCodeData(owner, this, values, false);

    /// <summary>
    /// Throws unless document, body and engraving config still form one consistent graph. This
    /// shape must sit on body, body must belong to and be contained in owner, and this shape's
    /// owner document must be owner. The shape's Engraving must be config, and looking up the Guid
    /// of body, this shape and config in owner must return those same instances. Short-circuit
    /// order means config.Guid is read only once config is known to be non-null.
    /// </summary>
    private void ValidatePreparedCodeOwner(Model owner, Body body,
        EngravingConfig config)
    {
        if (owner == null || body == null || Body != body || body.Model != owner ||
            OwnerDocument != owner || !owner.Contains(body) ||
            owner.FindInstance(body.Guid) != body ||
            owner.FindInstance(Guid) != this || Engraving != config ||
            config == null || owner.FindInstance(config.Guid) != config)
            throw new InvalidOperationException(
                "The prepared code no longer belongs to its captured document.");
    }
    /// <summary>
    /// Checks a boxed value against the exact type InstallPreparedCodeData will cast it to. Null
    /// passes only for Content, UserDefineMatrixContent, DataMatrixSymbolSize and
    /// CustomDisplayTemplate. A boxed int for a double field fails, because the is-pattern does not
    /// convert numerics, and any field not listed returns false.
    /// </summary>
    private static bool IsPreparedCodeType(CodeDataField field, object value) =>
        field switch
        {
            CodeDataField.Content => value is null or string,
            CodeDataField.UserDefineMatrixContent => value is null or string,
            CodeDataField.Invert => value is bool,
            CodeDataField.Format => value is BarcodeFormat,
            CodeDataField.CodeWidth or CodeDataField.CodeHeight => value is double,
            CodeDataField.GenerateFaces => value is bool,
            CodeDataField.DataMatrixErrorCorrectionLevel => value is int,
            CodeDataField.DataMatrixDrawMode => value is DataMatrixDrawMode,
            CodeDataField.DataMatrixDotMultiplier => value is int,
            CodeDataField.DataMatrixRectangleModuleRatio => value is double,
            CodeDataField.DataMatrixBlackWhiteInvert => value is bool,
            CodeDataField.DataMatrixSymbolSize => value is null or DataMatrixSize,
            CodeDataField.DataMatrixDeleteCenter => value is bool,
            CodeDataField.DataMatrixDeleteCenterCount => value is int,
            CodeDataField.QuietZoneTopRatio or CodeDataField.QuietZoneLeftRatio or
                CodeDataField.QuietZoneRightRatio or
                CodeDataField.QuietZoneBottomRatio => value is double,
            CodeDataField.DataMatrixEncoding => value is int,
            CodeDataField.UserDefineRows or CodeDataField.UserDefineColumns or
                CodeDataField.UserDefineDataMode => value is int,
            CodeDataField.TextHeight or CodeDataField.TextSingleHeight or
                CodeDataField.TextSpacing or
                CodeDataField.CharSpacing => value is double,
            CodeDataField.SpacingMode => value is TextSpacingMode,
            CodeDataField.ScaleX or CodeDataField.ScaleY or
                CodeDataField.SkewAngle or CodeDataField.SkewAngleY => value is double,
            CodeDataField.IsMirrored or CodeDataField.IsFlippedY or
                CodeDataField.ShowText => value is bool,
            CodeDataField.FontSize or CodeDataField.TextMargin or
                CodeDataField.TextScaleX or CodeDataField.TextOffsetX or
                CodeDataField.TextOffsetY or CodeDataField.TextCharSpacing => value is double,
            CodeDataField.TextFixedSizeEnabled => value is bool,
            CodeDataField.TextFixedWidth or CodeDataField.TextFixedHeight => value is double,
            CodeDataField.CustomDisplayEnabled => value is bool,
            CodeDataField.CustomDisplayTemplate => value is null or string,
            CodeDataField.TextPenIndex => value is int,
            CodeDataField.SizeMode => value is QrSizeMode,
            CodeDataField.CellWidth or CodeDataField.CellHeight => value is double,
            _ => false
        };

    /// <summary>
    /// Builds a fresh QrCode and installs the given values into it, so sizing questions about the
    /// draft can be answered without touching this shape. Fields missing from values keep the new
    /// instance's defaults. A non-null effectiveContent is installed last, so it overrides any
    /// Content in values.
    /// </summary>
    private QrCode CreatePreparedSizingProbe(
        IReadOnlyDictionary<CodeDataField, object> values, string effectiveContent)
    {
        var probe = new QrCode();
        foreach (var (field, value) in values)
            probe.InstallPreparedCodeData(field, value);
        if (effectiveContent != null)
            probe.InstallPreparedCodeData(CodeDataField.Content, effectiveContent);
        return probe;
    }

    private (double Width, double Height) ResolvePreparedCodeFrame(
        IReadOnlyDictionary<CodeDataField, object> values, string effectiveContent)
    {
        // Fixed-cell QR sizing takes the frame from the probe; every other case reads CodeWidth
        // and CodeHeight directly. The indexer throws KeyNotFoundException when a needed key is
        // absent, so values must hold SizeMode for a QrCode and both size fields in all other
        // cases.
        if (this is QrCode && values[CodeDataField.SizeMode] is QrSizeMode.FixedCell)
            return CreatePreparedSizingProbe(values, effectiveContent).
                GetCurrentCodeFrameDimensions();
        return ((double)values[CodeDataField.CodeWidth],
            (double)values[CodeDataField.CodeHeight]);
    }
    #endregion
    /// <summary>
    /// Turns a requested display width and/or height into a prepared edit. The size goes into draft
    /// code fields, and the final frame is resolved from the merged data. The result pairs those
    /// fields with the old display bounds and a new frame centered on the origin. A null width or
    /// height adds nothing to the draft for that axis.
    /// </summary>
    internal PreparedCurveGeometry PrepareCodeGeometryEdit(
        Model owner, double? width, double? height,
        IReadOnlyDictionary<CodeDataField, object> codeDraft = null)
    {
        var oldBounds = GetDisplayBounds();
        if (!oldBounds.IsValid)
            throw new InvalidOperationException("The code frame is unavailable.");
        // Copies the draft so the caller's dictionary is never modified; only values, not final,
        // is handed to PrepareCodeDataEdit.
        var values = codeDraft == null
            ? new Dictionary<CodeDataField, object>()
            : new Dictionary<CodeDataField, object>(codeDraft);
        // final starts from the shape's captured current data and is overlaid with the draft, so
        // the probe and the frame see the complete post-edit state.
        var final = CapturePreparedCodeData();
        // Writes one derived size into both dictionaries, rejecting non-finite or non-positive
        // sizes. If the draft already sets the field, the two values must agree within 1e-10 times
        // max(1, |value|), and the draft's value is kept. For example, a draft CellWidth of 0.5
        // with width 10 over 20 columns gives 0.5 and passes, while a draft of 0.6 throws.
        void Set(CodeDataField field, double value)
        {
            if (!double.IsFinite(value) || value <= 0)
                throw new ArgumentOutOfRangeException(field.ToString());
            if (values.TryGetValue(field, out var existing))
            {
                if (existing is not double expected || Math.Abs(expected - value) >
                    1e-10 * Math.Max(1, Math.Abs(value)))
                    throw new ArgumentException(
                        "The cell size and Body size contain conflicting dimensions.");
                value = expected;
            }
            values[field] = value;
            final[field] = value;
        }
        // Runs before any Set call, so final already carries the draft when the probe is built.
        foreach (var (field, value) in values) final[field] = value;
        // With auto text the probe encodes the effective content; otherwise null keeps the Content
        // taken from final.
        var effective = AutoTextEnabled ? GetEffectiveCodeContent() : null;
        var probe = this is QrCode ? CreatePreparedSizingProbe(final, effective) : null;
        var cols = 1;
        var rows = 1;
        // Only a QrCode probe reporting fixed cell size switches the request to per-cell fields,
        // and its matrix size is queried only when a dimension was requested. Example: width 25 on
        // a 25-column matrix sets CellWidth to 1. Without fixed cells, cols and rows stay 1, so
        // the width goes to CodeWidth unchanged.
        var qr = probe?.UsesFixedCellSize == true;
        if (qr && (width.HasValue || height.HasValue) &&
            !probe.TryGetMatrixDimensions(out cols, out rows))
            throw new ArgumentException(
                "The final code matrix is unavailable.");
        if (width.HasValue)
            Set(qr ? CodeDataField.CellWidth : CodeDataField.CodeWidth,
                width.Value / cols);
        if (height.HasValue)
            Set(qr ? CodeDataField.CellHeight : CodeDataField.CodeHeight,
                height.Value / rows);
        var codeData = PrepareCodeDataEdit(owner, values);
        // Resolved from final after Set has written the new sizes, so a fixed-cell QR frame
        // reflects the new cell size.
        var frame = ResolvePreparedCodeFrame(final, effective);
        var targetW = frame.Width;
        var targetH = frame.Height;
        if (!double.IsFinite(targetW) || !double.IsFinite(targetH) ||
            targetW <= 0 || targetH <= 0)
            throw new ArgumentException(
                "The code dimensions must form a finite frame.");
        // The new bounds are centered at the origin: a 20 by 10 frame gives (-10, -5) to (10, 5).
        return new PreparedCurveGeometry(codeData, oldBounds,
            new DisplayBounds2D(-targetW / 2, -targetH / 2,
                targetW / 2, targetH / 2));
    }

    /// <summary>
    /// True only for a QrCode with a two-dimensional format and a non-null Engraving that has
    /// UseQrModuleEngraving set. The conditional operator binds looser than &amp;&amp;, so both
    /// tests together form its condition.
    /// </summary>
    internal bool UsesQrModuleEngraving =>
        this is QrCode && Is2DFormat(Format) ? Engraving?.UseQrModuleEngraving == true : false;

    /// <summary>
    /// Divides the code frame by the matrix size to get one module's size, using absolute values
    /// because frame dimensions may be negative. A 20 by -20 frame on a 25 by 25 matrix yields 0.8
    /// by 0.8. Outputs stay 0 when it returns false. Only ArgumentException and
    /// InvalidOperationException become false; other exceptions still propagate.
    /// </summary>
    internal bool TryGetQrModuleSize(out double width, out double height)
    {
        width = height = 0;
        try
        {
            if (!TryCreateDirectMatrix(out var info) || !info.IsTwoDimensional ||
                info.Matrix.Width <= 0 || info.Matrix.Height <= 0)
                return false;
            var (routeWidth, routeHeight) = GetCodeFrameDimensions(info.Matrix);
            width = Math.Abs(routeWidth) / info.Matrix.Width;
            height = Math.Abs(routeHeight) / info.Matrix.Height;
            return width > 0 && height > 0;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Appends the engraving paths and points for every drawn module to lines and points, in frame
    /// coordinates. One template cell is built from the module size and Engraving, then offset to
    /// each module. Engraving is read without a null check, so it must be set.
    /// </summary>
    private void BuildQrModuleGeometry(CodeMatrix matrix, bool invert,
        List<Pnt2d[]> lines, List<Pnt2d> points)
    {
        if (matrix.Width <= 0 || matrix.Height <= 0) return;
        var (routeWidth, routeHeight) = GetCodeFrameDimensions(matrix);
        var mw = Math.Abs(routeWidth) / matrix.Width;
        var mh = Math.Abs(routeHeight) / matrix.Height;
        var module = QrModuleGeometry.BuildCell(mw, mh, Engraving);
        var modules = new List<(int X, int Y)>();
        // With interleaving, two passes split the modules like a checkerboard. Pass 0 collects
        // cells with even x + y and pass 1 odd ones, so each drawn module appears once and
        // orthogonal neighbours fall into different passes. Otherwise modules are listed row by
        // row.
        var dither = Engraving.QrModuleInterleaved ? 2 : 1;
        for (var pass = 0; pass < dither; pass++)
            for (var y = 0; y < matrix.Height; y++)
                for (var x = 0; x < matrix.Width; x++)
                    if (_ShouldDrawModule(matrix, x, y, invert) &&
                        (dither == 1 || (x + y) % 2 == pass))
                        modules.Add((x, y));
        // The totals are multiplied in long. The checked cast throws OverflowException when the
        // point total exceeds int.MaxValue, before any geometry is appended.
        checked
        {
            QrModuleGeometry.EnsureCapacity(
                (int)((long)module.PointCount * modules.Count),
                (long)module.Lines.Count * modules.Count);
        }
        // The signs of the frame dimensions mirror the output along each axis, while module
        // offsets come from the absolute sizes.
        var sign = Math.Sign(routeWidth);
        var yAxis = Math.Sign(routeHeight);
        // Merged-cell line fill replaces the per-module template: the cells, passed through
        // HideBridgeCell, become merged lines, no points are added, and the method returns early.
        if (Engraving.EngravingStyle == QREngravingStyle.LineFill &&
            Engraving.FillStyle == LineFillStyle.MergedCell)
        {
            foreach (var merged in QrModuleGeometry.BuildMergedLines(
                modules.Select(cell => HideBridgeCell(matrix, cell.X, cell.Y)).ToArray(),
                Engraving))
                lines.Add(merged.Select(point => new Pnt2d(sign * point.X, yAxis * point.Y)).ToArray());
            return;
        }
        foreach (var (col, row) in modules)
        {
            var baseX = col * mw;
            // Matrix row 0 is the top, so rows are flipped to grow upward: with Height 21, row 0
            // gets baseY 20 * mh and row 20 gets 0.
            var baseY = (matrix.Height - row - 1) * mh;
            foreach (var route in module.Lines)
                lines.Add(route.Select(point => new Pnt2d(
                    sign * (baseX + point.X), yAxis * (baseY + point.Y))).ToArray());
            foreach (var point in module.Points)
                points.Add(new Pnt2d(sign * (baseX + point.X),
                    yAxis * (baseY + point.Y)));
        }
    }

    /// <summary>
    /// Converts the module geometry into an OCCT compound: each point becomes a vertex with
    /// tolerance 1e-7, and each route becomes a polygon wire in the z = 0 plane.
    /// </summary>
    protected TopoDS_Shape BuildQrModuleShape(CodeMatrix matrix, bool invert)
    {
        var lines = new List<Pnt2d[]>();
        var points = new List<Pnt2d>();
        BuildQrModuleGeometry(matrix, invert, lines, points);
        var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        // One counter spans both vertices and polygon points, so 4 MiB of memory headroom is
        // requested after every 4096 points, at counts 4096, 8192 and so on.
        var polls = 0;
        foreach (var point in points)
        {
            if ((++polls & 4095) == 0)
                SurfaceMeshMemoryBudget.EnsureMappingHeadroom(4L * 1024 * 1024);
            var vertex = new TopoDS_Vertex();
            builder.MakeVertex(vertex, new Pnt(point.X, point.Y, 0), 1e-7);
            builder.Add(compound, vertex);
        }
        foreach (var route in lines)
        {
            var polygon = new BRepBuilderAPI_MakePolygon();
            foreach (var point in route)
            {
                if ((++polls & 4095) == 0)
                    SurfaceMeshMemoryBudget.EnsureMappingHeadroom(4L * 1024 * 1024);
                polygon.Add(new Pnt(point.X, point.Y, 0));
            }
            // If the polygon builder cannot finish a route, the whole shape fails rather than
            // leaving that cell out.
            if (!polygon.IsDone())
                throw new InvalidOperationException("二维码单元轨迹无法生成。");
            builder.Add(compound, polygon.Wire());
        }
        // The mode flags are set only after the compound is built. Point-cloud mode means points
        // but no lines, wire-cloud mode means at least one line, and both are false for an empty
        // result.
        IsPointCloudMode = points.Count > 0 && lines.Count == 0;
        IsWireCloudMode = lines.Count > 0;
        return compound;
    }

    /// <summary>
    /// Returns false with parts null unless QR module engraving applies; that check also ensures
    /// Engraving is non-null before BuildQrModuleGeometry reads it.
    /// </summary>
    private bool TryBuildQrModuleMarkingParts(DirectCodeMatrixInfo info, out List<MarkingPart> parts)
    {
        parts = null;
        if (!UsesQrModuleEngraving)
            return false;
        var lines = new List<Pnt2d[]>();
        var points = new List<Pnt2d>();
        BuildQrModuleGeometry(info.Matrix, info.EffectiveInvert, lines, points);
        // The geometry follows the matrix's effective inversion, while the quiet-zone frame is
        // added when the shape's own Invert flag is set. The last argument tells the frame whether
        // the engraving style is point cloud.
        if (Invert)
            _AddQuietZoneFrame(
                info.Matrix, lines, points,
                Engraving.EngravingStyle == QREngravingStyle.PointCloud);
        // All module geometry goes into a single MarkingPart, which is then transformed using the
        // matrix info.
        parts = new List<MarkingPart> { new MarkingPart(null, lines, points) };
        TransformMarkingParts(parts, info, parts[0]);
        return true;
    }

    /// <summary>
    /// ReadCode128Patterns runs once, on first access to Value, and Lazy's default mode makes that
    /// initialization thread-safe.
    /// </summary>
    private static readonly Lazy<string[]> Code128SubsetPatterns = new(ReadCode128Patterns);

    /// <summary>
    /// Pairs each square Data Matrix size with its side length in modules, ascending from 10 to
    /// 144.
    /// </summary>
    private static readonly (DataMatrixSize Size, int Side)[] DataMatrixSquareSizes =
    [
        (DataMatrixSize.Square10,10),(DataMatrixSize.Square12,12),(DataMatrixSize.Square14,14),
        (DataMatrixSize.Square16,16),(DataMatrixSize.Square18,18),(DataMatrixSize.Square20,20),
        (DataMatrixSize.Square22,22),(DataMatrixSize.Square24,24),(DataMatrixSize.Square26,26),
        (DataMatrixSize.Square32,32),(DataMatrixSize.Square36,36),(DataMatrixSize.Square40,40),
        (DataMatrixSize.Square44,44),(DataMatrixSize.Square48,48),(DataMatrixSize.Square52,52),
        (DataMatrixSize.Square64,64),(DataMatrixSize.Square72,72),(DataMatrixSize.Square80,80),
        (DataMatrixSize.Square88,88),(DataMatrixSize.Square96,96),(DataMatrixSize.Square104,104),
        (DataMatrixSize.Square120,120),(DataMatrixSize.Square132,132),(DataMatrixSize.Square144,144)
    ];

    /// <summary>
    /// Reports whether a module is drawn. Coordinates outside the matrix count as unset, so
    /// neighbours can be probed at the border. Inversion flips the raw bit, and with
    /// DataMatrixDeleteCenter a centered square of DataMatrixDeleteCenterCount modules is cleared.
    /// </summary>
    private bool IsDataMatrixModuleSet(int x, int y, ref DataMatrixBuildContext state)
    {
        if (x < 0 || x >= state.cols || y < 0 || y >= state.rows) return false;
        if (!(state.invert ? !state.matrix[x, y] : state.matrix[x, y])) return false;
        if (DataMatrixDeleteCenter)
        {
            var center = DataMatrixDeleteCenterCount;
            // Integer division centers the hole, rounding toward the top-left. Cols 20 with count
            // 6 gives left 7 and clears columns 7 to 12. Cols 21 clears the same columns, leaving
            // 7 on the left and 8 on the right.
            var left = (state.cols - center) / 2;
            var top = (state.rows - center) / 2;
            if (x >= left && x < left + center && y >= top && y < top + center)
                return false;
        }
        return true;
    }

    private void AddDataMatrixEdge(Pnt start, Pnt end, ref DataMatrixBuildContext state)
    {
        // Skips edges between points closer than 1e-9, so no edge is requested from coincident
        // points.
        if (start.Distance(end) <= 1e-9) return;
        state.builder.Add(state.compound, new BRepBuilderAPI_MakeEdge(start, end).Edge());
    }

    protected readonly partial struct CodeMatrix
    {
        public readonly int Width;
        public readonly int Height;
        /// <summary>
        /// Row-major module bits; the indexer expects at least Width * Height entries.
        /// </summary>
        private readonly bool[] _Data;

        /// <summary>
        /// Stores the array reference as given, without copying or checking its length.
        /// </summary>
        public CodeMatrix(int width, int height, bool[] data)
        {
            Width = width;
            Height = height;
            _Data = data;
        }

        /// <summary>
        /// Row-major lookup: on a 21-wide matrix, (3, 2) reads index 45. Only the array's own
        /// bounds are checked, so an x past Width reads into the next row.
        /// </summary>
        public bool this[int x, int y] => _Data[y * Width + x];

        /// <summary>
        /// 用 1/0 字节行构建矩阵，并按单元格尺寸外扩静区。
        /// </summary>
        public static CodeMatrix FromRows(IReadOnlyList<byte[]> rows, int marginModules) =>
            FromRows(rows, marginModules, marginModules, marginModules, marginModules);
    }
}
