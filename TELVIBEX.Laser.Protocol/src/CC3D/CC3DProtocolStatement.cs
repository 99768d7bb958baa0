/*
 * Holds one CC3D wire frame with its diagnostic texts and trace metadata, plus the plain summary,
 * bounds and decoded-point records of a trace. A statement built from an opcode and payload keeps
 * only the encoded frame and builds its hex, payload and statement texts on first read, caching
 * each one. A setter replaces a built text and marks it explicit. The exporter's writer methods
 * compare each current text with what the frame would give; when they match, they write the frame
 * and a short description instead of the full texts.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Serializes the actual CC3D wire frames as named, non-truncated diagnostic data.
/// Newly generated frames retain a compact opcode+length+payload descriptor that is physically
/// expanded from the wire bytes at the diagnostic boundary, rather than keeping a second live
/// byte buffer beside every statement.
/// </summary>
public sealed class CC3DProtocolStatement
{
    /// <summary>
    /// Encoded request frame: byte 1 is taken as the declared length and the payload starts at
    /// index 2. It stays null for statements made with the parameterless constructor.
    /// </summary>
    private readonly byte[] _compiledFrame;
    private readonly int _compiledPayloadLength;
    /// <summary>
    /// Description passed to the constructor; when a movement format is set, it is built from the
    /// frame on first use, but only while this is null.
    /// </summary>
    private string? _compiledSemantic;
    /// <summary>
    /// Read-only number format for movement text, allowed only on 14-byte 3D absolute frames; the
    /// constructor enforces this.
    /// </summary>
    private readonly NumberFormatInfo? _movementFormat;
    private bool _semanticExplicit;
    private string? _semantic = string.Empty;
    private string? _frameHex = string.Empty;
    private string? _payloadHex = string.Empty;
    private string? _statement = string.Empty;
    /// <summary>
    /// The explicit flags start true, so a statement from the parameterless constructor returns its
    /// stored texts (empty at first) instead of building them from a frame it lacks.
    /// </summary>
    private bool _frameTextExplicit = true;
    private bool _payloadTextExplicit = true;
    private bool _statementTextExplicit = true;

    /// <summary>
    /// MemberwiseClone makes a shallow copy, so the copy shares the compiled frame array and keeps
    /// every cached text and explicit flag.
    /// </summary>
    internal CC3DProtocolStatement CopyHeaderStatement()
    {
        return (CC3DProtocolStatement)MemberwiseClone();
    }

    public CC3DProtocolStatement()
    {
    }

    internal CC3DProtocolStatement(
        CC3DOpcode opcode,
        ReadOnlySpan<byte> payload,
        string semantic,
        NumberFormatInfo? movementFormat = null)
    {
        // The payload must hold X, Y and Z as 16-bit values followed by 32-bit steps and time, 14
        // bytes in all, as DeriveMovementSemantic reads them. The format must be read-only so the
        // negative sign stored in a compact trace rebuilds the same text.
        if (movementFormat is not null &&
            (payload.Length != 14 ||
             opcode is not (CC3DOpcode.ListJump3DAbsoluteReal or CC3DOpcode.ListMark3DAbsoluteReal) ||
             !movementFormat.IsReadOnly))
            throw new ArgumentException(
                "A derived movement description requires its complete XYZ frame and frozen number format.");

        _compiledFrame = CC3DFrameCodec.EncodeRequest(opcode, payload);
        _compiledPayloadLength = payload.Length;
        _compiledSemantic = semantic;
        _movementFormat = movementFormat;
        // Null caches with false flags make each text getter build its text on first read and
        // cache it.
        _payloadHex = _frameHex = _statement = null;
        _statementTextExplicit = _payloadTextExplicit = _frameTextExplicit = false;
        Opcode = (byte)opcode;
        // Indexing the shared table by the opcode byte avoids formatting a new string per
        // statement; every value from 0 to 255 has an entry.
        OpcodeHex = OpcodeNames[Opcode];
        _semantic = semantic;
        DeclaredLength = _compiledFrame[1];
        PhysicalLength = _compiledFrame.Length;
    }

    /// <summary>
    /// An explicit frame text takes priority and is parsed back to bytes on every access, so an
    /// edited FrameHex changes what FrameBytes returns.
    /// </summary>
    internal ReadOnlySpan<byte> FrameBytes =>
        _frameTextExplicit ? CC3DProtocolTraceExporter.ParseHex(_frameHex!) : _compiledFrame;

    /// <summary>
    /// Returns a new array, so the caller can keep or change it without touching the statement.
    /// </summary>
    internal byte[] CopyFrame() => FrameBytes.ToArray();

    private string CompiledSemantic
    {
        get
        {
            // Without a movement format, the stored description is returned unchanged.
            if (_movementFormat is null)
                return _compiledSemantic!;
            return _compiledSemantic ??= DeriveMovementSemantic();
        }
    }

    private string DeriveMovementSemantic()
    {
        // string.Create formats the integers with the given format's negative sign; for example,
        // an X of -120 prints as X=-120 when the sign is '-'. The first frame byte selects MARK_3D
        // or JUMP_3D, and the values are read big-endian from payload offsets 0, 2, 4, 6 and 10.
        return string.Create(_movementFormat,
            $"{(_compiledFrame[0] == 0x3E ? "MARK_3D" : "JUMP_3D")} " +
            $"X={CC3DBigEndian.ReadInt16(_compiledFrame.AsSpan(2))} " +
            $"Y={CC3DBigEndian.ReadInt16(_compiledFrame.AsSpan(4))} " +
            $"Z={CC3DBigEndian.ReadInt16(_compiledFrame.AsSpan(6))} " +
            $"STEPS={CC3DBigEndian.ReadUInt32(_compiledFrame.AsSpan(8))} " +
            $"TIME_US={CC3DBigEndian.ReadUInt32(_compiledFrame.AsSpan(12))}");
    }

    internal void WriteRuntimeSemanticField(CC3DProtocolTraceExporter.TraceContentWriter writer)
    {
        // The compact form applies only while the current description equals the derived text.
        // Then just the negative sign is written, since the text can be rebuilt from the frame.
        var usesMovementFormat = _movementFormat is not null && Semantic == DeriveMovementSemantic();
        // A true flag is followed by the negative sign and a false flag by the full description,
        // so the two layouts can be told apart.
        writer.Field(usesMovementFormat);
        if (usesMovementFormat)
            writer.Field(_movementFormat!.NegativeSign);
        else
            writer.Field(Semantic);
    }

    internal void WriteRuntimeWireFields(CC3DProtocolTraceExporter.TraceContentWriter writer)
    {
        // The compact wire form is used only when the frame exists and each text is either still
        // derived or equal to what the frame would produce. A single edited text, such as a
        // changed FrameHex, makes the method write all three texts instead.
        var usesCompiledWire = _compiledFrame is not null &&
                               (!_frameTextExplicit ||
                                _frameHex == CC3DProtocolTraceExporter.Hex(_compiledFrame)) &&
                               (!_payloadTextExplicit ||
                                _payloadHex == CC3DProtocolTraceExporter.Hex(
                                    _compiledFrame.AsSpan(2, _compiledPayloadLength))) &&
                               (!_statementTextExplicit ||
                                _statement == CC3DProtocolTraceExporter.Hex(_compiledFrame) +
                                "  // " + CompiledSemantic);
        // The field order is the record's layout: the flag and both lengths, then either the
        // frame, payload length, movement flag and description or sign, or the three texts.
        writer.Field(usesCompiledWire);
        writer.Field(DeclaredLength);
        writer.Field(PhysicalLength);
        if (usesCompiledWire)
        {
            writer.Frame(_compiledFrame);
            writer.Field(_compiledPayloadLength);
            writer.Field(_movementFormat is not null);
            writer.Field(_movementFormat is null ? _compiledSemantic : _movementFormat.NegativeSign);
        }
        else
        {
            writer.Field(Statement);
            writer.Field(PayloadHex);
            writer.Field(FrameHex);
        }
    }

    /// <summary>
    /// Each field writer emits the explicit text when one was set; otherwise it passes the compiled
    /// bytes to the writer without building a cached string.
    /// </summary>
    internal void WriteStatementField(CC3DProtocolTraceExporter.TraceContentWriter writer)
    {
        if (_statementTextExplicit)
            writer.Field(_statement!);
        else
            writer.HexField(_compiledFrame, CompiledSemantic, true);
    }

    internal void WritePayloadField(CC3DProtocolTraceExporter.TraceContentWriter writer)
    {
        if (_payloadTextExplicit)
            writer.Field(_payloadHex!);
        else
            writer.HexField(_compiledFrame.AsSpan(2, _compiledPayloadLength));
    }

    internal void WriteFrameField(CC3DProtocolTraceExporter.TraceContentWriter writer)
    {
        if (_frameTextExplicit)
            writer.Field(_frameHex!);
        else
            writer.HexField(_compiledFrame);
    }

    public int Sequence { get; set; }
    public byte Opcode { get; set; }
    public string Semantic
    {
        // A non-explicit description falls back to CompiledSemantic only while its cache is null.
        // Setting it does not change a derived Statement, which still uses the compiled
        // description.
        get => _semanticExplicit ? _semantic! : _semantic ??= CompiledSemantic;
        set { _semantic = value; _semanticExplicit = true; }
    }
    /// <summary>Synthesized from the compiled frame unless set explicitly.</summary>
    public string Statement
    {
        // The text is the frame hex, two spaces, '//' and the compiled description, for example
        // '<frame hex>  // JUMP_3D X=0 ...'.
        get => _statementTextExplicit ? _statement! : _statement ??=
            CC3DProtocolTraceExporter.Hex(_compiledFrame) + "  // " + CompiledSemantic;
        set { _statement = value; _statementTextExplicit = true; }
    }
    /// <summary>
    /// These defaults describe a frame compiled for the controller that has not been sent.
    /// </summary>
    public string Direction { get; set; } = "HOST_TO_CONTROLLER";
    public string Endpoint { get; set; } = "EP2_OUT";
    public string DeliveryStatus { get; set; } = "COMPILED_NOT_SENT";
    public string ResponsePolicy { get; set; } = "NONE_DECLARED";
    public string ExpectedResponseShape { get; set; } = string.Empty;
    public byte DeclaredLength { get; set; }
    public int PhysicalLength { get; set; }
    public string PayloadHex
    {
        // The payload hex covers the payload length from index 2, so the first two frame bytes are
        // left out.
        get => _payloadTextExplicit ? _payloadHex! : _payloadHex ??= CC3DProtocolTraceExporter.Hex(_compiledFrame.AsSpan(2, _compiledPayloadLength));
        set { _payloadHex = value; _payloadTextExplicit = true; }
    }
    public string FrameHex
    {
        get => _frameTextExplicit ? _frameHex! : _frameHex ??= CC3DProtocolTraceExporter.Hex(_compiledFrame);
        set { _frameHex = value; _frameTextExplicit = true; }
    }
    public string OpcodeHex { get; set; } = string.Empty;
    public string Mnemonic { get; set; } = string.Empty;
    /// <summary>
    /// Built once and shared by all statements: 256 strings from '0x00' through '0xFF'.
    /// </summary>
    private static readonly string[] OpcodeNames = Enumerable.Range(0, 256).Select(value => $"0x{value:X2}").ToArray();
    public ushort? ListNumber { get; set; }
    public int? GroupIndex { get; set; }
    public int? TrackIndex { get; set; }
    public int? PassIndex { get; set; }
    public int? PointIndex { get; set; }
    public int? PenNumber { get; set; }
    public int? SegmentPart { get; set; }
    public int? SegmentPartCount { get; set; }
    public bool? LaserOn { get; set; }
    /// <summary>
    /// Left out of JSON when null, while the other nullable properties are written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ushort? PolygonDelayMicroseconds { get; set; }
    public short? XDac { get; set; }
    public short? YDac { get; set; }
    public short? ZDac { get; set; }
    public long? BaseFocusDac { get; set; }
    public int? FieldFocusDeltaDac { get; set; }
    public double? SourceXMm { get; set; }
    public double? SourceYMm { get; set; }
    public double? SourceZMm { get; set; }
    public int? Steps { get; set; }
    public int? TimeFieldUs { get; set; }
    public int? SpeedDacPer10Us { get; set; }
    public int? DelayTicks10Us { get; set; }
    public uint? DwellTicks10Us { get; set; }
    public ushort? PowerDac { get; set; }
    public double? PowerPercent { get; set; }
    public double? RequestedFrequencyHz { get; set; }
    public uint? StandbyPeriodUs { get; set; }
    public double? RequestedPulseWidthUs { get; set; }
    public uint? StandbyPulseWidthUs { get; set; }
    public bool? ContinuousWave { get; set; }
    public long StartTimeUs { get; set; }
    public long EndTimeUs { get; set; }
}
public sealed class CC3DProtocolTraceSummary
{
    public int OmittedGeneratedSurfaceTailContours { get; set; }
    public int StatementCount { get; set; }
    public int ListRecordCount { get; set; }
    public int ListSegmentCount { get; set; }
    /// <summary>
    /// EmitMove adds one for each emitted part, so a jump split into three parts counts three, and
    /// it adds each part's distance to TotalJumpDistanceMm.
    /// </summary>
    public int JumpCommandCount { get; set; }
    public int MarkCommandCount { get; set; }
    public int SpotCommandCount { get; set; }
    /// <summary>
    /// Left out of JSON while it is zero.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int OmittedSubResolutionContourCount { get; set; }
    public int DelayCommandCount { get; set; }
    public long FrameByteCount { get; set; }
    public double TotalJumpDistanceMm { get; set; }
    public double TotalMarkDistanceMm { get; set; }
    public double EstimatedDurationMs { get; set; }
    public CC3DProtocolTraceBounds Bounds { get; set; } = new();
}
public sealed class CC3DProtocolTraceBounds { public double MinX { get; set; } public double MinY { get; set; } public double MinZ { get; set; } public double MaxX { get; set; } public double MaxY { get; set; } public double MaxZ { get; set; } }
public sealed class CC3DDecodedTrace
{
    public List<CC3DDecodedPoint> Points { get; set; } = new();
    public double TotalJumpDistanceMm { get; set; }
    public double TotalMarkDistanceMm { get; set; }
    public double TotalTimeMs { get; set; }
}
public sealed class CC3DDecodedPoint { public int Sequence { get; set; } public string Type { get; set; } = string.Empty; public bool LaserOn { get; set; } public double XMm { get; set; } public double YMm { get; set; } public double ZMm { get; set; } public short XDac { get; set; } public short YDac { get; set; } public short ZDac { get; set; } public double TimeMs { get; set; } public string FrameHex { get; set; } = string.Empty; }
