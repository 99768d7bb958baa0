/*
 * Converts several correction-table formats into one layout of 65×65 points, 12 bytes each,
 * holding signed 32-bit little-endian X, Y and Z values that are ten times the controller units.
 * Import picks a parser by file extension: COR and SCX are validated and copied, XML and TSC are
 * parsed as text, and CTB and GCD are read as 16-bit binary grids. Mm3dCorrectionTableBuilder then
 * adds lens-geometry deltas (shear, trapezoid, distortion) to the X and Y values of such a table.
 * RebaseNativeStored swaps one geometry's contribution for another's in a finished table. Values
 * out of range throw rather than being clamped.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Xml;

namespace TELVIBEX.Core.Laser.Calibration;

public static class Mm3dCorrectionBaseImport
{
    /// <summary>
    /// The gcdZOffset parameter is used only for GCD. Its default maps the unsigned Z word onto the
    /// signed range, so a raw value of 32768 becomes a Z of 0.
    /// </summary>
    public static byte[] Import(string extension, byte[] bytes, int gcdZOffset = short.MinValue)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // A null extension stays null, matches no format and ends in NotSupportedException. Case
        // and a leading dot are ignored.
        extension = extension?.Trim().TrimStart('.').ToUpperInvariant();
        // The input is returned as a clone, so changing the result never changes the caller's
        // array.
        if (extension is "COR" or "SCX") { Mm3dFullFieldCalibration.ValidateRawCor(bytes); return (byte[])bytes.Clone(); }
        if (extension == "XML") return ImportXml(bytes);
        if (extension == "TSC") return ImportTsc(bytes).CorBytes;
        if (extension is not ("CTB" or "GCD")) throw new NotSupportedException(
            "支持已核证的 SCX、COR、CTB、GCD、MM3D XML 及 Canon TSC 校正基础表。");
        // Both formats hold 4225 (65×65) points. CTB stores two planes of u16 (X then Y), 4 bytes
        // per point. GCD interleaves u16 Z, i16 X and i16 Y, 6 bytes per point.
        int expected = 4225 * (extension == "CTB" ? 4 : 6);
        if (bytes.Length != expected) throw new InvalidDataException($"{extension} 长度必须为 {expected} 字节。");
        var result = new byte[Mm3dFullFieldCalibration.ScxByteLength];
        // If the first word plus the 65th word (byte 128) is below 32767, the CTB planes are read
        // column-major. Otherwise they are read row-major.
        bool ctbDirect = extension == "CTB" && U16(0) + U16(128) < 32767;
        for (int row = 0; row < 65; row++) for (int column = 0; column < 65; column++)
        {
            int index = row * 65 + column;
            int dxUnits, dyUnits, dzUnits;
            // CTB holds absolute positions, so the ideal grid position of 1024 per step is
            // subtracted. For example, column 3 stored as 3100 gives dx = 3100 − 3072 = 28. The Y
            // plane starts PointsPerPlane words in.
            if (extension == "CTB") { int raw = ctbDirect ? column * 65 + row : index; dxUnits = U16(raw * 2) - column * 1024; dyUnits = U16((Mm3dFullFieldCalibration.PointsPerPlane + raw) * 2) - row * 1024; dzUnits = 0; }
            else { dxUnits = I16(index * 6 + 2); dyUnits = I16(index * 6 + 4); dzUnits = checked(U16(index * 6) + gcdZOffset); }
            // X and Y must fit a signed 14-bit delta. Z only has to fit a short.
            if (dxUnits is < -8192 or > 8191
                || dyUnits is < -8192 or > 8191
                || dzUnits is < short.MinValue or > short.MaxValue)
                throw new InvalidDataException($"{extension} 点 {index + 1} 含越界修正量，已拒绝而未截断。");
            // Each value is stored times ten at 12 bytes per point, so dx 28 is written as 280.
            BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(index * 12, 4), dxUnits * 10);
            BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(index * 12 + 4, 4), dyUnits * 10);
            BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(index * 12 + 8, 4), dzUnits * 10);
        }
        return result;
        // These local helpers read from the captured input at byte offsets. Both return int, so
        // the arithmetic above cannot overflow a short.
        int I16(int offset) => BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(offset, 2));
        int U16(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset, 2));
    }

    /// <summary>
    /// Matches axis elements by local name anywhere in the document, so namespaces are ignored.
    /// DTDs are prohibited and no resolver is set, so no external content is loaded.
    /// </summary>
    public static byte[] ImportXml(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length > 2_000_000) throw new InvalidDataException("校正 XML 文件超过合理大小。");
        using var stream = new MemoryStream(bytes, writable: false);
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
            MaxCharactersInDocument = 2_000_000,
        };
        using var reader = XmlReader.Create(stream, settings);
        System.Xml.Linq.XDocument document;
        try { document = System.Xml.Linq.XDocument.Load(reader); }
        catch (XmlException ex) { throw new InvalidDataException("校正 XML 格式无效。", ex); }
        var result = new byte[Mm3dFullFieldCalibration.ScxByteLength];
        for (int axis = 0; axis < 3; axis++)
        {
            string tag = ((string[])["x-axis", "y-axis", "z-axis"])[axis];
            var nodes = document.Descendants().Where(e => e.Name.LocalName == tag).ToArray();
            // Each axis must appear exactly once and contain only text. A nested element is
            // rejected.
            if (nodes.Length != 1 || nodes[0].HasElements)
                throw new InvalidDataException("MM3D XML 必须有唯一的 x-axis、y-axis、z-axis 数值平面。");
            // Values may be separated by commas or any whitespace, and empty pieces are dropped.
            string[] values = nodes[0].Value.Split([',', ' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (values.Length != Mm3dFullFieldCalibration.PointsPerPlane)
                throw new InvalidDataException($"{tag} 必须包含 {Mm3dFullFieldCalibration.PointsPerPlane} 个有符号修正量。");
            for (int i = 0; i < values.Length; i++)
            {
                // Only integers that fit a short are accepted, so decimals fail. X and Y must also
                // fit the signed 14-bit range, while Z may use the full short range.
                if (!short.TryParse(values[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out short units)
                    || (axis < 2 && units is < -8192 or > 8191))
                    throw new InvalidDataException($"{tag} 第 {i + 1} 项超出范围，已拒绝而未截断。");
                BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(i * 12 + axis * 4, 4), units * 10);
            }
        }
        return result;
    }

    /// <summary>
    /// 导入 Canon TSC 文本。只接受两个 65x65 FK 平面及共 19 行参数，
    /// 保留 Canon 参数供审计，但绝不把它们应用到运动或聚焦。
    /// </summary>
    public static Mm3dCanonTscImportResult ImportTsc(byte[] bytes, int galvoIntRange = 65_536)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Only the ranges 65535 and 65536 are accepted.
        if (bytes.Length > 2_000_000 || galvoIntRange is not (65_535 or 65_536))
            throw new InvalidDataException("TSC 大小或控制器坐标范围无效。");
        // The BOM is stripped, and because blank lines are dropped, the count below only counts
        // non-empty lines.
        string[] lines = System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF')
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        const int expected = Mm3dFullFieldCalibration.PointsPerPlane * 2 + 19;
        if (lines.Length != expected)
            throw new InvalidDataException("Canon TSC 必须包含两个 65×65 平面及 19 项参数，未知变体不能导入。");
        var values = new double[lines.Length];
        for (int i = 0; i < lines.Length; i++)
        {
            if (!double.TryParse(lines[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) || !double.IsFinite(values[i]))
                throw new InvalidDataException($"TSC 第 {i + 1} 行不是有限数值。");
        }
        // The last 19 values are the parameters. The first two planes hold the X and Y
        // corrections.
        var canon = values.Skip(Mm3dFullFieldCalibration.PointsPerPlane * 2).ToArray();
        // The larger of parameters 9 and 10, scaled by 1.1, must be positive. Because it is
        // multiplied and then divided out below, it mostly changes only rounding.
        double field = Math.Max(canon[9], canon[10]) * 1.1d;
        if (!double.IsFinite(field) || field <= 0d) throw new InvalidDataException("TSC 的 XY 幅面参数必须为正。");
        var result = new byte[Mm3dFullFieldCalibration.ScxByteLength];
        for (int row = 0; row < 65; row++) for (int column = 0; column < 65; column++)
        {
            for (int axis = 0; axis < 2; axis++)
            {
                // The X plane is read row-major and the Y plane column-major, and both are written
                // to the same row-major output point.
                int index = axis == 0 ? row * 65 + column : Mm3dFullFieldCalibration.PointsPerPlane + column * 65 + row;
                // The value is narrowed to float before scaling by the fixed factor, the galvo
                // range and 10.
                double gcode = (float)values[index] * (field * 9.5367431640625e-07) / field * galvoIntRange * 10d;
                // The bounds are the 14-bit range times ten (−8192×10 to 8191×10).
                if (!double.IsFinite(gcode) || gcode < -81920d
                    || gcode > 81910d)
                    throw new InvalidDataException("TSC 包含超范围修正量，已拒绝而未截断。");
                // The cast truncates toward zero. The Z slot of every point stays zero.
                BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan((row * 65 + column) * 12 + axis * 4, 4), checked((int)gcode));
            }
        }
        return new Mm3dCanonTscImportResult(result, Array.AsReadOnly(canon), galvoIntRange);
    }
}

/// <summary>
/// Holds a converted TSC table with its 19 raw parameters and the galvo range used.
/// </summary>
public sealed class Mm3dCanonTscImportResult
{
    private readonly byte[] _bytes;
    internal Mm3dCanonTscImportResult(byte[] bytes, IReadOnlyList<double> parameters, int galvoRange)
    { _bytes = bytes; CanonParameters = parameters; GalvoIntRange = galvoRange; }
    /// <summary>
    /// Each read returns a fresh copy, so callers cannot change the stored table.
    /// </summary>
    public byte[] CorBytes => (byte[])_bytes.Clone();
    public IReadOnlyList<double> CanonParameters { get; }
    public int GalvoIntRange { get; }
    public string ParameterPolicy => "PRESERVED_FOR_REVIEW_NOT_APPLIED_TO_SOLROVIA_MOTION_OR_FOCUS";
}

public static class Mm3dCorrectionTableBuilder
{
    public const int GalvoIntegerRange = 65_536;

    /// <summary>
    /// Rejects any point whose resulting delta, divided by ten, falls outside the signed 14-bit
    /// range. BuildNativeStored skips that check and only enforces int32 bounds.
    /// </summary>
    public static byte[] Build(ReadOnlySpan<byte> sourceScx, Mm3dLensGeometry geometry)
        => BuildCore(sourceScx, geometry, validateControllerRange: true);

    public static byte[] BuildNativeStored(ReadOnlySpan<byte> sourceScx, Mm3dLensGeometry geometry)
        => BuildCore(sourceScx, geometry, validateControllerRange: false);

    /// <summary>
    /// Builds geometry-only tables from a zero base for both geometries. For each point's X and Y
    /// it computes final − original + current in long, so that overflow is detected. For example,
    /// 500 − 120 + 80 = 460. Z is copied unchanged.
    /// </summary>
    public static byte[] RebaseNativeStored(
        ReadOnlySpan<byte> finalCor, Mm3dLensGeometry original, Mm3dLensGeometry current)
    {
        if (finalCor.Length != Mm3dFullFieldCalibration.ScxByteLength)
            throw new InvalidDataException("The original final COR has an invalid length.");
        var originalRaw = BuildNativeStored(new byte[Mm3dFullFieldCalibration.ScxByteLength], original);
        var currentRaw = BuildNativeStored(new byte[Mm3dFullFieldCalibration.ScxByteLength], current);
        var result = finalCor.ToArray();
        for (int point = 0; point < result.Length; point += 12)
        for (int axis = 0; axis < 2; axis++)
        {
            int offset = point + axis * 4;
            long value = (long)BinaryPrimitives.ReadInt32LittleEndian(finalCor.Slice(offset, 4))
                - BinaryPrimitives.ReadInt32LittleEndian(originalRaw.AsSpan(offset, 4))
                + BinaryPrimitives.ReadInt32LittleEndian(currentRaw.AsSpan(offset, 4));
            if (value is < int.MinValue or > int.MaxValue)
                throw new InvalidDataException("The edited native COR exceeds signed-i32 storage.");
            BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(offset, 4), (int)value);
        }
        return result;
    }

    /// <summary>
    /// The source table is copied and grid points are centred on zero. For example, with a 100 mm
    /// field and 65 points per axis, spacing is 1.5625 mm, column 0 sits at −50 mm and unitsPerMm
    /// is 655.36. Each delta is (ideal − transformed) × unitsPerMm × 10.
    /// </summary>
    private static byte[] BuildCore(ReadOnlySpan<byte> sourceScx, Mm3dLensGeometry geometry, bool validateControllerRange)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        geometry.Validate();
        if (sourceScx.Length != Mm3dFullFieldCalibration.ScxByteLength)
            throw new InvalidDataException($"MM3D SCX must contain exactly {Mm3dFullFieldCalibration.ScxByteLength} bytes.");
        var result = sourceScx.ToArray();
        double field = geometry.FieldMm;
        double spacing = field / (Mm3dFullFieldCalibration.PointsPerAxis - 1);
        double unitsPerMm = GalvoIntegerRange / field;
        // The orthogonality angles are in degrees and are negated before taking the tangent.
        double tangentX = Math.Tan(-geometry.OrthoX * (Math.PI / 180.0));
        double tangentY = Math.Tan(-geometry.OrthoY * (Math.PI / 180.0));
        for (int row = 0; row < Mm3dFullFieldCalibration.PointsPerAxis; row++)
        {
            // This is the row's Y coordinate, shared by every column in the row.
            double input = row * spacing - field / 2.0;
            for (int column = 0; column < Mm3dFullFieldCalibration.PointsPerAxis; column++)
            {
                double sourceX = column * spacing - field / 2.0;
                var (outputX, outputY) = Transform(sourceX, input, geometry, tangentX, tangentY);
                int point = (row * Mm3dFullFieldCalibration.PointsPerAxis + column) * 12;
                AddRawDelta(result.AsSpan(point, 4), (sourceX - outputX) * unitsPerMm * 10.0, column, row, "X", validateControllerRange);
                AddRawDelta(result.AsSpan(point + 4, 4), (input - outputY) * unitsPerMm * 10.0, column, row, "Y", validateControllerRange);
            }
        }
        return result;
    }

    /// <summary>
    /// Applies shear, then a trapezoid term of 4·x·y/field², then distortion. Each distortion
    /// coefficient is chosen by the sign of its coordinate after the earlier steps.
    /// </summary>
    private static (double X, double Y) Transform(double x, double y, Mm3dLensGeometry g, double tangentX, double tangentY)
    {
        (x, y) = (x + tangentX * y, y + tangentY * x);
        double product = y * x;
        double fieldSquared = g.FieldMm * g.FieldMm;
        x += product * 4.0 * -g.TrapezoidX / fieldSquared;
        y += product * 4.0 * -g.TrapezoidY / fieldSquared;
        double xCoefficient = x < 0 ? g.DistortionXN : g.DistortionX;
        double yCoefficient = y < 0 ? g.DistortionYN : g.DistortionY;
        // C++ 用 int 保存此乘积；直接取 double 会保留 MM3D 原本丢弃的微小小数。
        int ix = QuantizeDistortion(xCoefficient), iy = QuantizeDistortion(yCoefficient);
        // With both quantized coefficients zero, distortion is skipped and the mm values are
        // returned as they are.
        if (ix == 0 && iy == 0) return (x, y);
        double correctionScale = 65_536.0 / g.FieldMm;
        double scaledX = correctionScale * x, scaledY = correctionScale * y;
        scaledX = scaledY * scaledY / GalvoIntegerRange * scaledX / GalvoIntegerRange * ix / 10_000d + scaledX;
        // This line uses the X already corrected on the line above, so swapping the two lines
        // would change the output.
        scaledY = scaledX * scaledX / GalvoIntegerRange * scaledY / GalvoIntegerRange * iy / 10_000d + scaledY;
        return (g.FieldMm * scaledX / GalvoIntegerRange, scaledY * g.FieldMm / GalvoIntegerRange);
    }

    private static int QuantizeDistortion(double value)
    {
        // MM3D 在 IsReal -> int 饱和转换前已经丢弃系数的小数部分；NaN/无穷直接拒绝。
        double truncated = Math.Truncate(value * -10_000d);
        if (!double.IsFinite(truncated) || truncated is < int.MinValue or > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(value), "MM3D distortion exceeds the signed coefficient range.");
        return (int)truncated;
    }

    private static void AddRawDelta(Span<byte> raw, double delta, int x, int y, string axis, bool validateControllerRange)
    {
        // MM3D 将 QReal 量化值截断后加到 int；不能用 checked cast，否则会把 MM3D 可执行的输入误判失败。
        double truncated = Math.Truncate(delta);
        if (!double.IsFinite(truncated) || truncated is < int.MinValue or > int.MaxValue)
            throw new InvalidDataException($"MM3D {axis} correction at ({x},{y}) exceeds signed-i32 raw units.");
        // The sum is taken in long so that overflow can be detected before writing.
        long value = (long)BinaryPrimitives.ReadInt32LittleEndian(raw) + (int)truncated;
        // Integer division truncates toward zero, so 81919 passes as 8191 and 81920 fails as 8192.
        long controllerDelta = value / 10;
        if (value is < int.MinValue or > int.MaxValue)
            throw new InvalidDataException($"MM3D {axis} correction at ({x},{y}) exceeds signed-i32 raw units.");
        if (validateControllerRange && controllerDelta is < -8192 or > 8191)
            throw new InvalidDataException($"MM3D {axis} correction at ({x},{y}) exceeds the controller's signed-14 delta range.");
        BinaryPrimitives.WriteInt32LittleEndian(raw, (int)value);
    }
}
