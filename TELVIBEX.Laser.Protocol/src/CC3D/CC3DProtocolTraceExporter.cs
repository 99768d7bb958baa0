/*
 * Compiles ordered pen groups into an offline list of CC3D protocol statements, fingerprints the
 * result with SHA-256, and moves it to and from JSON under the same checks. BuildCore vets the
 * options and hands the filtered groups to TraceBuilder. TraceBuilder emits startup control
 * records, global timing and fiber setup, then walks stages, groups, tracks and passes into jumps,
 * marks, spots, delays and power records. Every emit reads and advances shared state: the current
 * source and encoded position, the elapsed-time estimate, the list counters, and the polygon and
 * fiber state. The finished document is either streamed or hashed frame by frame and sealed.
 * ValidateDocument later recomputes both hashes through TraceContentWriter and TraceHashStream and
 * checks the critical records again.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Export-only CC3D reconstruction of PAUT_XYKZ / AXICON 49C1 V3 jobs received from TELVIBEX.
/// No record is transmitted or executed by this class.
/// </summary>
public static partial class CC3DProtocolTraceExporter
{
    /// <summary>
    /// Key under which RequiresSeparateSubmission stores a reason in Exception.Data. This file
    /// stores "record-budget", "uv-mode" and "global-timing", so a caller can tell that the job may
    /// succeed if it is split into several submissions instead of failing outright.
    /// </summary>
    internal const string SubmissionSplitReasonKey = "CC3D.Compilation.SubmissionSplitReason";

    /// <summary>
    /// Tags the exception and returns the same instance, so call sites can write throw
    /// RequiresSeparateSubmission(new ..., reason) and keep the concrete exception type. Tagging
    /// the same exception twice overwrites the first reason, because the indexer replaces the
    /// entry.
    /// </summary>
    private static T RequiresSeparateSubmission<T>(T error, string reason)
        where T : Exception
    {
        error.Data[SubmissionSplitReasonKey] = reason;
        return error;
    }

    /// <summary>
    /// Shared by ToJson, both ExportJson overloads and ImportJson, so property names round-trip in
    /// camelCase. Null properties are left out on write and come back as null on read, which keeps
    /// optional statement fields absent rather than explicitly null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public const string SchemaId = "solrovia.cc3d.protocol-trace/v1";
    public const string ProtocolRevision = "protocol-doc-v2026.09.05-list";
    public const string FirmwareSourceBaseline = "3ff20a387bb034fd43356eae0b735512ec37aaed";
    /// <summary>
    /// Length of one firmware interpolation and delay tick in microseconds. Delays, dwell and step
    /// counts are multiplied by it, and elapsed time advances in its units. ValidateCriticalRecords
    /// also compares the 0x08 frame length and its length byte against this value, both of which
    /// are ten.
    /// </summary>
    public const int InterpolationTickUs = 10;
    public const int MaxMovementSteps = 1048575;
    public const int MaxListNumber = 19;
    /// <summary>FPGA 0x08 fields are Uint16 20 ns counters.</summary>
    public const uint MaxStandbyPulseWidthUs = 1310;
    /// <summary>
    /// These are the five timing contract identifiers. TraceBuilder picks one from the laser type,
    /// the UV mode and the Fiber PRR option, and ValidateDocument accepts only these five. The
    /// content hash writes a contract clause only when the contract is not the pulse-width default.
    /// </summary>
    public const string PulseWidthTimingContract = "CC3D_0X08_PULSE_WIDTH";
    public const string FiberPrrContinuousTimingContract = "CC3D_FIBER_PRR_CONTINUOUS";
    public const string UvPowerDutyTimingContract = "CC3D_UV_POWER_DUTY";
    public const string UvIndependentPulseTimingContract = "CC3D_UV_INDEPENDENT_PULSE";
    public const string UvIndependentCwTimingContract = "CC3D_UV_INDEPENDENT_CW";

    /// <summary>
    /// Writes a canonical byte stream for hashing. Every value is a presence flag followed either
    /// by length-prefixed UTF-8 text or, in binary mode, by the raw value. Text mode formats
    /// numbers as invariant strings. Binary mode writes fixed-width little-endian numbers and
    /// shortens repeated statement headers through a per-opcode cache.
    /// </summary>
    internal sealed class TraceContentWriter : IDisposable
    {
        private readonly BinaryWriter _writer;
        private readonly bool _binaryNumbers;
        private RuntimeHeader[]? _runtimeHeaders;
        internal TraceContentWriter(Stream stream, bool binaryNumbers = false)
        { _writer = new BinaryWriter(stream, new UTF8Encoding(false), true); _binaryNumbers = binaryNumbers; }
        /// <summary>
        /// Null writes one false byte. An empty string writes true and a zero length, so null and
        /// empty hash differently.
        /// </summary>
        internal void Field(string? value)
        { _writer.Write(value is not null); if (value is not null) _writer.Write(value); }
        /// <summary>
        /// Produces the same bytes as Field on the text "0A FF ..." (upper-case pairs separated by
        /// single spaces), optionally followed by "  // " and the semantic text, without building
        /// that string. For n bytes the hex text is 3n-1 ASCII characters, so its byte count equals
        /// its length; two bytes give 5.
        /// </summary>
        internal void HexField(ReadOnlySpan<byte> bytes, string? semantic = null, bool appendSemantic = false)
        {
            var textLength = bytes.IsEmpty ? 0 : checked(bytes.Length * 3 - 1);
            var semanticBytes = appendSemantic && semantic is not null ? Encoding.UTF8.GetByteCount(semantic) : 0;
            _writer.Write(true);
            // The declared length must equal exactly what is written below: the hex text, plus
            // five separator bytes and the semantic's UTF-8 byte count when appended. A null
            // semantic with appendSemantic still writes the separator and counts it.
            _writer.Write7BitEncodedInt(checked(textLength + (appendSemantic ? 5 + semanticBytes : 0)));
            // Hex is encoded in 768-byte chunks. A pair needs at most three bytes, so the buffer
            // is flushed whenever the next pair would not fit.
            Span<byte> buffer = stackalloc byte[768];
            ReadOnlySpan<byte> hexPairs = "0123456789ABCDEF"u8;
            var used = 0;
            for (var i = 0; i < bytes.Length; i++)
            {
                if (used + 3 > buffer.Length) { _writer.Write(buffer[..used]); used = 0; }
                if (i != 0) buffer[used++] = (byte)' ';
                buffer[used++] = hexPairs[bytes[i] >> 4];
                buffer[used++] = hexPairs[bytes[i] & 15];
            }
            _writer.Write(buffer[..used]);
            // The semantic is encoded into the same stack buffer when it fits, otherwise into a
            // heap array. Either way the byte count matches the one used in the length prefix.
            if (appendSemantic) { _writer.Write("  // "u8); if (semanticBytes > 0) { if (semanticBytes <= buffer.Length) { var written = Encoding.UTF8.GetBytes(semantic.AsSpan(), buffer); _writer.Write(buffer[..written]); } else { _writer.Write(Encoding.UTF8.GetBytes(semantic!)); } } }
        }
        /// <summary>
        /// Writes raw length-prefixed bytes with no presence flag, unlike every Field overload.
        /// </summary>
        internal void Frame(ReadOnlySpan<byte> bytes) { _writer.Write7BitEncodedInt(bytes.Length); _writer.Write(bytes); }
        /// <summary>
        /// Binary mode writes true plus one byte. Text mode writes "True" or "False" as a string
        /// field, so the two modes never produce the same bytes.
        /// </summary>
        internal void Field(bool value)
        { if (_binaryNumbers) { _writer.Write(true); _writer.Write(value); } else Field(value ? bool.TrueString : bool.FalseString); }
        /// <summary>
        /// An absent nullable writes the same single false byte as a null string.
        /// </summary>
        internal void Field(bool? value) { if (value.HasValue) Field(value.Value); else _writer.Write(false); }
        internal void Field<T>(T? value) where T : struct, IFormattable, IUtf8SpanFormattable
        { if (value.HasValue) Field(value.Value); else _writer.Write(false); }
        /// <summary>
        /// In binary mode each supported numeric type writes its fixed-width little-endian value
        /// after the presence byte. Unsafe.As reinterprets the generic value as the tested type
        /// without boxing. Any other type, for example decimal, throws rather than silently hashing
        /// nothing.
        /// </summary>
        internal void Field<T>(T value) where T : struct, IFormattable, IUtf8SpanFormattable
        {
            if (_binaryNumbers)
            {
                _writer.Write(true);
                if (typeof(T) == typeof(byte)) _writer.Write(Unsafe.As<T, byte>(ref value));
                else if (typeof(T) == typeof(short)) _writer.Write(Unsafe.As<T, short>(ref value));
                else if (typeof(T) == typeof(ushort)) _writer.Write(Unsafe.As<T, ushort>(ref value));
                else if (typeof(T) == typeof(int)) _writer.Write(Unsafe.As<T, int>(ref value));
                else if (typeof(T) == typeof(uint)) _writer.Write(Unsafe.As<T, uint>(ref value));
                else if (typeof(T) == typeof(long)) _writer.Write(Unsafe.As<T, long>(ref value));
                else if (typeof(T) == typeof(ulong)) _writer.Write(Unsafe.As<T, ulong>(ref value));
                else if (typeof(T) == typeof(float)) _writer.Write(Unsafe.As<T, float>(ref value));
                else if (typeof(T) == typeof(double)) _writer.Write(Unsafe.As<T, double>(ref value));
                else throw new NotSupportedException("Unsupported runtime content field: " + typeof(T).Name + ".");
                return;
            }
            // Text mode uses the "R" round-trip format for floating values, so a value that parses
            // back identically also hashes identically. Integers use the default invariant format.
            // The layout equals Field(string), so Field(5) and Field("5") write the same bytes.
            var format = typeof(T) == typeof(double) || typeof(T) == typeof(float) ? "R" : null;
            Span<byte> buffer = stackalloc byte[64];
            // Falls back to ToString only when the formatted value does not fit in 64 bytes.
            if (!value.TryFormat(buffer, out var length, format, CultureInfo.InvariantCulture))
            { Field(value.ToString(format, CultureInfo.InvariantCulture)); return; }
            _writer.Write(true); _writer.Write7BitEncodedInt(length); _writer.Write(buffer[..length]);
        }
        public void Dispose() => _writer.Dispose();

        /// <summary>
        /// Marker strings are pre-encoded with the same presence-and-length layout as
        /// Field(string), so RuntimeStatementNumbers can write them between buffered numbers.
        /// </summary>
        private static readonly byte[] PolygonField = EncodeStringField("POLYGON_DELAY_MICROSECONDS_V1");
        private static readonly byte[] StandbyField = EncodeStringField("STANDBY_TIMING_METADATA");

        private static byte[] EncodeStringField(string value)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            { writer.Write(true); writer.Write(value); writer.Flush(); return stream.ToArray(); }
        }

        /// <summary>
        /// Writes the statement header in binary mode. The first statement with a given opcode, or
        /// one whose header strings changed, writes true and the full header. A later statement
        /// whose header matches the cached one for its opcode writes only false and the opcode
        /// byte. The 256 slots cover every byte opcode.
        /// </summary>
        internal void RuntimeStatementHeader(CC3DProtocolStatement statement)
        {
            _runtimeHeaders ??= new RuntimeHeader[256];
            var cached = _runtimeHeaders[statement.Opcode];
            if (cached is not null && cached.Matches(statement)) { _writer.Write(false); _writer.Write(statement.Opcode); return; }
            _writer.Write(true);
            // Headers whose strings are all at most 256 characters are cached as pre-encoded
            // bytes. Longer headers are written inline and clear the slot, so the next statement
            // with that opcode writes its full header again.
            if (RuntimeHeader.IsBounded(statement))
            { cached = new RuntimeHeader(statement); _runtimeHeaders[statement.Opcode] = cached; _writer.Write(cached.Bytes); return; }
            _runtimeHeaders[statement.Opcode] = null;
            // The inline order equals the cached layout built by RuntimeHeader, so cached and
            // uncached headers with the same content produce the same bytes.
            Field(statement.Direction); Field(statement.Endpoint); Field(statement.DeliveryStatus); Field(statement.ResponsePolicy); Field(statement.ExpectedResponseShape); Field(statement.Opcode); Field(statement.OpcodeHex); Field(statement.Mnemonic);
        }

        /// <summary>
        /// Packs the statement's numbers into a 256-byte stack page in a fixed order, each as a
        /// presence byte plus a little-endian value. Before each optional marker the pending bytes
        /// are flushed, so the marker lands exactly between the surrounding numbers, mirroring the
        /// clause order of text mode.
        /// </summary>
        internal void RuntimeStatementNumbers(CC3DProtocolStatement s)
        {
            Span<byte> page = stackalloc byte[256];
            var numbers = new RuntimeNumbers(page);
            numbers.Field(s.ListNumber); numbers.Field(s.GroupIndex); numbers.Field(s.TrackIndex); numbers.Field(s.PassIndex); numbers.Field(s.PointIndex); numbers.Field(s.PenNumber); numbers.Field(s.SegmentPart); numbers.Field(s.SegmentPartCount); numbers.Field(s.LaserOn);
            // The polygon clause exists only when the statement carries a polygon delay, as in
            // text mode. When the delay is absent, no marker is written at all, rather than an
            // absent field.
            if (s.PolygonDelayMicroseconds is not null) { numbers.Flush(_writer); _writer.Write(PolygonField); numbers.Field(s.PolygonDelayMicroseconds); }
            numbers.Field(s.XDac); numbers.Field(s.YDac); numbers.Field(s.ZDac); numbers.Field(s.SourceXMm); numbers.Field(s.SourceYMm); numbers.Field(s.SourceZMm); numbers.Field(s.Steps); numbers.Field(s.TimeFieldUs);
            numbers.Field(s.SpeedDacPer10Us); numbers.Field(s.DelayTicks10Us); numbers.Field(s.DwellTicks10Us); numbers.Field(s.PowerDac); numbers.Field(s.PowerPercent);
            // The standby clause is written only when any of its five fields is set. Statements
            // without standby timing therefore carry neither the marker nor its five fields.
            if (s.RequestedFrequencyHz is not null || s.StandbyPeriodUs is not null || s.RequestedPulseWidthUs is not null || s.StandbyPulseWidthUs is not null || s.ContinuousWave is not null)
            { numbers.Flush(_writer); _writer.Write(StandbyField); numbers.Field(s.RequestedFrequencyHz); numbers.Field(s.StandbyPeriodUs); numbers.Field(s.RequestedPulseWidthUs); numbers.Field(s.StandbyPulseWidthUs); numbers.Field(s.ContinuousWave); }
            numbers.Field(s.StartTimeUs); numbers.Field(s.EndTimeUs); numbers.Flush(_writer);
        }

        /// <summary>
        /// Snapshot of one statement's header strings and opcode, together with their pre-encoded
        /// bytes. Matches compares the snapshot with a later statement.
        /// </summary>
        private sealed class RuntimeHeader
        {
            private readonly string? _direction, _endpoint, _delivery, _response, _shape, _opcodeHex, _mnemonic;
            private readonly byte _opcode;
            internal readonly byte[] Bytes;
            /// <summary>
            /// A null string counts as length zero, so a header made only of nulls can always be
            /// cached.
            /// </summary>
            internal static bool IsBounded(CC3DProtocolStatement s) => (s.Direction?.Length ?? 0) <= 256 && (s.Endpoint?.Length ?? 0) <= 256 && (s.DeliveryStatus?.Length ?? 0) <= 256 && (s.ResponsePolicy?.Length ?? 0) <= 256 && (s.ExpectedResponseShape?.Length ?? 0) <= 256 && (s.OpcodeHex?.Length ?? 0) <= 256 && (s.Mnemonic?.Length ?? 0) <= 256;
            internal RuntimeHeader(CC3DProtocolStatement s)
            {
                _direction = s.Direction; _endpoint = s.Endpoint; _delivery = s.DeliveryStatus; _response = s.ResponsePolicy; _shape = s.ExpectedResponseShape; _opcode = s.Opcode; _opcodeHex = s.OpcodeHex; _mnemonic = s.Mnemonic;
                using var stream = new MemoryStream();
                using var writer = new BinaryWriter(stream, new UTF8Encoding(false), true);
                // Layout: five strings, then the opcode as true plus one byte (the same bytes
                // binary Field(byte) writes), then the hex text and the mnemonic.
                WriteField(_direction); WriteField(_endpoint); WriteField(_delivery); WriteField(_response); WriteField(_shape); writer.Write(true); writer.Write(_opcode); WriteField(_opcodeHex); WriteField(_mnemonic); writer.Flush(); Bytes = stream.ToArray();

                void WriteField(string? value)
                {
                    writer.Write(value is not null);
                    if (value is not null) writer.Write(value);
                }
            }
            /// <summary>
            /// String == is ordinal, so headers that differ only in case do not match.
            /// </summary>
            internal bool Matches(CC3DProtocolStatement s)
                => _direction == s.Direction && _endpoint == s.Endpoint && _delivery == s.DeliveryStatus && _response == s.ResponsePolicy && _shape == s.ExpectedResponseShape && _opcode == s.Opcode && _opcodeHex == s.OpcodeHex && _mnemonic == s.Mnemonic;
        }

        /// <summary>
        /// Buffer writer used by RuntimeStatementNumbers. Present writes a 1 or 0 flag and returns
        /// that flag, so each overload writes its value only when present. Flush hands the filled
        /// prefix to the BinaryWriter and restarts at offset zero.
        /// </summary>
        private ref struct RuntimeNumbers
        {
            private readonly Span<byte> _bytes; private int _used;
            internal RuntimeNumbers(Span<byte> bytes) { _bytes = bytes; _used = 0; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private bool Present(bool value) { _bytes[_used++] = value ? (byte)1 : (byte)0; return value; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal void Field(short? value) { if (Present(value is not null)) { BinaryPrimitives.WriteInt16LittleEndian(_bytes[_used..], value!.Value); _used += 2; } }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal void Field(ushort? value) { if (Present(value is not null)) { BinaryPrimitives.WriteUInt16LittleEndian(_bytes[_used..], value!.Value); _used += 2; } }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal void Field(int? value) { if (Present(value is not null)) { BinaryPrimitives.WriteInt32LittleEndian(_bytes[_used..], value!.Value); _used += 4; } }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal void Field(uint? value) { if (Present(value is not null)) { BinaryPrimitives.WriteUInt32LittleEndian(_bytes[_used..], value!.Value); _used += 4; } }
            /// <summary>
            /// Doubles are written as their raw IEEE bits, so 0.0 and -0.0 hash differently and no
            /// formatting is involved.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal void Field(double? value) { if (Present(value is not null)) { BinaryPrimitives.WriteInt64LittleEndian(_bytes[_used..], BitConverter.DoubleToInt64Bits(value!.Value)); _used += 8; } }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal void Field(bool? value) { if (Present(value is not null)) _bytes[_used++] = value!.Value ? (byte)1 : (byte)0; }
            /// <summary>
            /// A non-nullable long is always marked present.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal void Field(long value) { Present(true); BinaryPrimitives.WriteInt64LittleEndian(_bytes[_used..], value); _used += 8; }
            internal void Flush(BinaryWriter writer) { writer.Write(_bytes[.._used]); _used = 0; }
        }
    }

    /// <summary>
    /// Write-only stream that feeds SHA-256 through a 64 KiB buffer, so many small field writes
    /// become few AppendData calls. Length, Position, Read, Seek and SetLength all throw; only
    /// writing and hashing are supported.
    /// </summary>
    internal sealed class TraceHashStream : Stream
    {
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private readonly byte[] _buffer = new byte[65536];
        private int _used;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
            // An empty buffer is not appended, so flushing twice adds nothing to the hash.
            if (_used == 0) return;
            _hash.AppendData(_buffer, 0, _used);
            _used = 0;
        }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // Data that does not fit in the remaining space forces a flush first: with 60,000
            // bytes buffered, a 10,000-byte write flushes and then copies. Writes of 65,536 bytes
            // or more go straight to the hash once pending bytes are flushed, so byte order is
            // kept.
            if (buffer.Length > _buffer.Length - _used) Flush();
            if (buffer.Length >= _buffer.Length)
            {
                _hash.AppendData(buffer);
                return;
            }
            buffer.CopyTo(_buffer.AsSpan(_used));
            _used += buffer.Length;
        }

        public override void WriteByte(byte value)
        {
            // Flushes only when the buffer is exactly full, then stores the byte.
            if (_used == _buffer.Length) Flush();
            _buffer[_used++] = value;
        }

        /// <summary>
        /// Returns an upper-case hex digest of everything written so far without resetting, so
        /// hashing can continue afterwards.
        /// </summary>
        public string CurrentHash()
        {
            Flush();
            return Convert.ToHexString(_hash.GetCurrentHash());
        }

        /// <summary>
        /// Returns a lower-case hex digest and resets the hash to empty, so a second call hashes
        /// only data written after the first.
        /// </summary>
        public string CompleteHash()
        {
            Flush();
            return Convert.ToHexString(_hash.GetHashAndReset()).ToLowerInvariant();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _hash.Dispose();
            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>
    /// Compiles into a fully materialized document. Without a stream, every statement stays in the
    /// document and is hashed and sealed at the end.
    /// </summary>
    public static CC3DProtocolTraceDocument Build(
        IReadOnlyList<TELVIBEXPenGroup> groups,
        CC3DCompilationOptions options,
        DateTimeOffset? generatedAtUtc = null)
        => BuildCore(groups, options, generatedAtUtc, stream: null);

    /// <summary>Compiles one complete ordered finite submission into the caller's incremental header and frame stream.</summary>
    internal static CC3DProtocolTraceDocument BuildIncremental(IReadOnlyList<TELVIBEXPenGroup> groups, CC3DCompilationOptions options, CC3DCompiledStream stream)
        => BuildCore(groups, options, generatedAtUtc: null, stream ?? throw new ArgumentNullException(nameof(stream)));

    /// <summary>
    /// Rejects invalid option combinations before any state is built. It requires a positive finite
    /// field size, a start list number up to MaxListNumber, exactly 10,000 records per segment (the
    /// rollover EnsureListCapacity uses), a total budget of 1 to 500,000, and an explicit position
    /// encoder. Native calibration switches must come with their dependent callbacks and focus
    /// settings.
    /// </summary>
    private static CC3DProtocolTraceDocument BuildCore(
        IReadOnlyList<TELVIBEXPenGroup> groups,
        CC3DCompilationOptions options,
        DateTimeOffset? generatedAtUtc,
        CC3DCompiledStream? stream)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(options);
        if (!double.IsFinite(options.FieldSizeMm) || options.FieldSizeMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(options.FieldSizeMm));
        if (options.StartListNumber > MaxListNumber) throw new ArgumentOutOfRangeException(nameof(options.StartListNumber));
        if (options.MaxListRecordsPerSegment != 10000)
            throw new ArgumentOutOfRangeException(nameof(options.MaxListRecordsPerSegment));
        if (options.MaxTotalListRecords is < 1 or > 500000) throw new ArgumentOutOfRangeException(nameof(options.MaxTotalListRecords));
        if (options.EncodePosition is null) throw new ArgumentException("CC3D position encoding must be explicit.", nameof(options));
        if (options.NativeCalibrationDotOrder && (options.NativeCalibrationDotCurveStart is null || options.NativeCalibrationDotPoint is null || options.NativeCalibrationDotDwellMilliseconds is null))
            throw new ArgumentException("Native calibration dots require explicit curve starts, unquantized source provenance and dwell.", nameof(options));
        if (options.NativeCalibrationZeroJumpBypass == true && !options.NativeCalibrationDotOrder && options.NativeCalibrationCurveFocus is null)
            throw new ArgumentException("Native zero-jump bypass requires an explicit native calibration contract.", nameof(options));
        if (options.NativeCalibrationReturnFocusPreparation && (options.NativeCalibrationCurveFocus is null || options.FinalDarkPositionMm is null))
            throw new ArgumentException("Native return focus requires its explicit focus policy and frozen Home target.", nameof(options));
        if (!Enum.IsDefined(options.FocusSignalQuantization)) throw new ArgumentOutOfRangeException(nameof(options.FocusSignalQuantization));
        // Any request for a hardware-executable trace fails here. Every document built by this
        // path is therefore an offline artifact, which ValidateDocument checks again on import.
        if (options.WireExecutable)
            throw new InvalidOperationException("This compiler emits offline review artifacts only. Hardware-executable traces require a separate executor/capture path with device identity, firmware, calibration envelope, and laser-authorization evidence.");
        // Streaming output refuses every native calibration feature and the final dark return, so
        // incremental jobs never carry native source hashes or return targets.
        if (stream is not null && (options.NativeCalibrationDotOrder || options.NativeCalibrationCurveFocus is not null || options.NativeCalibrationReturnFocusPreparation || options.FinalDarkPositionMm is not null))
            throw new NotSupportedException("Incremental output is reserved for ordinary finite F2 jobs.");

        // The builder is disposed after Build returns, which releases its native source hash
        // stream. The timestamp defaults to the current UTC time.
        using var builder = new TraceBuilder(options, generatedAtUtc ?? DateTimeOffset.UtcNow, stream);
        // Groups pass through ObjectMarkingParticipation.FilterGroups first. The group indices
        // stamped on statements refer to positions in the list it returns.
        return builder.Build(TELVIBEX.Core.Laser.ObjectMarkingParticipation.FilterGroups(groups));
    }

    /// <summary>
    /// Reconstructs the final mark packet from an already stable in-process source trajectory:
    /// the job is compiled once more starting from the last drawn source position.
    /// </summary>
    internal static CC3DProtocolTraceDocument BuildRepeatable(
        IReadOnlyList<TELVIBEXPenGroup> groups,
        CC3DCompilationOptions options)
    {
        // The second build reuses the last drawn record's source coordinates as its initial
        // position. Those coordinates must therefore already be final source positions and must
        // not pass through a source transform.
        if (options.SourcePositionTransform is not null)
            throw new NotSupportedException("Continuous replay requires already resolved, stable source positions.");
        var preliminary = Build(groups, options);
        // Takes the last spot, 3D jump or 3D mark record; Enumerable.Last throws if there is none.
        // Its SourceXMm, SourceYMm and SourceZMm must be set, as the ! operators below assume.
        var lastDraw = preliminary.Statements.Last(static s => s.Opcode is 0x31 or 0x3C or 0x3E);
        // Rebuilds the same groups starting from that point, so the second document begins where
        // the first one ended.
        var cold = options.WithInitialPosition(new Pnt(lastDraw.SourceXMm!.Value, lastDraw.SourceYMm!.Value, lastDraw.SourceZMm!.Value));
        return Build(groups, cold);
    }

    /// <remarks>Process-local result-seal check; not an exported trace invariant.</remarks>
    internal static bool WasCompiledInCurrentProcess(CC3DProtocolTraceDocument? document)
        => document?.InProcessCompilationSeal == RuntimeCompilationSeal;

    public static string ToJson(CC3DProtocolTraceDocument document)
    {
        // Validation runs before serialization, so an unsealed or altered document never reaches
        // JSON.
        ValidateDocument(document);
        return JsonSerializer.Serialize(document, JsonOptions);
    }

    public static CC3DProtocolTraceDocument ExportJson(
        string filePath, IReadOnlyList<TELVIBEXPenGroup> groups, CC3DCompilationOptions options,
        DateTimeOffset? generatedAtUtc = null)
    {
        // The document is built before the directory is created, so a compile error leaves the
        // file system untouched. The file is UTF-8 without a byte-order mark.
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("A trace file path is required.", nameof(filePath));
        var document = Build(groups, options, generatedAtUtc);
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(filePath, ToJson(document), new UTF8Encoding(false));
        return document;
    }

    /// <summary>Writes a document already sealed by <see cref="Build"/> without rebuilding the job.</summary>
    public static CC3DProtocolTraceDocument ExportJson(string filePath, CC3DProtocolTraceDocument document)
    {
        // Nothing is rebuilt here: the supplied document must already carry matching frame and
        // content hashes.
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("A trace file path is required.", nameof(filePath));
        ValidateDocument(document);
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(filePath, ToJson(document), new UTF8Encoding(false));
        return document;
    }

    /// <summary>Reads the saved trace back through the same semantic checks as the UI.</summary>
    public static CC3DProtocolTraceDocument ImportJson(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("A trace file path is required.", nameof(filePath));
        // A JSON literal null deserializes to null and is rejected below. Otherwise, full
        // validation and wire-state decoding must both pass before the document is returned.
        var document = JsonSerializer.Deserialize<CC3DProtocolTraceDocument>(File.ReadAllText(filePath), JsonOptions);
        if (document is null) throw new InvalidDataException("The CC3D trace JSON is empty.");
        ValidateDocument(document);
        // The wire-state decoder is the single source for transition diagnostics.
        CC3DProtocolTraceDecoder.Decode(document);
        return document;
    }

    public static short MillimetresToSignedDac(double millimetres, double fieldSizeMm)
    {
        if (!double.IsFinite(millimetres)) throw new InvalidDataException("A non-finite coordinate cannot be quantized.");
        if (!double.IsFinite(fieldSizeMm) || fieldSizeMm <= 0) throw new ArgumentOutOfRangeException(nameof(fieldSizeMm));
        // The negative and positive halves use different scales, so the field edges map to the
        // ends of the signed range: with a 100 mm field, -50 mm gives -32768 and +50 mm gives
        // 32767. At 25 mm, 25/50*32767 = 16383.5 rounds away from zero to 16384; -25 mm gives
        // exactly -16384.
        var halfField = fieldSizeMm / 2.0;
        // Values at or beyond the edge saturate instead of failing.
        if (millimetres <= -halfField) return short.MinValue;
        if (millimetres >= halfField) return short.MaxValue;

        var scaled = millimetres >= 0
            ? millimetres / halfField * 32767.0
            : millimetres / halfField * 32768.0;
        return QuantizeSignedDac(scaled, "field coordinate");
    }

    public static double SignedDacToMillimetres(short dac, double fieldSizeMm)
    {
        if (!double.IsFinite(fieldSizeMm) || fieldSizeMm <= 0) throw new ArgumentOutOfRangeException(nameof(fieldSizeMm));
        var halfField = fieldSizeMm / 2.0;
        // Inverse of MillimetresToSignedDac with the same per-sign scale. In a 100 mm field, 16384
        // gives about 25.0008 mm, so a round trip moves the position by at most half a DAC step.
        return dac < 0 ? dac * halfField / 32768.0 : dac * halfField / 32767.0;
    }

    public static short QuantizeSignedDac(double value, string sourceName = "value")
    {
        if (!double.IsFinite(value))
            throw new InvalidDataException($"CC3D {sourceName} {value.ToString("0.###", CultureInfo.InvariantCulture)} is outside the signed 16-bit DAC range.");
        // Clamps before rounding, so 40000.7 becomes 32767 and -40000 becomes -32768. Inside the
        // range, midpoints round away from zero, so -2.5 becomes -3. Only NaN and infinities
        // throw.
        var rounded = Math.Round(Math.Clamp(value, short.MinValue, short.MaxValue), MidpointRounding.AwayFromZero);
        return (short)rounded;
    }

    /// <summary>
    /// Works in two passes: CountHexBytes validates every character and the digit parity and sizes
    /// the array, then DecodeHex fills it. Whitespace is ignored anywhere, even between the two
    /// digits of one byte, so "A B" decodes to 0xAB. Null or all-whitespace input gives an empty
    /// array.
    /// </summary>
    internal static byte[] ParseHex(string? value)
    {
        var count = CountHexBytes(value);
        if (count == 0) return [];
        var bytes = new byte[count];
        DecodeHex(value, bytes);
        return bytes;
    }

    private static int CountHexBytes(string? value)
    {
        if (value is null) return 0;
        var digits = 0;
        foreach (var character in value)
        {
            if (char.IsWhiteSpace(character)) continue;
            if (HexDigit(character) < 0) throw new InvalidDataException("CC3D frame hex contains a non-hexadecimal character.");
            ++digits;
        }
        if ((digits & 1) != 0) throw new InvalidDataException("CC3D frame hex contains an odd number of digits.");
        return digits / 2;
    }

    private static int HexDigit(char value)
        => value is >= '0' and <= '9' ? value - '0'
            : value is >= 'A' and <= 'F' ? value - 'A' + 10
            : value is >= 'a' and <= 'f' ? value - 'a' + 10 : -1;

    /// <summary>
    /// Relies on CountHexBytes having rejected non-hex characters and odd digit counts. The digit
    /// is therefore never -1 here, and value is non-null whenever the destination is non-empty.
    /// </summary>
    private static void DecodeHex(string? value, Span<byte> destination)
    {
        var high = -1;
        var offset = 0;
        foreach (var character in value!)
        {
            if (char.IsWhiteSpace(character)) continue;
            var digit = HexDigit(character);
            if (high < 0) high = digit;
            else
            {
                destination[offset++] = (byte)((high << 4) | digit);
                high = -1;
            }
        }
    }

    /// <summary>
    /// Produces upper-case pairs separated by single spaces: {0x0A, 0xFF} gives "0A FF". Text of up
    /// to 1024 characters (at most 341 bytes) is built on the stack, longer text on the heap.
    /// </summary>
    internal static string Hex(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty) return string.Empty;
        Span<char> value = checked(bytes.Length * 3 - 1) <= 1024 ? stackalloc char[checked(bytes.Length * 3 - 1)] : new char[checked(bytes.Length * 3 - 1)];
        const string digits = "0123456789ABCDEF";
        var offset = 0;
        for (var i = 0; i < bytes.Length; i++)
        {
            if (i != 0) value[offset++] = ' ';
            value[offset++] = digits[bytes[i] >> 4];
            value[offset++] = digits[bytes[i] & 0x0F];
        }
        return new string(value);
    }

    /// <summary>
    /// Hashes the concatenation of every statement's frame bytes in order, with no separators or
    /// counts, so the digest depends only on the wire byte sequence. Frames are gathered in an 8
    /// KiB buffer. A frame that does not fit forces a flush, and one larger than the buffer is
    /// appended directly. totalBytes is used only for the checked overflow test.
    /// </summary>
    internal static string ComputeOrderedFrameSha256(IEnumerable<CC3DProtocolStatement> statements)
    {
        ArgumentNullException.ThrowIfNull(statements);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> buffer = stackalloc byte[8192];
        var used = 0;
        var totalBytes = 0;
        foreach (var statement in statements)
        {
            var frame = statement.FrameBytes;
            var length = frame.Length;
            totalBytes = checked(totalBytes + length);
            if (length == 0) continue;
            if (length > buffer.Length - used)
            {
                hash.AppendData(buffer[..used]);
                used = 0;
            }
            if (length > buffer.Length)
            {
                hash.AppendData(frame);
                continue;
            }
            frame.CopyTo(buffer.Slice(used, length));
            used += length;
        }
        hash.AppendData(buffer[..used]);
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>Canonical fingerprint over the trace content (protocol, calibration binding, wire state and
    /// path conventions) that the result seal and export validation compare for equality.</summary>
    internal static string ComputeTraceContentSha256(CC3DProtocolTraceDocument document) => ComputeContentSha256(document, false);

    /// <summary>Enclosing SOLROVIA presentation text is not part of the CC3D record contract.</summary>
    internal static string ComputeRuntimeContentSha256(CC3DProtocolTraceDocument document) => ComputeContentSha256(document, true);

    /// <summary>
    /// Builds the content fingerprint by writing a fixed, ordered sequence of document fields into
    /// a SHA-256 stream. binaryNumbers selects the runtime variant: a different leading tag, raw
    /// numeric encoding and cached statement headers. Each optional clause is preceded by a marker
    /// string and written only when it carries a non-default value. A document without that feature
    /// therefore hashes exactly as if the clause did not exist.
    /// </summary>
    private static string ComputeContentSha256(CC3DProtocolTraceDocument document, bool binaryNumbers)
    {
        using var stream = new TraceHashStream();
        using var w = new TraceContentWriter(stream, binaryNumbers);
        // Every value is explicitly type- and length-delimited; no language-specific object hash is used.
        w.Field(binaryNumbers ? "CC3D_RUNTIME_CONTENT_BINARY_V4" : "CC3D_TRACE_CONTENT_V1");
        w.Field(document.Schema);
        w.Field(document.Protocol);
        w.Field(document.ProtocolRevision);
        w.Field(document.FirmwareSourceBaseline);
        w.Field(document.ConnectedFirmwareVersion);
        w.Field(document.Product);
        w.Field(document.Mode);
        w.Field(document.TracePhase);
        w.Field(document.ActualDeviceTrace);
        w.Field(document.WireSyntaxComplete);
        w.Field(document.WireExecutable);
        w.Field(document.HardwareCompatibilityVerified);
        w.Field(document.ReachableEnvelopeVerified);
        w.Field(document.EncodingProfile);
        // The contract is written only when it differs from the pulse-width default, so
        // pulse-width documents contain no contract clause.
        if (!string.Equals(document.LaserTimingContract, PulseWidthTimingContract, StringComparison.Ordinal))
        { w.Field("LASER_TIMING_CONTRACT"); w.Field(document.LaserTimingContract); }
        w.Field(document.ReplayZPolicy);
        w.Field(document.EvidenceClass);
        w.Field(document.ReplaySafetyPolicy);
        w.Field(document.IntegrityNotice);
        w.Field(document.CoordinateNotice);
        w.Field(document.DeliveryNotice);
        w.Field(document.SourcePolicy);
        // The timestamp is hashed as local clock ticks plus offset ticks, so the same instant
        // written with a different offset hashes differently.
        w.Field(document.GeneratedAtUtc.Ticks);
        w.Field(document.GeneratedAtUtc.Offset.Ticks);
        w.Field(document.FieldSizeMm);
        w.Field(document.CalibrationReady);
        w.Field(document.CalibrationProfileId);
        w.Field(document.HostCalibrationHash);
        // Asset digests are additive: older records remain in their original digest clause.
        if (!string.IsNullOrEmpty(document.HostCorrectionProfileHash)) { w.Field("HOST_CORRECTION_PROFILE_HASH"); w.Field(document.HostCorrectionProfileHash); }
        w.Field(document.DeviceCorrectionProfileHash);
        w.Field(document.CorrectionOwner);
        if (document.UniformPolygonDelayMicroseconds is not null)
        { w.Field("POLYGON_DELAY_MICROSECONDS_V1"); w.Field(document.UniformPolygonDelayMicroseconds); }
        w.Field(document.StartListNumber);
        w.Field(document.InitialSourceXMm);
        w.Field(document.InitialSourceYMm);
        w.Field(document.InitialSourceZMm);
        w.Field(document.InitialXDac);
        w.Field(document.InitialYDac);
        w.Field(document.InitialZDac);
        if (document.NativeCalibrationZeroJumpBypass is not null)
        { w.Field("NATIVE_CALIBRATION_ZERO_JUMP_PASS_V1"); w.Field(document.NativeCalibrationZeroJumpBypass.Value); }
        if (document.NativeCalibrationSymmetricXy)
            w.Field("NATIVE_CALIBRATION_SYMMETRIC_XY_DAC_V1");
        if (document.NativeCalibrationReturnTarget is { } rv)
        { w.Field("NATIVE_CALIBRATION_DARK_RETURN_V1"); w.Field(rv.XMm); w.Field(rv.YMm); w.Field(rv.ZMm); w.Field(rv.X); w.Field(rv.Y); w.Field(rv.Z); }
        if (document.NativeCalibrationReturnFocusPreparation)
            w.Field("NATIVE_CALIBRATION_RETURN_FOCUS_PREPARATION_V1");
        if (document.NativeCalibrationDotOrder)
        {
            w.Field("NATIVE_CALIBRATION_DOT_ORDER_V1");
            w.Field(document.NativeCalibrationInitialJumpStationary);
            w.Field(document.NativeCalibrationDotSourceSha256);
            w.Field("NATIVE_CALIBRATION_DOT_PULSE_POLICY_V1");
            w.Field(document.NativeCalibrationDotPulseCount);
            w.Field(document.NativeCalibrationDotRequestedDwellMilliseconds);
            w.Field(document.NativeCalibrationDotIntervalMilliseconds);
            // Encoded widths are part of artifact equality; a requested-millisecond edit cannot alias a 10us replay tick.
            w.Field(document.NativeCalibrationDotDwellTicks10Us);
            w.Field(document.NativeCalibrationDotIntervalTicks10Us);
        }
        if (document.NativeCalibrationCurveFocusEvents is not null || document.NativeCalibrationFocusSpeedDacPerSecond is not null || document.NativeCalibrationFocusDelayMicroseconds is not null)
        {
            w.Field("NATIVE_CALIBRATION_CURVE_FOCUS_V1");
            if (!document.NativeCalibrationDotOrder)
            {
                w.Field(document.NativeCalibrationDotSourceSha256);
                // Dots derive this value from initialJumpStationary; preserve the ordinary-curve digest clause.
                w.Field(document.NativeCalibrationInitialJumpStationary);
            }
            // A same-S curve event cannot be lost from the replay hash.
            w.Field(document.NativeCalibrationFocusSpeedDacPerSecond);
            w.Field(document.NativeCalibrationFocusDelayMicroseconds);
            // -1 stands for a null event list, so a null list and an empty list hash differently.
            // Each event then contributes its indices and its focus S.
            w.Field(document.NativeCalibrationCurveFocusEvents?.Count ?? -1);
            if (document.NativeCalibrationCurveFocusEvents is not null)
                foreach (var focusEvent in document.NativeCalibrationCurveFocusEvents)
                { w.Field(focusEvent.GroupIndex); w.Field(focusEvent.TrackIndex); w.Field(focusEvent.PassIndex); w.Field(focusEvent.FocusS); }
        }
        w.Field(document.OrderedFrameSha256);
        // The same -1 convention applies to a null statement list. A null entry writes one absent
        // field and is skipped.
        w.Field(document.Statements?.Count ?? -1);
        if (document.Statements is not null)
            foreach (var s in document.Statements)
            {
                if (s is null) { w.Field((string?)null); continue; }
                w.Field(s.Sequence);
                // Binary mode uses the cached header, the statement's own runtime semantic and
                // wire writers, and the packed numbers. Text mode writes every field individually,
                // including lengths, payload and frame through the statement's own writers.
                if (binaryNumbers) w.RuntimeStatementHeader(s);
                else { w.Field(s.Direction); w.Field(s.Endpoint); w.Field(s.DeliveryStatus); w.Field(s.ResponsePolicy); w.Field(s.ExpectedResponseShape); w.Field(s.Opcode); w.Field(s.OpcodeHex); w.Field(s.Mnemonic); }
                if (binaryNumbers) s.WriteRuntimeSemanticField(w); else w.Field(s.Semantic);
                if (binaryNumbers) { s.WriteRuntimeWireFields(w); w.RuntimeStatementNumbers(s); }
                else
                {
                    s.WriteStatementField(w);
                    w.Field(s.DeclaredLength);
                    w.Field(s.PhysicalLength);
                    s.WritePayloadField(w);
                    s.WriteFrameField(w);
                    w.Field(s.ListNumber);
                    w.Field(s.GroupIndex);
                    w.Field(s.TrackIndex);
                    w.Field(s.PassIndex);
                    w.Field(s.PointIndex);
                    w.Field(s.PenNumber);
                    w.Field(s.SegmentPart);
                    w.Field(s.SegmentPartCount);
                    w.Field(s.LaserOn);
                    if (s.PolygonDelayMicroseconds is not null)
                    {
                        w.Field("POLYGON_DELAY_MICROSECONDS_V1");
                        w.Field(s.PolygonDelayMicroseconds);
                    }
                    w.Field(s.XDac);
                    w.Field(s.YDac);
                    w.Field(s.ZDac);
                    w.Field(s.SourceXMm);
                    w.Field(s.SourceYMm);
                    w.Field(s.SourceZMm);
                    w.Field(s.Steps);
                    w.Field(s.TimeFieldUs);
                    w.Field(s.SpeedDacPer10Us);
                    w.Field(s.DelayTicks10Us);
                    w.Field(s.DwellTicks10Us);
                    w.Field(s.PowerDac);
                    w.Field(s.PowerPercent);
                    if (s.RequestedFrequencyHz is not null || s.StandbyPeriodUs is not null || s.RequestedPulseWidthUs is not null || s.StandbyPulseWidthUs is not null || s.ContinuousWave is not null)
                    {
                        w.Field("STANDBY_TIMING_METADATA");
                        w.Field(s.RequestedFrequencyHz); w.Field(s.StandbyPeriodUs);
                        w.Field(s.RequestedPulseWidthUs); w.Field(s.StandbyPulseWidthUs); w.Field(s.ContinuousWave);
                    }
                    w.Field(s.StartTimeUs);
                    w.Field(s.EndTimeUs);
                }
            }
        w.Field(document.Warnings?.Count ?? -1);
        if (document.Warnings is not null) foreach (var warning in document.Warnings) w.Field(warning);
        // Sealed files predating this additive counter keep their original digest clause.
        var summary = document.Summary;
        // The tail counter clause appears only for positive counts. A null summary writes absent
        // fields for every summary value below.
        if (summary?.OmittedGeneratedSurfaceTailContours > 0)
        { w.Field("OMITTED_GENERATED_ROTARY_TAILS"); w.Field(summary.OmittedGeneratedSurfaceTailContours); }
        w.Field(summary?.StatementCount);
        w.Field(summary?.ListRecordCount); w.Field(summary?.ListSegmentCount); w.Field(summary?.JumpCommandCount);
        w.Field(summary?.MarkCommandCount); w.Field(summary?.SpotCommandCount); w.Field(summary?.DelayCommandCount);
        w.Field(summary?.FrameByteCount); w.Field(summary?.TotalJumpDistanceMm); w.Field(summary?.TotalMarkDistanceMm);
        w.Field(summary?.EstimatedDurationMs);
        w.Field(summary?.Bounds?.MinX); w.Field(summary?.Bounds?.MinY); w.Field(summary?.Bounds?.MinZ);
        w.Field(summary?.Bounds?.MaxX); w.Field(summary?.Bounds?.MaxY); w.Field(summary?.Bounds?.MaxZ);
        // Omission is elapsed-affecting but file/list-record invariant, so it needs a new additive digest clause.
        if (summary?.OmittedSubResolutionContourCount > 0)
        { w.Field("OMITTED_SUB_DAC_CONTOURS/1"); w.Field(summary.OmittedSubResolutionContourCount); }
        // Returns a lower-case hex digest; ValidateDocument compares digests case-insensitively.
        return stream.CompleteHash();
    }

    /// <summary>
    /// Runs the checks from cheap to expensive: null, incremental header, schema, protocol, timing
    /// contract, non-empty statements, non-negative omission count and offline-only claims. It then
    /// checks the frame hash, the content hash and finally the per-record rules. Every failure
    /// except a null document throws InvalidDataException.
    /// </summary>
    internal static void ValidateDocument(CC3DProtocolTraceDocument document)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        // A document carrying a runtime binary stream is an incremental job header, not a complete
        // trace, and is refused.
        if (document.RuntimeBinaryStream is not null)
            throw new InvalidDataException("An incremental job header is not a complete diagnostic trace.");
        if (!string.Equals(document.Schema, SchemaId, StringComparison.Ordinal))
            throw new InvalidDataException($"Unsupported CC3D trace schema '{document.Schema}'.");
        if (!string.Equals(document.Protocol, "CC3D", StringComparison.Ordinal))
            throw new InvalidDataException("The imported trace is not a CC3D trace.");
        if (document.LaserTimingContract is not (PulseWidthTimingContract
            or UvPowerDutyTimingContract or UvIndependentPulseTimingContract or UvIndependentCwTimingContract
            or FiberPrrContinuousTimingContract))
            throw new InvalidDataException($"Unsupported CC3D laser timing contract '{document.LaserTimingContract}'.");
        if (document.Statements is null || document.Statements.Count == 0)
            throw new InvalidDataException("The CC3D trace contains no protocol statements.");
        if (document.Summary?.OmittedSubResolutionContourCount is < 0)
            throw new InvalidDataException("The CC3D omitted sub-resolution contour count cannot be negative.");
        // Defense in depth for the offline diagnostic file itself.
        if (document.ActualDeviceTrace || document.WireExecutable ||
            !string.Equals(document.TracePhase, "COMPILED_OFFLINE", StringComparison.Ordinal) ||
            !string.Equals(document.EvidenceClass, "OFFLINE_COMPILER_ARTIFACT", StringComparison.Ordinal) ||
            document.Statements.Any(statement => statement is null || !string.Equals(statement.DeliveryStatus, "COMPILED_NOT_SENT", StringComparison.Ordinal)))
            throw new InvalidDataException("The offline CC3D trace schema cannot claim hardware executability, delivery, parsing, or execution evidence.");
        var actualFrameHash = ComputeOrderedFrameSha256(document.Statements);
        // The frame hash is compared, case-insensitively, only when present. A missing value is
        // tolerated, but the content hash below also covers the OrderedFrameSha256 field.
        if (!string.IsNullOrWhiteSpace(document.OrderedFrameSha256) &&
            !string.Equals(actualFrameHash, document.OrderedFrameSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The ordered CC3D frame SHA-256 does not match the trace contents.");

        // The runtime digest wins when present and selects the binary writer; otherwise the text
        // digest and the text writer are used. One of the two must be present.
        var expectedContentHash = document.RuntimeContentSha256 ?? document.TraceContentSha256;
        if (string.IsNullOrWhiteSpace(expectedContentHash))
            throw new InvalidDataException("The CC3D trace has no metadata/provenance SHA-256.");
        var actualContentHash = document.RuntimeContentSha256 is null ? ComputeTraceContentSha256(document) : ComputeRuntimeContentSha256(document);
        if (!string.Equals(actualContentHash, expectedContentHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The CC3D trace metadata/provenance SHA-256 does not match the trace contents.");

        ValidateExecutionCriticalListRecords(document);
    }

    /// <summary>
    /// Validates the decoded records themselves. The Polygon check against the uniform delay
    /// applies only to documents compiled in this process.
    /// </summary>
    private static void ValidateExecutionCriticalListRecords(CC3DProtocolTraceDocument document)
    {
        // Starts with no active standby group, so the first laser-on record must be preceded by a
        // 0x08 record for its own group.
        int? activeStandbyGroup = null;
        ValidateCriticalRecords(document.Statements!, ref activeStandbyGroup);
        // Polygon agreement is checked only for documents built in this process. Imported
        // documents stop after the generic record checks.
        if (!WasCompiledInCurrentProcess(document))
            return;
        foreach (var statement in document.Statements!)
        {
            // Every spot and 3D mark must carry a polygon delay. When the document declares a
            // uniform delay, each mark must equal it; with a null uniform (mixed delays), any
            // present value passes.
            if (statement.Opcode is not (0x31 or 0x3E)) continue;
            if (statement.PolygonDelayMicroseconds is not { } delay
                || document.UniformPolygonDelayMicroseconds is { } uniform && delay != uniform)
                throw new InvalidDataException("The actual mark differs from its Polygon configuration.");
        }
    }

    /// <summary>
    /// Walks the statements in order and enforces frame-level rules. activeStandbyGroup is passed
    /// by reference, so the standby state reached at the end goes back to the caller and can seed a
    /// later call. Each frame needs at least two bytes and must start with its annotated opcode.
    /// </summary>
    internal static void ValidateCriticalRecords(IReadOnlyList<CC3DProtocolStatement> statements, ref int? activeStandbyGroup)
    {
        for (var i = 0; i < statements.Count; i++)
        {
            var statement = statements[i];
            var frame = statement.FrameBytes;
            if (frame.Length < 2 || frame[0] != statement.Opcode)
                throw new InvalidDataException($"CC3D statement {i} opcode annotation disagrees with FrameHex.");

            if (statement.Opcode == 0x08)
            {
                if (statement.GroupIndex is not { } group)
                    throw new InvalidDataException($"CC3D standby-timing statement {i} is not bound to a pen group.");
                // The 0x08 frame must be exactly ten bytes with ten in its length byte, the period
                // in bytes 2-5 and the pulse width in bytes 6-9, both big-endian. A pulsed record
                // with period 50 and pulse 10 passes. CW requires the pulse to equal the period,
                // for example 50 and 50.
                if (frame.Length != InterpolationTickUs || frame[1] != InterpolationTickUs)
                    throw new InvalidDataException($"CC3D standby-timing statement {i} must be a complete 10-byte 0x08 frame.");
                var period = CC3DBigEndian.ReadUInt32(frame.Slice(2, 4));
                var pulse = CC3DBigEndian.ReadUInt32(frame.Slice(6, 4));
                if (period == 0 || pulse == 0)
                    throw new InvalidDataException($"CC3D standby-timing statement {i} requires positive period and pulse width.");
                if (pulse > MaxStandbyPulseWidthUs)
                    throw new InvalidDataException($"CC3D standby-timing statement {i} would be clamped by the 0xFFFF 20ns-tick firmware limit.");
                var continuous = statement.ContinuousWave == true;
                if (!continuous && pulse >= period || continuous && pulse != period)
                    throw new InvalidDataException($"CC3D standby-timing statement {i} does not match its pulsed/CW annotation.");
                if (statement.StandbyPeriodUs is not null && statement.StandbyPeriodUs != period ||
                    statement.StandbyPulseWidthUs is not null && statement.StandbyPulseWidthUs != pulse)
                    throw new InvalidDataException($"CC3D standby-timing statement {i} annotations disagree with FrameHex.");
                // Later laser-on records are valid only while this group stays the active one.
                activeStandbyGroup = statement.GroupIndex;
            }
            else if (statement.Opcode is 0x3C or 0x3E && (frame.Length != 16 || frame[1] != 16))
                    throw new InvalidDataException($"CC3D 3D movement statement {i} must be a complete 16-byte XYZ record.");
            else if (statement.Opcode is 0x3C or 0x3E)
            {
                var x = CC3DBigEndian.ReadInt16(frame.Slice(2, 2));
                var y = CC3DBigEndian.ReadInt16(frame.Slice(4, 2));
                var z = CC3DBigEndian.ReadInt16(frame.Slice(6, 2));
                if (statement.XDac is not { } xAnnotation || xAnnotation != x ||
                    statement.YDac is not { } yAnnotation || yAnnotation != y ||
                    statement.ZDac is not { } zAnnotation || zAnnotation != z)
                    throw new InvalidDataException($"CC3D 3D movement statement {i} must explicitly bind its wire XYZ fields.");
            }

            // Spot and 3D mark records must belong to the group whose 0x08 record came last; a
            // mark after another group's standby record fails.
            if (statement.Opcode is 0x31 or 0x3E && (statement.GroupIndex is not { } laserGroup || activeStandbyGroup != laserGroup))
                throw new InvalidDataException($"CC3D laser-on list statement {i} does not use its pen group's active 0x08 standby timing.");
        }
    }

    private sealed partial class TraceBuilder : IDisposable
    {
        /// <summary>
        /// _options and _document are fixed for the whole build. The fields below form the mutable
        /// compile state that every emit method reads and advances in statement order.
        /// </summary>
        private readonly CC3DCompilationOptions _options;
        private readonly CC3DProtocolTraceDocument _document;
        private readonly CC3DCompiledStream? _stream;
        private bool _streamHeaderPublished;
        private bool _streamHasSourcePoint;
        private readonly CC3DProtocolTraceBounds _streamBounds = new();
        /// <summary>
        /// List counters: _listRecordsInCurrentSegment rolls over every 10,000 list records and
        /// bumps _listSegmentCount, while _totalListRecords enforces the budget. Control records do
        /// not count.
        /// </summary>
        private ushort _listNumber;
        private int _listRecordsInCurrentSegment;
        private int _totalListRecords;
        /// <summary>
        /// Estimated timeline in microseconds. Every list record's start and end times are read
        /// from it, and the summary duration comes from its final value.
        /// </summary>
        private long _elapsedUs;
        /// <summary>
        /// Position reached by the last emitted or skipped movement, in transformed source
        /// millimetres and in encoded DAC units. Spots, delays and the next move all start from
        /// here.
        /// </summary>
        private Pnt _currentSource;
        private CC3DEncodedPosition _currentEncoded;
        /// <summary>
        /// Jump and mark settling taken from the global scanner delays, truncated to whole 10 us
        /// ticks. Both stay zero when no timing record is emitted.
        /// </summary>
        private int _currentJumpDelayUs;
        private int _currentMarkDelayUs;
        private int _omittedFieldBoundaryMoves;
        private readonly TELVIBEX.Core.Laser.MarkOutputAttribution.Collector _outputSources = new();
        /// <summary>
        /// A streaming build is limited only by the Int32 counter; a materialized build is limited
        /// by MaxTotalListRecords.
        /// </summary>
        private int RemainingListRecords => (_stream is null ? _options.MaxTotalListRecords : int.MaxValue) - _totalListRecords;
        /// <summary>
        /// Native calibration state: the source hash over provenance rows, the last dot's
        /// provenance and transformed point, the number of curves started, and the last focus S. It
        /// also holds the last emitted speed codes, which let native modes skip repeated speed
        /// records.
        /// </summary>
        private readonly TraceHashStream? _nativeDotSourceHash;
        private CC3DNativeCalibrationDotPoint? _lastNativeDotPoint;
        private Pnt _lastNativeDotTransformed;
        private int _nativeDotCurveCount;
        private short? _previousNativeCurveFocusS;
        private int? _nativeJumpSpeedCode;
        private int? _nativeMarkSpeedCode;
        /// <summary>
        /// Fiber sequence state: whether the MO output is on, and a power request held back until
        /// the next mark.
        /// </summary>
        private bool _fiberSignalStarted;
        private TELVIBEXPenGroup? _pendingFiberPower;
        private int _pendingFiberPowerGroup;
        private int _listSegmentCount = 1;
        /// <summary>
        /// Reused by SubdivideNonlinearMove and returned to its caller, so each result must be
        /// consumed before the next subdivision call overwrites it.
        /// </summary>
        private readonly List<double> _subdivisionFractions = [];
        private readonly NumberFormatInfo _movementFormat = NumberFormatInfo.ReadOnly((NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone());
        /// <summary>
        /// Polygon state: the delay requested by the current track, the delay stamped on marks,
        /// whether any mark was emitted, and whether the delay changed between marks. It also keeps
        /// the group whose power is rescheduled after such a change.
        /// </summary>
        private double _requestedPolygonDelay;
        private ushort _activePolygonDelay;
        private bool _hasPolygonMark;
        private bool _mixedPolygonDelay;
        private TELVIBEXPenGroup? _polygonGroup;
        private int _polygonGroupIndex;
        /// <summary>
        /// Keyed by track instance rather than by value, so two equal tracks stay separate and a
        /// replaced track object is detected by SelectPolygonTrack.
        /// </summary>
        private readonly Dictionary<LaserTrack, double> _polygonRequests = new(ReferenceEqualityComparer.Instance);

        public TraceBuilder(CC3DCompilationOptions options, DateTimeOffset generatedAtUtc, CC3DCompiledStream? stream = null)
        {
            _options = options;
            _stream = stream;
            // A native source hash exists only when a native calibration mode is on; every method
            // that records native rows relies on that.
            if (options.NativeCalibrationDotOrder || options.NativeCalibrationCurveFocus is not null) _nativeDotSourceHash = new TraceHashStream();
            _listNumber = options.StartListNumber;
            // The initial position is transformed unless the options say it already is, then
            // checked for finiteness and encoded. These values seed both the current state and the
            // document's initial fields.
            _currentSource = options.InitialSourcePositionIsTransformed ? options.InitialSourcePositionMm : TransformSource(options.InitialSourcePositionMm);
            RequireFinite(_currentSource);
            _currentEncoded = options.EncodePosition!(_currentSource);
            var correction = options.DeviceCorrectionGrid ?? TELVIBEX.Core.Laser.Calibration.Mm3dCorGrid.Identity;
            // PRR continuous timing needs a Fiber or MOPA laser; otherwise the constructor throws
            // before any document exists.
            if (options.FiberPrrContinuous && options.LaserType is not (TELVIBEX.Core.Laser.LaserPhysicalType.Fiber or TELVIBEX.Core.Laser.LaserPhysicalType.Mopa))
                throw new InvalidDataException("PRR continuous timing requires an explicit Fiber/MOPA laser path.");
            // The document header captures the options, falling back to empty strings and fixed
            // labels where values are unset. For a UV laser the timing contract follows the UV
            // mode, and an unknown mode throws. Other lasers get the PRR continuous contract when
            // it is enabled, otherwise the pulse-width contract.
            _document = new CC3DProtocolTraceDocument
            {
                InProcessCompilationSeal = RuntimeCompilationSeal,
                NativeCalibrationDotOrder = options.NativeCalibrationDotOrder,
                NativeCalibrationZeroJumpBypass = options.NativeCalibrationZeroJumpBypass,
                NativeCalibrationReturnFocusPreparation = options.NativeCalibrationReturnFocusPreparation,
                NativeCalibrationSymmetricXy = options.NativeCalibrationSymmetricXy,
                NativeCalibrationDotPulseCount = options.NativeCalibrationDotOrder ? options.NativeCalibrationDotPulseCount : null,
                NativeCalibrationDotRequestedDwellMilliseconds = options.NativeCalibrationDotOrder ? options.NativeCalibrationDotDwellMilliseconds : null,
                NativeCalibrationDotIntervalMilliseconds = options.NativeCalibrationDotOrder ? options.NativeCalibrationDotIntervalMilliseconds : null,
                NativeCalibrationFocusSpeedDacPerSecond = options.NativeCalibrationCurveFocus?.SpeedDacPerSecond,
                NativeCalibrationFocusDelayMicroseconds = options.NativeCalibrationCurveFocus?.DelayMicroseconds,
                NativeCalibrationCurveFocusEvents = options.NativeCalibrationCurveFocus is not null ? [] : null,
                RuntimeDeviceCorrectionGrid = correction,
                GeneratedAtUtc = generatedAtUtc,
                FieldSizeMm = options.FieldSizeMm,
                CalibrationReady = options.CalibrationReady,
                CalibrationProfileId = options.CalibrationProfileId ?? string.Empty,
                HostCalibrationHash = options.HostCalibrationHash ?? string.Empty,
                HostCorrectionProfileHash = options.HostCorrectionProfileHash ?? string.Empty,
                DeviceCorrectionProfileHash = options.DeviceCorrectionProfileHash ?? string.Empty,
                CorrectionOwner = options.CorrectionOwner ?? "UNSPECIFIED",
                EncodingProfile = options.EncodingProfile ?? "REVIEW_ONLY",
                LaserTimingContract = options.LaserType == TELVIBEX.Core.Laser.LaserPhysicalType.Uv
                    ? options.UvTimingMode switch
                    {
                        CC3DUvTimingMode.LegacyPowerDuty => UvPowerDutyTimingContract,
                        CC3DUvTimingMode.IndependentPulse => UvIndependentPulseTimingContract,
                        CC3DUvTimingMode.IndependentCw => UvIndependentCwTimingContract,
                        _ => throw new InvalidDataException("Unknown UV waveform mode.")
                    }
                    : options.FiberPrrContinuous ? FiberPrrContinuousTimingContract : PulseWidthTimingContract,
                WireExecutable = options.WireExecutable,
                HardwareCompatibilityVerified = options.HardwareCompatibilityVerified,
                ReachableEnvelopeVerified = options.ReachableEnvelopeVerified,
                ReplayZPolicy = options.ReplayZPolicy ?? "SOURCE_Z_MM_BOUND_TO_TRACE_CONTENT_HASH__Z_DAC_IS_PROTOCOL_TRUTH",
                StartListNumber = options.StartListNumber,
                InitialSourceXMm = _currentSource.X,
                InitialSourceYMm = _currentSource.Y,
                InitialSourceZMm = _currentSource.Z,
                InitialXDac = _currentEncoded.X,
                InitialYDac = _currentEncoded.Y,
                InitialZDac = _currentEncoded.Z,
                // Diagnostics supplied by the caller before compilation belong in its sealed digest.
                Warnings = options.InitialWarnings?.Where(static warning => !string.IsNullOrWhiteSpace(warning)).Distinct(StringComparer.Ordinal).ToList() ?? []
            };
        }

        /// <summary>
        /// Emits the job in a fixed order: startup control records, global timing and fiber setup,
        /// the engraving groups, fiber shutdown, an optional dark return, the final execution
        /// record, then the summary and seal. Stage validation and the polygon pre-scan run before
        /// anything is emitted, so their failures leave no statements behind.
        /// </summary>
        public CC3DProtocolTraceDocument Build(IReadOnlyList<TELVIBEXPenGroup> groups)
        {
            _options.CancellationToken.ThrowIfCancellationRequested();
            ValidateEngravingStages(groups);
            CapturePolygonDelaySettings(groups);
            EmitControl(CC3DOpcode.GalvoSetControlMode,
                new CC3DPayloadWriter().I16(0).ToArray(),
                "galvo_set_control_mode", "Software-trigger control mode");
            EmitControl(CC3DOpcode.SetListMode, new CC3DPayloadWriter().U16(0).ToArray(),
                "execute_set_list_mode", "Single execution mode");
            EmitControl((CC3DOpcode)227, new CC3DPayloadWriter().U16(_listNumber).ToArray(),
                "execute_set_start_list", $"Select list segment {_listNumber}");
            EmitGlobalTiming(groups);
            EmitFiberSignalConfiguration();

            // In streaming mode the header document, holding only the records emitted so far, is
            // published once. Afterwards PublishStatement sends records only to the stream, so the
            // document's list is cleared.
            if (_stream is not null)
            {
                _stream.PublishHeader(_document);
                _streamHeaderPublished = true;
                _document.Statements.Clear(); // Discard only compiler construction storage.
            }
            CompileEngravingGroups(groups);

            EndFiberSignalSequence();
            // The uniform polygon delay from the pre-scan is replaced by what the marks actually
            // used. It becomes null when the delay changed between marks, otherwise the last
            // active value, which is zero if no mark set one.
            if (_stream is null)
                _document.UniformPolygonDelayMicroseconds = _mixedPolygonDelay ? null : _activePolygonDelay;
            // Optional dark return: the speed is validated and the target is transformed and
            // encoded. If a return proof is provided, its command position must equal the
            // requested target exactly. In native modes the return is added to the source hash
            // with indices -1, -1, -1 and -3, and the optional focus preparation runs before the
            // jump.
            if (_options.FinalDarkPositionMm is { } darkTarget)
            {
                if (!double.IsFinite(_options.FinalDarkJumpSpeedMmPerS) || _options.FinalDarkJumpSpeedMmPerS <= 0)
                    throw new InvalidDataException("A final dark jump requires a positive finite speed.");
                var transformedTarget = TransformSource(darkTarget);
                RequireFinite(transformedTarget);
                var encodedTarget = _options.EncodePosition!(transformedTarget);
                var nativeReturnProof = _options.NativeCalibrationReturnPoint;
                if (nativeReturnProof is { } returnProof)
                {
                    RequireFinite(returnProof.CommandPositionMm); RequireFinite(returnProof.SourcePosition); RequireFinite(returnProof.MappedPosition);
                    if (!SameNativePoint(returnProof.CommandPositionMm, darkTarget))
                        throw new InvalidDataException("The native return provenance differs from its accepted command target.");
                }
                if (_nativeDotSourceHash is not null)
                {
                    RecordNativeDotSource(nativeReturnProof ?? new CC3DNativeCalibrationDotPoint(darkTarget, darkTarget, NativeMappedPoint(transformedTarget, encodedTarget)), -1, -1, -1, -3);
                    _document.NativeCalibrationReturnTarget = new(transformedTarget.X, transformedTarget.Y, transformedTarget.Z, encodedTarget.X, encodedTarget.Y, encodedTarget.Z);
                }
                if (_options.NativeCalibrationReturnFocusPreparation)
                {
                    EmitNativeCurveFocus(encodedTarget.Z, transformedTarget.Z, _options.NativeCalibrationCurveFocus!, null, null, null, null, -3);
                    _previousNativeCurveFocusS = encodedTarget.Z;
                }
                // The jump is skipped only when CanBypassNativeJump proves the wire state is
                // already at the target.
                if (!CanBypassNativeJump(transformedTarget, encodedTarget, nativeReturnProof))
                    EmitMove(CC3DOpcode.ListJump3DAbsoluteReal, transformedTarget, _options.FinalDarkJumpSpeedMmPerS,
                        false, null, null, null, null, null, false, false, null);
            }
            // A job with no list records or no marks fails. The clipped-field case is checked
            // first, then an all-sub-resolution job, then the general case, so the caller sees the
            // most specific reason.
            if (_totalListRecords == 0 || _document.Summary.MarkCommandCount == 0)
            {
                if (_omittedFieldBoundaryMoves > 0)
                    throw new CC3DClippedFieldEmptyException();
                if (_document.Summary.OmittedSubResolutionContourCount > 0)
                    throw new InvalidDataException("The entire mark job quantizes to zero XYZ DAC displacement; no moving mark or explicit spot remains after omitting sub-resolution contours.");
                throw new InvalidDataException("No laser-on CC3D 3D mark/spot records were produced; control, power, speed, delay, and jump-only records are not a mark job.");
            }
            if (_document.Summary.OmittedSubResolutionContourCount > 0)
                AddWarningOnce($"已跳过 {_document.Summary.OmittedSubResolutionContourCount} 个无法形成位移的微小轮廓（重复加工逐次计数），未输出原地出光；其余轮廓保留。");
            // The execution request is a control record, so it neither counts toward the list
            // budget nor carries a list number.
            EmitControl(CC3DOpcode.ExecuteCurrentList, new CC3DPayloadWriter().U32(0).ToArray(),
                "execute_request_current_list_execution", "Submit current list and request execution");

            _document.Summary.StatementCount = _document.Statements.Count;
            _document.Summary.ListRecordCount = _totalListRecords;
            _document.Summary.ListSegmentCount = _listSegmentCount;
            // The frame byte count sums the physical lengths of the statements held in the
            // document.
            _document.Summary.FrameByteCount = _document.Statements.Sum(static statement => (long)statement.PhysicalLength);
            _document.Summary.EstimatedDurationMs = _elapsedUs / 1000.0;
            _document.Summary.Bounds = _streamBounds;
            if (_nativeDotSourceHash is not null) _document.NativeCalibrationDotSourceSha256 = _nativeDotSourceHash.CompleteHash();
            _document.RuntimeFinalSourcePositionMm = _currentSource;
            _document.RuntimeOutputAttribution = _outputSources.Capture();
            // A stream finishes with the document. Otherwise the ordered frame hash is computed
            // over the final statement list before sealing, so both hashes cover the same records.
            if (_stream is not null)
                _stream.Finish(_document);
            else
            {
                _document.OrderedFrameSha256 = ComputeOrderedFrameSha256(_document.Statements);
                _document.SealRuntimeContent();
            }
            return _document;
        }

        public void Dispose() => _nativeDotSourceHash?.Dispose();

        /// <summary>
        /// Adds the track to the output attribution only if compiling it raised the mark count.
        /// Suppressed, empty, delay-only and fully omitted tracks are therefore not attributed.
        /// </summary>
        private void CompileTrack(TELVIBEXPenGroup group, LaserTrack track, int groupIndex, int trackIndex)
        {
            var beforeRecords = _document.Summary.MarkCommandCount;
            CompileTrackCore(group, track, groupIndex, trackIndex);
            if (_document.Summary.MarkCommandCount > beforeRecords)
                _outputSources.Add(track);
        }

        private void CompileTrackCore(TELVIBEXPenGroup group, LaserTrack track, int groupIndex, int trackIndex)
        {
            // Unknown physical IO cannot be guessed, and group-wide gray power is explicitly not
            // converted to per-point power in this exporter. Fail rather than emit an
            // incorrectly synthesized stream.
            if (ObjectMarkingParticipation.IsSuppressed(track)) return;
            // Unsupported track and group features throw instead of compiling a partial
            // approximation.
            if (track.IsInputWait || track.IsOutputWrite)
                throw new NotSupportedException("CC3D input-wait/output-write tracks need an explicit CC3D IO mapping and cannot be represented as XYZ moves.");
            if (track.AdjustPowerByGray)
                throw new NotSupportedException("CC3D grayscale-per-point power is not yet encoded; exporting a constant-power trace would be inaccurate.");
            if (group.VectorPointMode == true)
                throw new NotSupportedException("CC3D vector-point mode needs an explicit spacing/pulse-count compiler and cannot be represented as a continuous 3D polyline.");
            if (group.JitterEnabled == true)
                throw new NotSupportedException("CC3D wobble/jitter geometry is not yet expanded by the protocol compiler; exporting the centreline would not reproduce the requested mark.");

            // A delay-only track emits its delay and stops, and a track with no points emits
            // nothing. Every raw point must be finite before polygon selection and the speed
            // records.
            var penNumber = ResolvePenNumber(group, track);
            if (track.IsDelayOnly)
            {
                EmitDelay(track.DelayMs, groupIndex, trackIndex, penNumber);
                return;
            }
            if (track.Points is null || track.Points.Count == 0) return;
            foreach (var point in track.Points) RequireFinite(point);
            SelectPolygonTrack(group, track, groupIndex);

            // SOLROVIA's V3 MarkOption fields: Jump0=group.JumpSpeedMmPerS(start 5000), Pen0=group.SpeedMmPerS(start 2000).
            // Nonpositive track speeds inherit the group speeds, then these defaults.
            var jumpSpeed = PositiveOrFallback(track.JumpSpeed, group.JumpSpeedMmPerS, 5000);
            var markSpeed = PositiveOrFallback(track.MarkSpeed, group.SpeedMmPerS, 2000);
            var jumpSpeedCode = SpeedToDacPerTick(jumpSpeed);
            var markSpeedCode = SpeedToDacPerTick(markSpeed);
            // Native modes emit a speed record only when its code differs from the last one
            // emitted. Ordinary jobs emit both speed records for every track.
            if (_options.NativeCalibrationCurveFocus is not null || _options.NativeCalibrationDotOrder)
            {
                if (_nativeJumpSpeedCode != jumpSpeedCode)
                {
                    EmitList(CC3DOpcode.ListSetJumpSpeed,
                        new CC3DPayloadWriter().I16(checked((short)jumpSpeedCode)).ToArray(),
                        "list_set_jump_speed", $"Jump speed {jumpSpeedCode} DAC LSB/10us", groupIndex, trackIndex,
                        default, default, penNumber, value => value.SpeedDacPer10Us = jumpSpeedCode);
                    _nativeJumpSpeedCode = jumpSpeedCode;
                }
                if (_nativeMarkSpeedCode != markSpeedCode)
                {
                    EmitList(CC3DOpcode.ListSetMarkSpeed,
                        new CC3DPayloadWriter().I16(checked((short)markSpeedCode)).ToArray(),
                        "list_set_mark_speed", $"Mark speed {markSpeedCode} DAC LSB/10us", groupIndex, trackIndex,
                        default, default, penNumber, value => value.SpeedDacPer10Us = markSpeedCode);
                    _nativeMarkSpeedCode = markSpeedCode;
                }
            }
            else
            {
                EmitList(CC3DOpcode.ListSetJumpSpeed,
                    new CC3DPayloadWriter().I16(checked((short)jumpSpeedCode)).ToArray(),
                    "list_set_jump_speed", $"Jump speed {jumpSpeedCode} DAC LSB/10us", groupIndex, trackIndex,
                    default, default, penNumber, value => value.SpeedDacPer10Us = jumpSpeedCode);
                EmitList(CC3DOpcode.ListSetMarkSpeed,
                    new CC3DPayloadWriter().I16(checked((short)markSpeedCode)).ToArray(),
                    "list_set_mark_speed", $"Mark speed {markSpeedCode} DAC LSB/10us", groupIndex, trackIndex,
                    default, default, penNumber, value => value.SpeedDacPer10Us = markSpeedCode);
            }

            // These are SOLROVIA/V3 per-point "distance-dependent jump" switches from LaserSettings
            // (DistanceSpeedMode / JumpDelayMode) plus MaxJumpDistance/MaxJumpDelay. Their CC3D
            // payload/unit/parameter mode is not verified, so they are reported instead of emitted.
            if (group.JumpDistanceFactor > 0 || group.MinJumpDelayUs > 0 ||
                group.MaxJumpDelayUs > 0 || group.MaxJumpDistanceMm > 0)
                AddWarningOnce("V3 distance-dependent jump compensation is retained as source metadata but is not emitted; CC3D requires a separately verified scanner-delay profile.");
            if (track.MarkDelay > 0 && group.EndWaitUs is null)
                AddWarningOnce("A track-level mark-delay value has no verified CC3D source mapping and was not treated as global 0x03 scanner settling. Configure the pen/shape end wait to emit an explicit 0x13 record.");

            // Each pass compiles the whole track again; a pass count below one still runs once.
            var passes = Math.Max(1, track.Passes);
            for (var pass = 0; pass < passes; pass++)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();
                // Point clouds, dot mode and single-point tracks become spots. A single-point
                // track without point or dot mode throws rather than dwelling in place.
                if (track.IsPointCloud || track.IsDotMode || track.Points.Count == 1)
                {
                    if (!track.IsPointCloud && !track.IsDotMode)
                        throw new NotSupportedException("A one-point polyline is not automatically converted into a laser dwell. Enable point/dot mode explicitly to avoid an unintended stationary burn.");
                    CompileSpots(group, track, jumpSpeed, groupIndex, trackIndex, pass, penNumber);
                }
                else
                {
                    CompilePolyline(track, jumpSpeed, markSpeed, groupIndex, trackIndex, pass, penNumber);
                }
            }
        }

        /// <summary>
        /// Compiles one pass of a polyline: a jump to point 0, marks to each later point, and a
        /// closing mark back to point 0 for closed tracks. Zero-length, focus-limited and
        /// sub-resolution moves are skipped. `start` holds the last raw point accepted, so returns
        /// to it can be recognised.
        /// </summary>
        private void CompilePolyline(LaserTrack track, double jumpSpeed, double markSpeed,
            int groupIndex, int trackIndex, int pass, int? penNumber)
        {
            var firstNativeCurve = _options.NativeCalibrationCurveFocus is not null && _nativeDotCurveCount == 0;
            var nativePoints = PrepareNativeCurveFocus(track, groupIndex, trackIndex, pass, penNumber);
            var firstMarkIndex = _document.Summary.MarkCommandCount;
            var generatedFieldBoundaryOmitted = false;
            // The first move is a jump to point 0; later moves continue from the last emitted control point.
            var start = track.Points[0];
            var firstTarget = TransformSource(track.Points[0]);
            RequireFinite(firstTarget);
            var effective = firstTarget;
            var effectiveEncoded = _options.EncodePosition!(effective);
            var nativeJumpPoint = nativePoints?[0];
            // In native curve mode the first curve always emits its jump and records whether it
            // was stationary; it passes 1 as the final argument when the jump could have been
            // bypassed. Later jumps are skipped when the bypass holds.
            var bypassNativeJump = CanBypassNativeJump(effective, effectiveEncoded, nativeJumpPoint);
            if (firstNativeCurve) _document.NativeCalibrationInitialJumpStationary = bypassNativeJump;
            if (firstNativeCurve || !bypassNativeJump)
                EmitMove(CC3DOpcode.ListJump3DAbsoluteReal, effective, jumpSpeed, false,
                    groupIndex, trackIndex, pass, 0, penNumber, false, false,
                    firstNativeCurve && bypassNativeJump ? 1L : null);
            for (var i = 1; i < track.Points.Count; i++)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();
                // Raw points within 1e-9 mm of their predecessor are dropped, with a single
                // warning for the whole build.
                if (track.Points[i - 1].Distance(track.Points[i]) <= 1e-9)
                {
                    AddWarningOnce("A repeated polyline point was omitted instead of emitting a zero-length laser-on move.");
                    continue;
                }
                var nextTarget = TransformSource(track.Points[i]);
                // A point equal to the run start is skipped when the current position already
                // equals its transformed target.
                if (start.Distance(track.Points[i]) <= 1e-9 && _currentSource.Distance(nextTarget) <= 1e-9)
                    continue;
                // A focus-limited stationary move advances _currentSource and restarts the run
                // from this point without emitting anything.
                if (OmitFocusLimitedStationaryMove(_currentSource, nextTarget))
                {
                    start = track.Points[i];
                    continue;
                }
                // Moves that touch a field-clip boundary are never coalesced. Other moves may be
                // merged into the current output position.
                var fromFieldClip = _options.IsFieldClipBoundaryPoint?.Invoke(track, i - 1) == true;
                var toFieldClip = _options.IsFieldClipBoundaryPoint?.Invoke(track, i) == true;
                if (!fromFieldClip && !toFieldClip && TryOmitSubResolutionSourceMove(nextTarget))
                {
                    generatedFieldBoundaryOmitted = true;
                    continue;
                }
                EmitMove(CC3DOpcode.ListMark3DAbsoluteReal, nextTarget, markSpeed, true,
                    groupIndex, trackIndex, pass, i, penNumber, fromFieldClip, toFieldClip);
                start = track.Points[i];
            }
            var closureStart = track.Points[0];
            var closureEnd = track.Points[^1];
            // The closure is emitted only when the track's endpoints differ and the pen is not
            // already at point 0. It is subject to the same stationary and sub-resolution skips as
            // the other moves.
            if (track.IsClosed && closureStart.Distance(closureEnd) > 1e-9)
            {
                var transformedClosure = TransformSource(closureStart);
                if (start.Distance(closureStart) > 1e-9 || _currentSource.Distance(transformedClosure) > 1e-9)
                {
                    if (!OmitFocusLimitedStationaryMove(_currentSource, transformedClosure))
                    {
                        if (TryOmitSubResolutionSourceMove(transformedClosure))
                        {
                            generatedFieldBoundaryOmitted = true;
                        }
                        else
                        {
                            // Point 0 is the authoritative closure.
                            EmitMove(CC3DOpcode.ListMark3DAbsoluteReal, transformedClosure, markSpeed, true,
                                groupIndex, trackIndex, pass, 0, penNumber, false, false);
                        }
                    }
                }
            }
            // Runs after the closure, so the omission test sees every mark of this pass. The last
            // native provenance then becomes point 0 for closed tracks, otherwise the last point.
            RecordOmittedSubResolutionContour(track, firstMarkIndex, generatedFieldBoundaryOmitted);
            _lastNativeDotPoint = nativePoints?[track.IsClosed ? 0 : nativePoints.Length - 1];
        }

        /// <summary>
        /// Applies only when some move was coalesced and the track produced no mark at all. Native
        /// zero-jump calibration and unqualified rotary fragments throw. A qualified open rotary
        /// terminal tail is counted separately with a warning. Anything else increments the
        /// sub-resolution count that Build's empty-job checks and warning use.
        /// </summary>
        private void RecordOmittedSubResolutionContour(LaserTrack track, int marksBefore, bool omittedSourceMove)
        {
            if (omittedSourceMove && _document.Summary.MarkCommandCount == marksBefore)
            {
                if (_options.NativeCalibrationZeroJumpBypass == true)
                    throw new InvalidDataException("A native zero-jump calibration contour quantizes to zero XYZ DAC displacement. It cannot be omitted without a verified independent dark boundary.");
                if (track.RotarySurfaceCut is not null)
                {
                    // The optional policy can only be supplied by a grouping stage that has already
                    // checked every sibling fragment. The compiler still refuses any same-DAC motion
                    // if its caller failed to establish terminal-tail/same-source continuity.
                    if (!track.IsClosed && track.RotarySurfaceCut.IsGeneratedTerminalTail &&
                        _options.CanOmitQualifiedRotarySurfaceTail?.Invoke(track) == true)
                    {
                        _document.Summary.OmittedGeneratedSurfaceTailContours++;
                        AddWarningOnce("GENERATED ROTARY TAIL OMITTED: a partition-created terminal fragment had only normally qualified zero-DAC motion; another fragment of the same original source edge remains movable. No laser-on record, spot or dwell was substituted.");
                        return;
                    }

                    throw new InvalidDataException("An unqualified rotary surface fragment quantizes to zero XYZ DAC displacement. Its original source continuity must be established before it can be omitted.");
                }
                _document.Summary.OmittedSubResolutionContourCount++;
            }
        }

        /// <summary>
        /// Does not move _currentSource, so a merged node leaves the pen at the origin and the
        /// following move is measured from there.
        /// </summary>
        private bool TryOmitSubResolutionSourceMove(Pnt target)
        {
            // XY DAC can consume almost the full 16-bit plane while Z shares the scanner's narrower
            // signed axis, so Z must participate in every finite generated-output equality condition.
            if (!CanCoalesceSubResolutionSourceMove(_currentSource, target)) return false;
            WarnCoalescedSourceNodes();
            return true;
        }

        private void WarnCoalescedSourceNodes() => AddWarningOnce("Sub-resolution source nodes with equal output endpoints and at most one DAC unit of correction rounding were coalesced; motion timing uses retained source points and no stationary laser record was emitted.");

        /// <summary>
        /// Decides whether a move from origin to target can be dropped because the device output
        /// would not change. Both ends must produce the same output position. The segment is
        /// sampled at quarters of each focus interval, and every sample must stay within two cells
        /// of the origin, stay inside the field and quantize exactly as declared. Encoded samples
        /// may spread by at most one unit per axis, and any spread needs a correction grid.
        /// </summary>
        private bool CanCoalesceSubResolutionSourceMove(Pnt origin, Pnt target)
        {
            RequireFinite(target);
            var originPosition = _options.EncodePosition!(origin);
            if (_options.CanMergeGeneratedSubResolutionSample is null
                || !SameXyz(OutputPosition(target), OutputPosition(origin)))
                return false;
            // A merged chain cannot jump across an ordinary cell boundary: every sample must stay
            // within two cells of the origin in the mapped plane.
            var cell = _options.FieldSizeMm / 65534.0;
            var length = origin.Distance(target);
            if (!double.IsFinite(cell) || cell <= 0 || length <= 1e-9 || !double.IsFinite(length)) return false;
            // UV/rotary patch boundaries interrupt the shortest-arc vector even when every output
            // DAC endpoint is equal.
            var parameters = _options.FocusIntervalBreakpoints?.Invoke(origin, target)
                .Where(static t => double.IsFinite(t) && t is > 0 and < 1).Append(0).Append(1).Distinct().OrderBy(static t => t).ToArray()
                ?? [0, 1];
            var samples = new List<Pnt>();
            for (var segment = 1; segment < parameters.Length; segment++)
                for (var quarter = 1; quarter <= 4; quarter++)
                {
                    _options.CancellationToken.ThrowIfCancellationRequested();
                    var t = parameters[segment - 1] + (parameters[segment] - parameters[segment - 1]) * quarter / 4;
                    samples.Add(t == 1.0 ? target : new Pnt(origin.X + (target.X - origin.X) * t, origin.Y + (target.Y - origin.Y) * t, origin.Z + (target.Z - origin.Z) * t));
                }
            // The origin itself must pass the cell test and the chain test before the samples are
            // checked one by one.
            if (!OrdinaryCellSample(origin) || !CanMergeGeneratedEdge(origin, originPosition, samples)) return false;
            foreach (var sample in samples)
            {
                if (!OrdinaryCellSample(sample)) return false;
            }
            // The encoded bounding box includes the origin.
            var encodedPoints = samples.Prepend(origin).Select(_options.EncodePosition!).ToArray();
            var minX = encodedPoints.Min(static p => p.X); var maxX = encodedPoints.Max(static p => p.X);
            var minY = encodedPoints.Min(static p => p.Y); var maxY = encodedPoints.Max(static p => p.Y);
            var minZ = encodedPoints.Min(static p => p.Z); var maxZ = encodedPoints.Max(static p => p.Z);
            // A sample passes when its mapped planar position and focus are finite, lie within two
            // cells of the origin's mapped position and inside half the field, and its focus fits
            // Int16. Its output must equal the origin's output, or, with a correction grid, its
            // corrected encoding must equal its output within one unit of the origin. Its encoding
            // must match the declared XY and configured Z quantization.
            bool OrdinaryCellSample(Pnt sample)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();
                var point = _options.EvaluatePlanarPositionMm?.Invoke(sample) ?? (sample.X, sample.Y);
                var focus = _options.EvaluateFocusSignal?.Invoke(sample) ?? 0;
                var encoded = _options.EncodePosition!(sample);
                var previousOutput = _options.EvaluatePlanarPositionMm?.Invoke(origin) ?? (origin.X, origin.Y);
                var currentOutput = OutputPosition(sample);
                var previousEncoded = OutputPosition(origin);
                var outputEqual = SameXyz(currentOutput, previousEncoded);
                // Device correction affects actual Absolute3DList output. Source XYZ continuity is not
                // output continuity, so compare the corrected encoding with the actual output.
                if (!outputEqual && _options.EvaluateEffectivePosition is not null && _options.DeviceCorrectionGrid is not null)
                {
                    var corrected = _options.DeviceCorrectionGrid.Apply3D(encoded.X, encoded.Y, encoded.Z);
                    outputEqual = corrected.Item1 == currentOutput.X && corrected.Item2 == currentOutput.Y && corrected.Item3 == currentOutput.Z &&
                        WithinOutputUnit(currentOutput.X, currentOutput.Y, currentOutput.Z, previousEncoded);
                }
                var limit = _options.FieldSizeMm / 2;
                return double.IsFinite(point.Item1) && double.IsFinite(point.Item2) && double.IsFinite(focus) &&
                    Math.Abs(point.Item1 - previousOutput.Item1) <= 2 * cell && Math.Abs(point.Item2 - previousOutput.Item2) <= 2 * cell &&
                    point.Item1 >= -limit && point.Item1 <= limit && point.Item2 >= -limit && point.Item2 <= limit &&
                    focus is >= short.MinValue and <= short.MaxValue &&
                    // Generated nodes use this same continuous XY cell; rail membership is not enough.
                    outputEqual &&
                    encoded.X == QuantizeDeclaredXy(point.Item1) && encoded.Y == QuantizeDeclaredXy(point.Item2) && encoded.Z == (_options.FocusSignalQuantization == CC3DFocusSignalQuantization.TruncateTowardZero ? (short)Math.Truncate(focus) : QuantizeSignedDac(focus));
            }
            bool WithinOutputUnit(short x, short y, short z, CC3DEncodedPosition p) => Math.Abs(x - p.X) <= 1 && Math.Abs(y - p.Y) <= 1 && Math.Abs(z - p.Z) <= 1;
            // Encoded X values 1000 and 1001 pass this test, 1000 and 1002 do not. Any nonzero
            // spread then requires the correction-grid check below.
            if (maxX - minX > 1 || maxY - minY > 1 || maxZ - minZ > 1) return false;
            if (minX != maxX || minY != maxY || minZ != maxZ)
            {
                // Endpoint inverse-map agreement is insufficient for an ordinary nonlinear in-medium
                // field. Require every corrected DAC combination to stay within one output unit.
                if (_options.EvaluateEffectivePosition is null || _options.DeviceCorrectionGrid is null) return false;
                var originOutput = OutputPosition(origin);
                // Checks every corrected DAC combination in the box, at most 2x2x2 = 8 of them,
                // against the origin's output.
                for (var x = minX; x <= maxX; x++) for (var y = minY; y <= maxY; y++) for (var z = minZ; z <= maxZ; z++)
                {
                    var mapped = _options.DeviceCorrectionGrid.Apply3D(x, y, z);
                    if (!WithinOutputUnit(mapped.Item1, mapped.Item2, mapped.Item3, originOutput)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks the generated samples as one chain. Each must be accepted by the merge callback,
        /// be finite, and be consistent on the focus and XY rails. It must also differ from its
        /// predecessor in its encoding or its continuous value. Z at either Int16 extreme counts as
        /// a focus rail, and an unresolved rail needs the explicit fixed-focus resolver to confirm
        /// the origin's Z over the whole chain.
        /// </summary>
        private bool CanMergeGeneratedEdge(Pnt origin, CC3DEncodedPosition originEncoded, IEnumerable<Pnt> generatedTargets)
        {
            // Missing asset information must be accepted at the call site before either 3D artifact is rewritten.
            // This predicate remains only for the direct compiler helper.
            if (_options.EvaluateEffectivePosition is not null) originEncoded = _options.EncodePosition!(origin);
            var originHasFocusRail = originEncoded.Z is short.MinValue or short.MaxValue;
            var originHasUnprovenRail = originHasFocusRail && _options.ResolveLimitedFocusDac?.Invoke(origin) != originEncoded.Z;
            var hasFocusRail = false;
            var previousContinuous = Continuous(origin);
            var outputEqual = CanMergeSample(origin, originEncoded, previousContinuous);
            var previousEncoded = originEncoded;
            var last = origin;
            foreach (var target in generatedTargets)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();
                var encoded = _options.EncodePosition!(target);
                var continuous = Continuous(target);
                var mergeable = CanMergeSample(target, encoded, continuous);
                outputEqual &= mergeable && (!SameXyz(encoded, previousEncoded) || continuous != previousContinuous);
                previousEncoded = encoded;
                previousContinuous = continuous;
                last = target;
            }
            if (hasFocusRail)
                outputEqual &= _options.ResolveExplicitFixedFocusDac?.Invoke(origin, last) == originEncoded.Z;
            return outputEqual;

            (double X, double Y, double Focus) Continuous(Pnt point)
            {
                var planar = _options.EvaluatePlanarPositionMm?.Invoke(point) ?? (point.X, point.Y);
                return (planar.Item1, planar.Item2, _options.EvaluateFocusSignal?.Invoke(point) ?? 0);
            }

            // All three continuous coordinates must be finite.
            static bool IsFiniteContinuous((double X, double Y, double Focus) value)
                => double.IsFinite(value.X) && double.IsFinite(value.Y) && double.IsFinite(value.Focus);

            // Rejects samples the merge callback does not accept. When the origin sits on an
            // unproven focus rail, or the sample sits on a rail, and the limited resolver does not
            // confirm the sample's Z, the sample passes only in one case. The origin must be on a
            // rail, both focus callbacks must exist, and the continuous focus, encoded Z and base
            // focus must all equal the origin's Z. There must also be a field focus delta whose
            // sum with Z fits Int16.
            bool CanMergeSample(Pnt point, CC3DEncodedPosition encoded, (double X, double Y, double Focus) continuous)
            {
                if (_options.CanMergeGeneratedSubResolutionSample?.Invoke(point) != true || !IsFiniteContinuous(continuous))
                    return false;
                var onFocusRail = encoded.Z is short.MinValue or short.MaxValue;
                var resolvedFocus = _options.ResolveLimitedFocusDac?.Invoke(point) == encoded.Z;
                hasFocusRail |= onFocusRail && !resolvedFocus;
                if ((originHasUnprovenRail || onFocusRail) && !resolvedFocus)
                {
                    if (!originHasFocusRail || _options.ResolveExplicitFixedFocusDac is null || _options.EvaluateFocusSignal is null ||
                        continuous.Focus != originEncoded.Z || encoded.Z != originEncoded.Z ||
                        encoded.BaseFocusDac != originEncoded.Z || encoded.FieldFocusDeltaDac is not { } fieldDelta)
                        return false;
                    var combined = (long)encoded.Z + fieldDelta;
                    if (combined < short.MinValue || combined > short.MaxValue) return false;
                }
                // XY off the rails is accepted. XY on a rail needs the boundary callback, a
                // position inside the field and an encoding equal to QuantizeDeclaredXy.
                if (encoded.X is not (short.MinValue or short.MaxValue) && encoded.Y is not (short.MinValue or short.MaxValue))
                    return true;
                if (_options.CanMergeGeneratedXyBoundarySample?.Invoke(point) != true) return false;
                var halfField = _options.FieldSizeMm / 2;
                if (!double.IsFinite(halfField) || halfField <= 0 || continuous.X < -halfField || continuous.X > halfField ||
                    continuous.Y < -halfField || continuous.Y > halfField)
                    return false;
                // In symmetric mode QuantizeDeclaredXy scales by 65535 over the full field after
                // clamping the ratio to ±0.5. At 100 mm, 25 mm gives 16383.75 → 16384, 50 mm gives
                // 32767.5, clamped to 32767 before rounding, and -50 mm gives -32768. Otherwise it
                // uses MillimetresToSignedDac.
                return encoded.X == QuantizeDeclaredXy(continuous.X) && encoded.Y == QuantizeDeclaredXy(continuous.Y);
            }
        }

        // SOLROVIA rounds XY independently against the 65535-LSB Absolute3DList plane; only the
        // declared X calibration variant is retained.
        private short QuantizeDeclaredXy(double millimetres)
            => _options.NativeCalibrationSymmetricXy
                ? QuantizeSignedDac(Math.Clamp(millimetres / _options.FieldSizeMm, -.5, .5) * 65535.0)
                : MillimetresToSignedDac(millimetres, _options.FieldSizeMm);

        /// <summary>Skip an in-medium plateau crossing that no longer displaces; it is not a front-rail dwell.</summary>
        private bool OmitFocusLimitedStationaryMove(
            in Pnt origin, in Pnt target)
        {
            // Drops a move whose every sample keeps the origin's output and whose focus is
            // limited. Unlike coalescing, samples include both ends of each interval (quarters 0
            // to 4) and must be accepted by the merge callback. Any resolved focus must equal the
            // sample's encoded Z, and at least one sample must be focus-limited. On success the
            // current source moves to the target without any record.
            if (_options.ResolveLimitedFocusDac is not { } focusResolver) return false;
            var limitedFocus = false;
            var originPosition = _options.EvaluateEffectivePosition?.Invoke(origin) ?? _currentEncoded;
            if (!SameXyz(originPosition, OutputPosition(target))) return false;
            // Interior curved-surface nodes are vector samples, not focus boundaries; sample every
            // declared focus interval before omitting the move.
            var parameters = _options.FocusIntervalBreakpoints?.Invoke(origin, target)
                .Where(static t => double.IsFinite(t) && t is > 0 and < 1).Append(0).Append(1).Distinct().OrderBy(static t => t).ToArray()
                ?? [0, 1];
            for (var segment = 1; segment < parameters.Length; segment++) for (var quarter = 0; quarter <= 4; quarter++)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();
                var parameter = parameters[segment - 1] + (parameters[segment] - parameters[segment - 1]) * (quarter / 4.0);
                var sample = new Pnt(
                    origin.X + (target.X - origin.X) * parameter,
                    origin.Y + (target.Y - origin.Y) * parameter,
                    origin.Z + (target.Z - origin.Z) * parameter);
                RequireFinite(sample);
                var encoded = _options.EncodePosition!(sample);
                // In-medium XYZ schemes may encode and output rail-limited focus in separate
                // regions. The same XYZ is then not one output position; never omit it.
                var outputPosition = _options.EvaluateEffectivePosition?.Invoke(sample) ?? encoded;
                if (!SameXyz(outputPosition, originPosition) || _options.CanMergeGeneratedSubResolutionSample?.Invoke(sample) != true) return false;
                var resolvedFocus = focusResolver(sample);
                if (resolvedFocus is { } resolved && resolved != encoded.Z) return false;
                limitedFocus |= resolvedFocus is not null;
            }
            if (!limitedFocus) return false;
            _currentSource = target;
            AddWarningOnce("高度截断后完全没有位移的部分已跳过，未输出原地出光；其余运动继续加工。");
            return true;
        }

        /// <summary>
        /// The effective-position callback wins over plain encoding when both exist.
        /// </summary>
        private CC3DEncodedPosition OutputPosition(Pnt source) => _options.EvaluateEffectivePosition?.Invoke(source) ?? _options.EncodePosition!(source);
        /// <summary>
        /// Compares only X, Y and Z; base focus and field focus delta are ignored.
        /// </summary>
        private static bool SameXyz(CC3DEncodedPosition a, CC3DEncodedPosition b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;

        /// <summary>
        /// Compiles one pass of spots. It first selects and quantizes the dwell and budgets native
        /// pulses and intervals, then emits, for each point, a jump (or native provenance handling)
        /// followed by one or more spot records.
        /// </summary>
        private void CompileSpots(TELVIBEXPenGroup group, LaserTrack track, double jumpSpeed,
            int groupIndex, int trackIndex, int pass, int? penNumber)
        {
            // The dwell comes from the native option, else the group point time, else the track
            // dot duration, else 10 ms.
            var dwellMs = _options.NativeCalibrationDotOrder ? _options.NativeCalibrationDotDwellMilliseconds!.Value : group.PointTimeMs > 0 ? group.PointTimeMs.Value : track.DotDurationMs > 0 ? track.DotDurationMs : 10.0;
            if (!double.IsFinite(dwellMs) || dwellMs <= 0) throw new InvalidDataException("CC3D point dwell must be finite and positive.");
            // Ordinary dwell rounds to 10 us ticks: 0.125 ms gives 12.5 → 13. Native dwell floors
            // and then adds one tick when that tick still fits the request, which absorbs
            // floating-point error: 0.29 ms gives 28.999… → 28, and since 0.29 ≤ 0.29 it becomes
            // 29.
            var dwellTicks = _options.NativeCalibrationDotOrder ? Math.Floor(dwellMs * 100.0) : Math.Round(dwellMs * 100.0, MidpointRounding.AwayFromZero);
            // Native CalY truncates to microseconds, so its public float is either exact or the next tick.
            if (_options.NativeCalibrationDotOrder && (dwellTicks + 1) / 100.0 <= dwellMs) dwellTicks++;
            if (!double.IsFinite(dwellTicks) || dwellTicks < 1 || dwellTicks > uint.MaxValue)
                throw new InvalidDataException("CC3D point dwell is outside the unsigned 32-bit 10us firmware range.");
            var dwellTickCount = checked((uint)dwellTicks);
            var firstNativeCurve = _options.NativeCalibrationCurveFocus is not null && _nativeDotCurveCount == 0;
            var nativePoints = _options.NativeCalibrationDotOrder ? null : PrepareNativeCurveFocus(track, groupIndex, trackIndex, pass, penNumber);
            var pulseCount = 1;
            // For repeated native dots the interval is truncated to whole microseconds and split
            // into whole 65,000 us chunks of 6,500 ticks plus a remainder rounded up. For example,
            // 150,005 us gives 2 × 6,500 + 2,001 = 15,001 ticks.
            long microsecondInterval = 0, intervalTicks = 0;
            if (_options.NativeCalibrationDotOrder)
            {
                // Count first: a malformed request must fail before it changes document state.
                pulseCount = _options.NativeCalibrationDotPulseCount;
                if (pulseCount < 1) throw new InvalidDataException("Native calibration pulse count must be positive; it is never replaced by one.");
                var requestedIntervalMs = _options.NativeCalibrationDotIntervalMilliseconds;
                if (pulseCount > 1)
                {
                    // Capture only the practical x86 list bound before the 65,000us chunk split.
                    if (!double.IsFinite(requestedIntervalMs) || requestedIntervalMs < 0)
                        throw new InvalidDataException("A repeated native calibration dot requires a finite non-negative interval.");
                    var truncatedIntervalUs = Math.Truncate(requestedIntervalMs * 1000.0);
                    if (!double.IsFinite(truncatedIntervalUs) || truncatedIntervalUs > 65_000d * _options.MaxTotalListRecords)
                        throw new InvalidDataException("Native calibration dot interval exceeds the x86 list-record budget.");
                    microsecondInterval = checked((long)truncatedIntervalUs);
                    // Whole 65,000us chunks plus the remainder rounded up to 10us ticks.
                    intervalTicks = checked(microsecondInterval / 65_000L * 6_500L + (microsecondInterval % 65_000L + 9L) / 10L);
                }
                // Each interval is one dark jump plus its 65,000us chunks and a final delay record.
                var recordsPerPointReplay = pulseCount + (pulseCount - 1L) * (1L + (microsecondInterval / 65_000L + 1L));
                var remainingListRecords = _options.MaxTotalListRecords - _totalListRecords;
                if (recordsPerPointReplay > remainingListRecords ||
                    track.Points.Count > remainingListRecords / recordsPerPointReplay)
                    throw new InvalidDataException("Native per-point pulses and intervals exceed the remaining x86 list-record budget.");
                // The encoded dwell and interval ticks are stored in the document and hashed, and
                // warnings report any difference from the requested milliseconds.
                _document.NativeCalibrationDotDwellTicks10Us = dwellTickCount;
                _document.NativeCalibrationDotIntervalTicks10Us = pulseCount > 1 ? intervalTicks : null;
                if (_options.NativeCalibrationDotDwellMilliseconds != dwellTickCount / 100.0)
                    AddWarningOnce(FormattableString.Invariant($"NATIVE CALIBRATION DWELL QUANTIZED: requested {_options.NativeCalibrationDotDwellMilliseconds:R} ms; encoded {dwellTickCount / 100.0:R} ms ({dwellTickCount} x 10us). Exposure was not increased."));
                if (pulseCount > 1 && intervalTicks / 100.0 != requestedIntervalMs)
                    AddWarningOnce(FormattableString.Invariant($"NATIVE CALIBRATION INTERVAL QUANTIZED: requested {requestedIntervalMs:R} ms; native integer-us truncation {microsecondInterval} us; encoded {intervalTicks / 100.0:R} ms ({intervalTicks} x 10us). CC3D waiting is not shorter than the native integer-us value."));
                if (pulseCount > 1)
                    AddWarningOnce("NATIVE CALIBRATION REPEAT SETTLING: Each interval retains the native same-position dark jump. CC3D encodes its minimum legal 10us movement plus the configured jump settling; no 2D/V3 command is used.");
            }
            double? curveMappedFocus = null; short? curveEncodedFocus = null;
            // Native dot order first records the curve start from the provenance callback with
            // point index -1, which also emits its focus preparation and jump.
            if (_options.NativeCalibrationDotOrder)
            {
                var provenance = _options.NativeCalibrationDotCurveStart!(groupIndex, trackIndex);
                RecordCurveStart(provenance, groupIndex, trackIndex, pass, -1, penNumber, true);
            }
            for (var pointIndex = 0; pointIndex < track.Points.Count; pointIndex++)
            {
                if (_options.NativeCalibrationDotOrder)
                {
                    // Each dot's command position must equal the raw track point exactly. The dot
                    // then goes through RecordCurveStart as a non-start dot.
                    var dot = _options.NativeCalibrationDotPoint!(groupIndex, trackIndex, pointIndex);
                    if (!SameNativePoint(dot.CommandPositionMm, track.Points[pointIndex]))
                        throw new InvalidDataException("Native dot provenance differs from the accepted track position.");
                    RecordCurveStart(dot, groupIndex, trackIndex, pass, pointIndex, penNumber, false);
                }
                else
                {
                    var transformed = TransformSource(track.Points[pointIndex]);
                    RequireFinite(transformed);
                    var effective = transformed;
                    var encodedPosition = _options.EncodePosition!(effective);
                    var nativeJumpPoint = nativePoints?[pointIndex];
                    var bypassNativeJump = CanBypassNativeJump(effective, encodedPosition, nativeJumpPoint);
                    var isFirstDotCurve = firstNativeCurve && pointIndex == 0;
                    if (isFirstDotCurve) _document.NativeCalibrationInitialJumpStationary = bypassNativeJump;
                    if (isFirstDotCurve || !bypassNativeJump)
                        EmitMove(CC3DOpcode.ListJump3DAbsoluteReal, effective, jumpSpeed, false, groupIndex, trackIndex, pass, pointIndex, penNumber,
                            false, false, isFirstDotCurve && bypassNativeJump ? 1L : null);
                    _lastNativeDotPoint = nativePoints?[pointIndex];
                }

                // Each extra pulse first jumps to the current position, passing 1 as the final
                // argument, then waits out the interval before firing again.
                for (var pulse = 0; pulse < pulseCount; pulse++)
                {
                    if (pulse != 0)
                    {
                        EmitMove(CC3DOpcode.ListJump3DAbsoluteReal, _currentSource, jumpSpeed, false,
                            groupIndex, trackIndex, pass, pointIndex, penNumber, false, false, 1);
                        EmitNativeDotInterval(microsecondInterval, groupIndex, trackIndex, pass, penNumber);
                    }
                    // Polygon and fiber preparation run before every spot, so a changed delay or a
                    // pending power write lands before the laser-on record.
                    PreparePolygonMark();
                    PrepareFiberMark();
                    var start = _elapsedUs;
                    EmitList(CC3DOpcode.ListMarkSpot, new CC3DPayloadWriter()
                        .I16(0).U32(dwellTickCount).ToArray(), "list_mark_spot",
                        $"Mark spot flags=0 dwell={dwellTickCount}x10us", groupIndex, trackIndex, pass, pointIndex, penNumber,
                        value =>
                        {
                            value.LaserOn = true;
                            value.XDac = _currentEncoded.X;
                            value.YDac = _currentEncoded.Y;
                            value.ZDac = _currentEncoded.Z;
                            value.BaseFocusDac = _currentEncoded.BaseFocusDac;
                            value.FieldFocusDeltaDac = _currentEncoded.FieldFocusDeltaDac;
                            value.SourceXMm = _currentSource.X;
                            value.SourceYMm = _currentSource.Y;
                            value.SourceZMm = _currentSource.Z;
                            value.DwellTicks10Us = dwellTickCount;
                            value.StartTimeUs = start;
                            value.EndTimeUs = checked(start + (long)dwellTickCount * InterpolationTickUs);
                        });
                    // Time advances by the dwell plus mark settling plus the polygon delay: 13
                    // ticks, 100 us and 50 us give 130 + 100 + 50 = 280 us. The record's own end
                    // time covers only the dwell.
                    _elapsedUs = checked(_elapsedUs + (long)dwellTickCount * InterpolationTickUs + _currentMarkDelayUs + _activePolygonDelay);
                    _document.Summary.SpotCommandCount++;
                    _document.Summary.MarkCommandCount++;
                }
            }

            // Hashes the provenance row, transforms and encodes the command position, and decides
            // whether a jump is needed. With curve focus, a curve start fixes the curve's mapped
            // and encoded focus, logs a focus event and runs the focus prelude, except for the
            // very first curve. When a prelude ends exactly at this dot, the dot becomes the last
            // point so no second jump follows. Later dots must keep the curve's focus.
            void RecordCurveStart(CC3DNativeCalibrationDotPoint point, int groupId, int trackId, int passId, int pointId, int? pen, bool curveStart)
            {
                RequireFinite(point.CommandPositionMm); RequireFinite(point.SourcePosition); RequireFinite(point.MappedPosition);
                RecordNativeDotSource(point, groupId, trackId, passId, pointId);
                var transformedPoint = TransformSource(point.CommandPositionMm); RequireFinite(transformedPoint);
                var effective = transformedPoint; var encoded = _options.EncodePosition!(effective);
                var newCurve = curveStart && _nativeDotCurveCount++ == 0;
                if (_options.NativeCalibrationCurveFocus is { } focus)
                {
                    if (curveStart)
                    {
                        curveMappedFocus = point.MappedPosition.Z; curveEncodedFocus = encoded.Z;
                        _document.NativeCalibrationCurveFocusEvents!.Add(new(groupId, trackId, passId, encoded.Z));
                        if (!newCurve && EmitNativeCurveFocus(encoded.Z, effective.Z, focus, groupId, trackId, passId, pen, -2)
                            && _lastNativeDotPoint is { } previous && previous.SourcePosition.X == point.SourcePosition.X && previous.SourcePosition.Y == point.SourcePosition.Y
                            && previous.MappedPosition.X == point.MappedPosition.X && previous.MappedPosition.Y == point.MappedPosition.Y
                            && previous.CommandPositionMm.X == point.CommandPositionMm.X && previous.CommandPositionMm.Y == point.CommandPositionMm.Y
                            && point.MappedPosition.Z == encoded.Z && SameNativePoint(_currentSource, effective) && SameNativeWire(_currentEncoded, encoded))
                        { _lastNativeDotPoint = point; _lastNativeDotTransformed = effective; }
                        _previousNativeCurveFocusS = encoded.Z;
                    }
                    else if (point.MappedPosition.Z != curveMappedFocus || encoded.Z != curveEncodedFocus)
                        throw new InvalidDataException("A native calibration dot curve must retain its declared constant focus; height changes require another curve-start event.");
                }
                // The first curve records whether its initial jump is stationary. It counts as
                // stationary when a bypass is proven, or when the zero-jump option is unset and
                // the command equals the initial position. In that case the point must already
                // match the current source and wire state, with mapped XY equal to the transformed
                // XY and mapped Z equal to the encoded Z.
                if (newCurve) _document.NativeCalibrationInitialJumpStationary = CanBypassNativeJump(effective, encoded, point) ||
                    _options.NativeCalibrationZeroJumpBypass == null && SameNativePoint(point.CommandPositionMm, _options.InitialSourcePositionMm) &&
                    SameNativePoint(effective, _currentSource) && SameNativeWire(encoded, _currentEncoded) && point.MappedPosition.X == effective.X && point.MappedPosition.Y == effective.Y && point.MappedPosition.Z == encoded.Z;
                // A dot counts as a duplicate when its provenance and position equal the previous
                // dot and the current wire state. It also counts when CanBypassNativeJump proves
                // the skip, ignoring the zero-jump value for non-start dots whenever that option
                // is set. A duplicate emits no jump unless it starts a new curve.
                var duplicate = _options.NativeCalibrationZeroJumpBypass is null && _lastNativeDotPoint is { } previousProvenance &&
                    SameNativePoint(previousProvenance.SourcePosition, point.SourcePosition) && SameNativePoint(previousProvenance.MappedPosition, point.MappedPosition) &&
                    SameNativePoint(previousProvenance.CommandPositionMm, point.CommandPositionMm) && SameNativePoint(_lastNativeDotTransformed, effective) &&
                    SameNativePoint(_currentSource, effective) && SameNativeWire(_currentEncoded, encoded);
                duplicate |= CanBypassNativeJump(effective, encoded, point, ignoreZeroJumpSetting: !curveStart && _options.NativeCalibrationZeroJumpBypass is not null);
                if (newCurve || !duplicate)
                    EmitMove(CC3DOpcode.ListJump3DAbsoluteReal, effective, jumpSpeed, false, groupId, trackId, passId, pointId, pen,
                        false, false, newCurve && _document.NativeCalibrationInitialJumpStationary ? 1L : null);
                _lastNativeDotPoint = point; _lastNativeDotTransformed = effective;
            }
        }

        /// <summary>
        /// Exact coordinate equality without tolerance.
        /// </summary>
        private static bool SameNativePoint(Pnt left, Pnt right) => left.X == right.X && left.Y == right.Y && left.Z == right.Z;
        private static bool SameNativeWire(CC3DEncodedPosition left, CC3DEncodedPosition right) => left.X == right.X && left.Y == right.Y && left.Z == right.Z;
        /// <summary>
        /// Mapped point used for the field checks: the planar evaluator or the source XY, and the
        /// focus evaluator or the encoded Z.
        /// </summary>
        private Pnt NativeMappedPoint(Pnt source, CC3DEncodedPosition encoded)
        {
            var output = _options.EvaluatePlanarPositionMm?.Invoke(source) ?? (source.X, source.Y);
            var z = _options.EvaluateFocusSignal?.Invoke(source) ?? encoded.Z;
            return new Pnt(output.Item1, output.Item2, z);
        }
        /// <summary>
        /// A native jump may be skipped only when the zero-jump option is on, or deliberately
        /// ignored, and the wire position would not change. The proof's mapped point, the previous
        /// dot, and both the target and current mapped points must lie in the native field. Without
        /// a proof, both evaluators must exist.
        /// </summary>
        private bool CanBypassNativeJump(Pnt target, CC3DEncodedPosition encoded, CC3DNativeCalibrationDotPoint? proof = null, bool ignoreZeroJumpSetting = false)
        {
            // Native marks continue after Jump; only exact same-wire states may skip it.
            if (_options.NativeCalibrationZeroJumpBypass != true && !ignoreZeroJumpSetting || !SameNativeWire(_currentEncoded, encoded)) return false;
            if (proof is { } point)
            {
                if (!IsNativeFieldPoint(point.MappedPosition)) return false;
            }
            else if (_options.EvaluatePlanarPositionMm is null || _options.EvaluateFocusSignal is null) return false;
            if (_lastNativeDotPoint is { } previous && !IsNativeFieldPoint(previous.MappedPosition)) return false;
            return IsNativeFieldPoint(NativeMappedPoint(target, encoded)) && IsNativeFieldPoint(NativeMappedPoint(_currentSource, _currentEncoded), true);
        }
        private bool IsNativeFieldPoint(Pnt p, bool current = false)
        {
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)) return false;
            // The current position may sit slightly below the symmetric half field: at 100 mm the
            // bound is -32768 × 100 / 65535 ≈ -50.00076 mm instead of -50. Z must fit Int16.
            var minimum = current ? -32768.0 * _options.FieldSizeMm / 65535.0 : -_options.FieldSizeMm / 2.0;
            var maximum = _options.FieldSizeMm / 2.0;
            return p.X >= minimum && p.Y >= minimum && p.X <= maximum && p.Y <= maximum &&
                p.Z >= short.MinValue && p.Z <= short.MaxValue;
        }
        /// <summary>
        /// Checks that a curve has constant focus before emitting anything. Every point's mapped S
        /// and encoded Z must equal the first point's, and its command provenance must match the
        /// raw point. Rows are hashed, a focus event is logged, and the focus prelude runs for
        /// every curve except the first. Returns the provenance array, or null when there is no
        /// dot-point callback or no curve focus.
        /// </summary>
        private CC3DNativeCalibrationDotPoint[]? PrepareNativeCurveFocus(LaserTrack track, int group, int trackIndex, int pass, int? pen)
        {
            if (_options.NativeCalibrationCurveFocus is not { } settings) return null;
            var firstTarget = TransformSource(track.Points[0]); RequireFinite(firstTarget);
            var startS = _options.EncodePosition!(firstTarget).Z;
            double? constantMappedS = null;
            var points = _options.NativeCalibrationDotPoint is null ? null : new CC3DNativeCalibrationDotPoint[track.Points.Count];
            for (var i = 0; i < track.Points.Count; i++)
            {
                var provenance = track.Points[i]; var transformed = TransformSource(provenance); RequireFinite(transformed);
                var mappedS = _options.EvaluateFocusSignal?.Invoke(transformed) ?? transformed.Z;
                var mapped3d = _options.EvaluatePlanarPositionMm?.Invoke(transformed) ?? (transformed.X, transformed.Y);
                var mapped = new Pnt(mapped3d.Item1, mapped3d.Item2, mappedS);
                RequireFinite(mapped);
                var dot = points is null ? new CC3DNativeCalibrationDotPoint(provenance, provenance, mapped) : _options.NativeCalibrationDotPoint!(group, trackIndex, i);
                RequireFinite(dot.CommandPositionMm); RequireFinite(dot.SourcePosition); RequireFinite(dot.MappedPosition);
                if (!SameNativePoint(dot.CommandPositionMm, provenance))
                    throw new InvalidDataException("Native curve provenance differs from the accepted track position.");
                if (points is not null) { points[i] = dot; mappedS = dot.MappedPosition.Z; }
                if (i == 0) constantMappedS = mappedS;
                if (mappedS != constantMappedS || _options.EncodePosition!(transformed).Z != startS)
                    throw new InvalidDataException("Native calibration focus changes require separate constant-focus curves.");
                RecordNativeDotSource(dot, group, trackIndex, pass, i);
            }
            var firstCurve = _nativeDotCurveCount++ == 0;
            _document.NativeCalibrationCurveFocusEvents!.Add(new(group, trackIndex, pass, startS));
            if (!firstCurve) EmitNativeCurveFocus(startS, firstTarget.Z, settings, group, trackIndex, pass, pen, -2);
            _previousNativeCurveFocusS = startS;
            return points;
        }

        /// <summary>
        /// Splits the interval into 65,000 us chunks of 6,500 ticks plus a remainder rounded up:
        /// 70,005 us gives one chunk and 501 ticks. A zero remainder still emits a zero-tick
        /// record, so 130,000 us gives two chunks and one zero record, matching the record count
        /// CompileSpots budgets.
        /// </summary>
        private void EmitNativeDotInterval(long microseconds, int group, int track, int pass, int? pen)
        {
            for (; microseconds >= 65_000; microseconds -= 65_000)
                EmitDelayTicks(6_500, group, track, pass, pen, "Native per-point pulse interval: 65000us chunk");
            var ticks = (microseconds + 9) / 10;
            // A zero remainder is still encoded as an explicit zero-tick delay record.
            if (ticks > 0)
                EmitDelayTicks(ticks, group, track, pass, pen, "Native per-point pulse interval");
            else
            {
                EmitList(CC3DOpcode.ListLongDelay, new CC3DPayloadWriter().U16(0).ToArray(),
                    "native_calibration_dot_interval", "Native per-point pulse interval: 0 x 10us", group, track, pass, null, pen,
                    value => { value.DelayTicks10Us = 0; value.XDac = _currentEncoded.X; value.YDac = _currentEncoded.Y; value.ZDac = _currentEncoded.Z; value.SourceXMm = _currentSource.X; value.SourceYMm = _currentSource.Y; value.SourceZMm = _currentSource.Z; value.StartTimeUs = value.EndTimeUs = _elapsedUs; });
                _document.Summary.DelayCommandCount++;
            }
        }

        /// <summary>
        /// Each provenance row is 88 bytes: group, track, pass and point as Int32 (16 bytes), then
        /// the command, source and mapped points as three doubles each (3 × 24 bytes). Curve starts
        /// use point -1; the dark return uses -1, -1, -1 and -3.
        /// </summary>
        private void RecordNativeDotSource(CC3DNativeCalibrationDotPoint point, int group, int track, int pass, int index)
        {
            // Fixed 88-byte row: four little-endian indices followed by three XYZ double triples.
            Span<byte> data = stackalloc byte[88];
            BinaryPrimitives.WriteInt32LittleEndian(data, group);
            BinaryPrimitives.WriteInt32LittleEndian(data[4..], track);
            BinaryPrimitives.WriteInt32LittleEndian(data[8..], pass);
            BinaryPrimitives.WriteInt32LittleEndian(data[12..], index);
            WriteNativeDotPoint(data[16..], point.CommandPositionMm);
            WriteNativeDotPoint(data[40..], point.SourcePosition);
            WriteNativeDotPoint(data[64..], point.MappedPosition);
            _nativeDotSourceHash!.Write(data);
        }
        private static void WriteNativeDotPoint(Span<byte> data, Pnt point)
        {
            BinaryPrimitives.WriteInt64LittleEndian(data, BitConverter.DoubleToInt64Bits(point.X));
            BinaryPrimitives.WriteInt64LittleEndian(data[8..], BitConverter.DoubleToInt64Bits(point.Y));
            BinaryPrimitives.WriteInt64LittleEndian(data[16..], BitConverter.DoubleToInt64Bits(point.Z));
        }

        /// <summary>
        /// Emits the focus prelude that CC3DCalibrationFocusPrelude plans from the current wire
        /// state to targetS. It returns false only when the plan reports the unchanged focus as
        /// bypassed. Jump records keep XY, move the source Z in proportion to S and add their
        /// duration plus jump settling to the elapsed time. Delay records wait in place.
        /// </summary>
        private bool EmitNativeCurveFocus(short targetS, double targetSourceZ, CC3DCalibrationFocusSettings focus,
            int? group, int? track, int? pass, int? pen, int pointIndex = -2)
        {
            var start = _currentEncoded;
            // The shared rule is formed from that trusted pair; native still emits the safe zero-length prelude.
            var plan = CC3DCalibrationFocusPrelude.Build(start, targetS, focus.SpeedDacPerSecond, focus.DelayMicroseconds, false,
                _options.NativeCalibrationZeroJumpBypass ?? true,
                _options.MaxTotalListRecords - _totalListRecords, _previousNativeCurveFocusS);
            if (plan.SameFocusBypassed) return false;
            var previousTarget = _currentSource;
            var currentS = _currentEncoded.Z;
            foreach (var record in plan.Records)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();
                var frame = record.Frame;
                var start1 = _elapsedUs;
                if (record.Opcode == (byte)CC3DOpcode.ListJump3DAbsoluteReal)
                {
                    // Reads the record's S at frame offset 6 and interpolates the source Z from
                    // it. From S 100 to S 300, a record at 200 gives a ratio of 0.5 and a Z
                    // halfway along; the final record uses the exact target Z.
                    var encodedS = CC3DBigEndian.ReadInt16(frame.AsSpan(6));
                    var ratio = (double)(encodedS - currentS) / (targetS - currentS);
                    var source = new Pnt(previousTarget.X, previousTarget.Y,
                        encodedS == targetS ? targetSourceZ : previousTarget.Z + (targetSourceZ - previousTarget.Z) * ratio);
                    var encoded = _options.EncodePosition!(source);
                    // The re-encoded source must reproduce the planned S with unchanged XY;
                    // otherwise the prelude would not match the geometry, and the build fails.
                    if (encoded.X != _currentEncoded.X || encoded.Y != _currentEncoded.Y || encoded.Z != encodedS)
                        throw new InvalidDataException("The native focus normalization must retain command XY and encode the requested optical S.");
                    // Steps at offset 8 and duration at offset 12 are big-endian. The payload
                    // passed on skips the opcode and length bytes.
                    var steps = checked((int)CC3DBigEndian.ReadUInt32(frame.AsSpan(8)));
                    var duration = checked((int)CC3DBigEndian.ReadUInt32(frame.AsSpan(12)));
                    EmitList(CC3DOpcode.ListJump3DAbsoluteReal, frame.AsSpan(2).ToArray(),
                        "native_calibration_focus_jump", pointIndex == -3 ? "Native return optical S preparation" : "Native curve-start optical S preparation", group, track, pass, pointIndex, pen, value =>
                        {
                            value.LaserOn = false; value.XDac = encoded.X; value.YDac = encoded.Y; value.ZDac = encoded.Z;
                            value.BaseFocusDac = encoded.BaseFocusDac; value.FieldFocusDeltaDac = encoded.FieldFocusDeltaDac;
                            value.SourceXMm = source.X; value.SourceYMm = source.Y; value.SourceZMm = source.Z;
                            value.Steps = steps; value.TimeFieldUs = duration;
                            value.StartTimeUs = start1; value.EndTimeUs = checked(start1 + duration);
                        });
                    _document.Summary.JumpCommandCount++;
                    _document.Summary.TotalJumpDistanceMm += _currentSource.Distance(source);
                    _elapsedUs = checked(_elapsedUs + duration + _currentJumpDelayUs);
                    _currentSource = source; _currentEncoded = encoded;
                    RecordSourcePoint(source);
                }
                else
                {
                    var ticks = CC3DBigEndian.ReadUInt16(frame.AsSpan(2));
                    EmitList(CC3DOpcode.ListLongDelay,
                        frame.AsSpan(2).ToArray(), "native_calibration_focus_delay",
                        pointIndex == -3 ? "Native return focus settling" : "Native curve-start focus settling", group, track, pass, pointIndex, pen, value =>
                        {
                            value.DelayTicks10Us = ticks; value.XDac = _currentEncoded.X; value.YDac = _currentEncoded.Y;
                            value.ZDac = _currentEncoded.Z; value.SourceXMm = _currentSource.X; value.SourceYMm = _currentSource.Y;
                            value.SourceZMm = _currentSource.Z;
                            value.StartTimeUs = start1; value.EndTimeUs = checked(start1 + ticks * InterpolationTickUs);
                        });
                    _elapsedUs = checked(_elapsedUs + ticks * InterpolationTickUs);
                    _document.Summary.DelayCommandCount++;
                }
            }
            return true;
        }

        /// <summary>
        /// Lazily yields the points at each fraction along the straight source segment. The
        /// fractions list is read during enumeration, so it must not change until the sequence is
        /// consumed.
        /// </summary>
        private static IEnumerable<Pnt> GeneratedSamples(Pnt origin, Pnt target, List<double> fractions)
        { foreach (var t in fractions) yield return new Pnt(origin.X + (target.X - origin.X) * t, origin.Y + (target.Y - origin.Y) * t, origin.Z + (target.Z - origin.Z) * t); }

        /// <summary>
        /// Returns parameter values in (0, 1], ending at 1, at which a linear source move must be
        /// cut. The cuts keep the mapped path within the planar and focus chord tolerances and keep
        /// each source piece below the maximum length. Each of the requiredParts equal parts is
        /// refined by recursive halving; with requiredParts 2 and no splits the result is [0.5, 1].
        /// </summary>
        private List<double> SubdivideNonlinearMove(Pnt origin, Pnt target, int requiredParts)
        {
            // Keep interior samples and the exact target that receives the preceding record's settling delay.
            var tolerance = _options.MaxPlanarChordErrorMm;
            var maxLength = _options.MaxNonlinearSourceSegmentMm;
            var focusTolerance = _options.MaxFocusChordErrorDac;
            if (_options.EvaluateFocusSignal is not null &&
                (!double.IsFinite(focusTolerance) || focusTolerance <= 0))
                throw new InvalidDataException("Invalid CC3D focus subdivision tolerance.");
            if (!double.IsFinite(tolerance) || tolerance <= 0 ||
                !double.IsFinite(maxLength) || maxLength <= 0)
                throw new InvalidDataException("Invalid CC3D nonlinear subdivision tolerance.");
            var result = _subdivisionFractions;
            result.Clear();
            var sourceDistance = origin.Distance(target);
            for (var part = 0; part < requiredParts; part++)
            {
                var first = (double)part / requiredParts;
                var last = (double)(part + 1) / requiredParts;
                SplitHalf(first, last, EvaluatePoint(first), EvaluatePoint(last), 0);
            }
            return result;

            Pnt Interpolate(double t)
                => new(origin.X + (target.X - origin.X) * t, origin.Y + (target.Y - origin.Y) * t, origin.Z + (target.Z - origin.Z) * t);

            (double, double, double) EvaluatePoint(double t)
            {
                var point = Interpolate(t);
                var planar = _options.EvaluatePlanarPositionMm?.Invoke(point) ?? (point.X, point.Y);
                var focus = _options.EvaluateFocusSignal?.Invoke(point) ?? 0;
                if (!double.IsFinite(planar.Item1) || !double.IsFinite(planar.Item2) || !double.IsFinite(focus))
                    throw new InvalidDataException("Nonlinear CC3D geometry produced a non-finite coordinate.");
                return (planar.Item1, planar.Item2, focus);
            }

            // An interval splits when its source length exceeds the limit, or when its quarter
            // points deviate from the straight chord by more than the planar tolerance (compared
            // squared) or the focus tolerance. Depth is capped at 18, so each part yields at most
            // 2^18 pieces. Output is capped at 65,536 entries or the remaining record budget, and
            // an overrun is tagged for separate submission when the budget is the limit.
            void SplitHalf(double t0, double t1, (double, double, double) p0, (double, double, double) p1, int depth)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();
                var split = sourceDistance * (t1 - t0) > maxLength;
                for (var i = 1; i <= 3; i++)
                {
                    var ratio = i * .25;
                    var point = EvaluatePoint(t0 + (t1 - t0) * ratio);
                    var dx = point.Item1 - (p0.Item1 + (p1.Item1 - p0.Item1) * ratio);
                    var dy = point.Item2 - (p0.Item2 + (p1.Item2 - p0.Item2) * ratio);
                    split |= dx * dx + dy * dy > tolerance * tolerance;
                    if (_options.EvaluateFocusSignal is not null)
                        split |= Math.Abs(point.Item3 - (p0.Item3 + (p1.Item3 - p0.Item3) * ratio)) > focusTolerance;
                }
                if (split)
                {
                    if (depth >= 18)
                        throw new InvalidDataException("区域畸变在允许细分深度内无法收敛，请减小畸变参数。");
                    var middle = (t0 + t1) * .5;
                    var pointM = EvaluatePoint(middle);
                    SplitHalf(t0, middle, p0, pointM, depth + 1);
                    SplitHalf(middle, t1, pointM, p1, depth + 1);
                    return;
                }
                var remaining = RemainingListRecords;
                if (result.Count >= Math.Min(65_536, remaining))
                {
                    var error = new InvalidDataException("区域畸变细分超过当前 CC3D 轨迹容量。");
                    if (remaining < 65_536) throw RequiresSeparateSubmission(error, "record-budget");
                    throw error;
                }
                result.Add(t1); // Non-target nodes use the same zero compensation time and are linear within each interval.
            }
        }

        /// <summary>
        /// Milliseconds become 10 us ticks, so 5 ms is 500 ticks. Zero or negative delays emit
        /// nothing.
        /// </summary>
        private void EmitDelay(int delayMs, int groupIndex, int trackIndex, int? penNumber)
        {
            if (delayMs <= 0) return;
            EmitDelayTicks(checked(delayMs * 100L), groupIndex, trackIndex, null, penNumber, "Track delay");
        }

        /// <summary>
        /// Rounds to whole ticks away from zero: 15 us gives 2 ticks, while 4 us gives 0, which is
        /// reported as a warning and emits nothing.
        /// </summary>
        private void EmitDelayMicroseconds(double delayUs, int groupIndex, int? trackIndex, int? passIndex, int? penNumber, string source)
        {
            if (!double.IsFinite(delayUs) || delayUs < 0)
                throw new InvalidDataException($"CC3D {source} must be finite and non-negative.");
            var ticksRounded = Math.Round(delayUs / InterpolationTickUs, MidpointRounding.AwayFromZero);
            if (!double.IsFinite(ticksRounded) || ticksRounded > long.MaxValue)
                throw new InvalidDataException($"CC3D {source} is outside the 10us delay range.");
            var ticks = checked((long)ticksRounded);
            if (ticks == 0)
            {
                AddWarningOnce($"{source} was below one 10us firmware tick and quantized to zero.");
                return;
            }
            EmitDelayTicks(ticks, groupIndex, trackIndex, passIndex, penNumber, source);
        }

        /// <summary>
        /// Splits long delays into records of at most 65,535 ticks: 100,000 ticks become 65,535 and
        /// 34,465. Each record carries the current position and advances the elapsed time by its
        /// own ticks.
        /// </summary>
        private void EmitDelayTicks(long ticksRemaining, int groupIndex, int? trackIndex, int? passIndex, int? penNumber, string source)
        {
            while (ticksRemaining > 0)
            {
                var ticks = checked((ushort)Math.Min(ushort.MaxValue, ticksRemaining));
                var start = _elapsedUs;
                EmitList(CC3DOpcode.ListLongDelay,
                    new CC3DPayloadWriter().U16(ticks).ToArray(), "list_long_delay",
                    $"{source}: delay {ticks}x10us", groupIndex, trackIndex, passIndex, null, penNumber,
                    value =>
                    {
                        value.DelayTicks10Us = ticks;
                        value.SourceXMm = _currentSource.X;
                        value.SourceYMm = _currentSource.Y;
                        value.SourceZMm = _currentSource.Z;
                        value.XDac = _currentEncoded.X;
                        value.YDac = _currentEncoded.Y;
                        value.ZDac = _currentEncoded.Z;
                        value.BaseFocusDac = _currentEncoded.BaseFocusDac;
                        value.FieldFocusDeltaDac = _currentEncoded.FieldFocusDeltaDac;
                        value.StartTimeUs = start;
                        value.EndTimeUs = checked(start + ticks * InterpolationTickUs);
                    });
                _elapsedUs = checked(_elapsedUs + ticks * InterpolationTickUs);
                ticksRemaining -= ticks;
                _document.Summary.DelayCommandCount++;
            }
        }

        /// <summary>
        /// True only with a fiber signal configuration and a Fiber or MOPA laser; all
        /// fiber-specific emission depends on it.
        /// </summary>
        private bool UsesFiberSignal => _options.FiberSignal is not null &&
            _options.LaserType is TELVIBEX.Core.Laser.LaserPhysicalType.Fiber or TELVIBEX.Core.Laser.LaserPhysicalType.Mopa;

        /// <summary>Emit SOLROVIA V3 IO Extra psfpGet0 (off, off, plateau). No CC3D 0x02 fields provide this authority.</summary>
        private void EmitFiberSignalConfiguration()
        {
            // Takes the latch from the configuration when the configured value is finite and
            // non-negative, otherwise uses one microsecond, and writes it as the third field after
            // two zeros.
            if (!UsesFiberSignal) return;
            var latch = _options.FiberSignal!.PowerLatchMicroseconds;
            var effectiveLatch = checked((uint)(double.IsFinite(latch) && latch >= 0
                ? _options.FiberSignal.LatchMicroseconds()
                : 1));
            EmitControl(CC3DOpcode.LaserSetTimingExtra,
                new CC3DPayloadWriter().U32(0).U32(0).U32(effectiveLatch).ToArray(),
                "laser_set_timing_extra",
                $"Fiber PLATCH requested={latch:R}us effective={effectiveLatch}us; no additional laser delays");
        }

        /// <summary>Power writes execute immediately, so hold a Fiber request until its 0x31 Mark Spot is known.</summary>
        private void ScheduleGroupPower(TELVIBEXPenGroup group, int groupIndex)
        {
            // Non-fiber lasers write power immediately. Fiber power waits in _pendingFiberPower
            // for PrepareFiberMark.
            if (!UsesFiberSignal)
            {
                EmitPower(group, groupIndex);
                return;
            }
            _pendingFiberPower = group;
            _pendingFiberPowerGroup = groupIndex;
        }

        /// <summary>Fiber PRR starts issuing pulses only with the first marking record of a stable sequence. MO on is emitted before that record to account for the hardware delay.</summary>
        private void PrepareFiberMark()
        {
            // At the first mark of a sequence, switches MO on and waits the configured settling
            // time before the held power write. Later pending power writes are emitted without a
            // new MO record.
            if (!UsesFiberSignal || _pendingFiberPower is null) return;
            var group = _pendingFiberPower;
            var groupIndex = _pendingFiberPowerGroup;
            ValidatePower(group, groupIndex);
            if (!_fiberSignalStarted)
            {
                var moSettling = _options.FiberSignal!.DelayTicks10Us();
                _options.FiberSignal.LatchMicroseconds();
                EmitFiberMo(true, groupIndex, group.SourcePenNumber);
                if (moSettling > 0) EmitDelayTicks(moSettling, groupIndex, null, null, group.SourcePenNumber, "Fiber MO settling");
                _fiberSignalStarted = true;
            }
            EmitPower(group, groupIndex);
            _pendingFiberPower = null;
        }

        private void EndFiberSignalSequence()
        {
            // Switching MO off resets the flag, so the next mark starts a new sequence with its
            // own MO on and settling.
            if (_fiberSignalStarted) EmitFiberMo(false, null, null);
            _fiberSignalStarted = false;
        }

        /// <summary>
        /// Pre-scans every track's polygon delay and stores each request by instance, even for
        /// tracks that will be skipped. Only non-control, unsuppressed tracks with points outside
        /// repeat-zero stages decide the uniform value. An invalid request, or any two that round
        /// differently, makes the set mixed (null). With no qualifying track the uniform value is
        /// zero.
        /// </summary>
        private void CapturePolygonDelaySettings(
            IReadOnlyList<TELVIBEXPenGroup> groups)
        {
            ushort? uniform = null;
            var mixed = false;
            foreach (var group in groups)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();
                if (group?.Tracks is not { } tracks) continue;
                foreach (var track in tracks)
                {
                    if (track is null) continue;
                    if (!_polygonRequests.TryGetValue(track, out var requested))
                    {
                        requested = track.PolyDelay;
                        _polygonRequests.Add(track, requested);
                    }
                    if (IsStageControl(track) || TELVIBEX.Core.Laser.ObjectMarkingParticipation.IsSuppressed(track) ||
                        group.EngravingStage?.RepeatCount == 0 || track.Points?.Count is null or 0)
                        continue;
                    if (!double.IsFinite(requested) || requested is < 0 or > ushort.MaxValue)
                    { mixed = true; continue; }
                    // Rounding is away from zero, so 12.4 and 12.6 differ (12 versus 13) and make
                    // the set mixed.
                    var effective = checked((ushort)Math.Round(requested, MidpointRounding.AwayFromZero));
                    if (uniform is { } seen && seen != effective) mixed = true;
                    uniform ??= effective;
                }
            }
            _document.UniformPolygonDelayMicroseconds =
                mixed ? null : uniform.GetValueOrDefault();
        }

        private void SelectPolygonTrack(
            TELVIBEXPenGroup group,
            LaserTrack track,
            int groupIndex)
        {
            // Fails when this track instance was not present during the pre-scan. The group is
            // remembered so its power can be rescheduled after a delay change.
            if (!_polygonRequests.TryGetValue(
                track,
                out _requestedPolygonDelay))
                throw new InvalidDataException(
                    "The trajectory changed after its " +
                    "Polygon settings were captured.");
            _polygonGroup = group;
            _polygonGroupIndex = groupIndex;
        }

        /// <summary>
        /// Runs before every mark. The requested delay is rounded and range-checked, so 12.5
        /// becomes 13 with a warning. If the delay differs from that of earlier marks, the job
        /// becomes mixed and the fiber sequence ends. For fiber lasers the group's power is then
        /// rescheduled, so the next mark reopens MO before firing.
        /// </summary>
        private void PreparePolygonMark()
        {
            var requested = _requestedPolygonDelay;
            var delay = checked((ushort)U16Duration(
                requested,
                "polygon delay"));
            if (delay != requested)
                AddWarningOnce(
                    $"Polygon delay " +
                    $"requested={requested:R}us; " +
                    $"effective USB value={delay}us.");
            var changed =
                _hasPolygonMark &&
                _activePolygonDelay != delay;
            if (changed)
            {
                _mixedPolygonDelay = true;
                EndFiberSignalSequence();
            }
            // The stream is told the delay before every mark, whether or not it changed.
            _stream?.ChangePolygonDelay(delay);
            if (changed && UsesFiberSignal)
                ScheduleGroupPower(
                    _polygonGroup!,
                    _polygonGroupIndex);
            _activePolygonDelay = delay;
            _hasPolygonMark = true;
        }

        /// <summary>
        /// Switches fiber MO with a list IO record whose fields are 6 and then 1 or 0.
        /// </summary>
        private void EmitFiberMo(bool enabled, int? groupIndex, int? penNumber)
            => EmitList(CC3DOpcode.ListIo,
                new CC3DPayloadWriter().I16(6).I16(enabled ? (short)1 : (short)0).ToArray(),
                "list_io_fiber_mo", enabled ? "Fiber MO on" : "Fiber MO off", groupIndex, null, null, null, penNumber);

        /// <summary>
        /// Only 0 to 100 percent is accepted; NaN and infinities fail as well.
        /// </summary>
        private static void ValidatePower(TELVIBEXPenGroup group, int groupIndex)
        {
            // Do not round an impossible 300.4% request down to TELVIBEX's measured 100.4% ceiling.
            if (!double.IsFinite(group.PowerPercent) || group.PowerPercent is < 0 or > 100.0)
                throw new InvalidDataException($"Pen group {groupIndex + 1} has an invalid power percentage.");
        }

        /// <summary>
        /// Scales the percentage to 0..1023, rounding away from zero: 50% gives 511.5 → 512. For
        /// fiber lasers the latch time plus 2 us is added to the elapsed time before the record, so
        /// the record's start and end times span that wait.
        /// </summary>
        private void EmitPower(TELVIBEXPenGroup group, int groupIndex)
        {
            ValidatePower(group, groupIndex);
            var dac = checked((ushort)Math.Round(group.PowerPercent * 1023.0 / 100.0, MidpointRounding.AwayFromZero));
            var start = _elapsedUs;
            // A preceding Fiber 0x2B DelayAlgS is marking-sequence timing, not a separate IO delay.
            if (UsesFiberSignal) _elapsedUs = checked(_elapsedUs + (long)_options.FiberSignal!.LatchMicroseconds() + 2);
            EmitList(CC3DOpcode.ListWriteDa,
                new CC3DPayloadWriter().U16(1).U16(dac).ToArray(), "list_write_da",
                $"Laser power channel=1 DAC={dac} ({group.PowerPercent:0.###}%)", groupIndex, null, null, null, group.SourcePenNumber,
                value =>
                {
                    value.PowerDac = dac;
                    value.PowerPercent = group.PowerPercent;
                    value.StartTimeUs = start;
                    value.EndTimeUs = _elapsedUs;
                });
        }

        /// <summary>
        /// Builds the 0x08 period and pulse width for a group. The period is 1,000,000 / frequency
        /// rounded to whole microseconds: 30 kHz gives 33.33 → 33 us, reported as about 30,303 Hz.
        /// UV power-duty derives the pulse from power, CW uses the full period, and pulsed mode
        /// uses the rounded requested width, which must be shorter than the period.
        /// </summary>
        private void EmitStandbyTiming(TELVIBEXPenGroup group, int groupIndex)
        {
            if (!double.IsFinite(group.FrequencyHz) || group.FrequencyHz <= 0)
                throw new InvalidDataException($"Pen group {groupIndex + 1} requires a finite positive laser frequency for CC3D 0x08.");
            var periodRounded = Math.Round(1_000_000.0 / group.FrequencyHz, MidpointRounding.AwayFromZero);
            if (!double.IsFinite(periodRounded) || periodRounded < 1 || periodRounded > uint.MaxValue)
                throw new InvalidDataException($"Pen group {groupIndex + 1} laser frequency is outside the CC3D whole-microsecond period range.");
            var period = checked((uint)periodRounded);
            var isUv = _options.LaserType == TELVIBEX.Core.Laser.LaserPhysicalType.Uv;
            var uvPowerDuty = isUv && _options.UvTimingMode == CC3DUvTimingMode.LegacyPowerDuty;
            // In the independent UV modes a group's CW flag must match the job's mode. A mismatch
            // is tagged so the caller can split pulsed and CW groups into separate submissions.
            if (isUv && !uvPowerDuty &&
                group.ContinuousWave.GetValueOrDefault() != (_options.UvTimingMode == CC3DUvTimingMode.IndependentCw))
                throw RequiresSeparateSubmission(
                    new InvalidDataException("UV 脉冲和 CW 不能混在同一次任务中，请分开执行。"),
                    "uv-mode");
            var requestedContinuousWave = group.ContinuousWave == true;
            var fiberOrMopa = _options.LaserType is TELVIBEX.Core.Laser.LaserPhysicalType.Fiber or TELVIBEX.Core.Laser.LaserPhysicalType.Mopa;
            var continuousWave = requestedContinuousWave || fiberOrMopa && _options.FiberPrrContinuous;
            // For pulsed Fiber (not MOPA) output, a group's PRR pulse width wins. Other Fiber and
            // MOPA cases use the option value, then the group value, and other lasers use the
            // group value.
            var mopaPrrPulseWidth = _options.LaserType == TELVIBEX.Core.Laser.LaserPhysicalType.Fiber && !continuousWave
                ? group.MopaPrrPulseWidthUs
                : null;
            double? requestedPulseWidth = !fiberOrMopa
                ? group.PulseWidthUs
                : mopaPrrPulseWidth is { } mopaPulse ? mopaPulse : _options.FiberPrrPulseWidthUs ?? group.PulseWidthUs;

            uint pulse;
            if (uvPowerDuty)
            {
                if (!double.IsFinite(group.PowerPercent) || group.PowerPercent is < 0 or > 100)
                    throw new InvalidDataException($"Pen group {groupIndex + 1} has an invalid UV power percentage.");
                // In UV power-duty mode, 100% power gives W = 1023 and CW with the pulse equal to
                // the period. Otherwise pulse = round(period × W / 1024), clamped to 1..period-1:
                // at period 50 and 50% power, W = 512 and the pulse is 25. A CW request below 100%
                // power fails, and a period under 2 leaves no room for a pulse.
                var wPayload = checked((ushort)Math.Round(group.PowerPercent * 1023.0 / 100.0, MidpointRounding.AwayFromZero));
                var unitySourceCw = wPayload == 1023;
                // Power-100% identifies the supported UV CW configuration. A smaller
                // known percentage is a scaled 0..1023 duty request, while W=0 remains
                // PULSE and therefore still needs a valid period and pulse-on width.
                if (requestedContinuousWave && !unitySourceCw)
                    throw new InvalidDataException($"Pen group {groupIndex + 1} requests UV CW at {group.PowerPercent:0.###}% power, " +
                        "but channel-2 UV W9 duty is controlled by power. Independent CW with reduced power cannot be represented by the current FPGA contract; use 100% power or disable CW.");
                if (!unitySourceCw && period < 2)
                    throw new InvalidDataException($"Pen group {groupIndex + 1} UV frequency is too high for the whole-microsecond " +
                        "CC3D power-duty timing description.");
                continuousWave = unitySourceCw;
                pulse = unitySourceCw
                    ? period
                    : checked((uint)Math.Clamp(
                        Math.Round(period * (double)wPayload / 1024.0, MidpointRounding.AwayFromZero), 1, Math.Max(1, period - 1.0)));
                AddWarningOnce("CC3D UV TIMING CONTRACT: W9 period is controlled by frequency and W9 duty is controlled by power; " +
                    "the pen pulse-width field does not independently control channel-2 UV output.");
            }
            else if (continuousWave)
            {
                pulse = period;
            }
            else
            {
                if (requestedPulseWidth is not { } requested || !double.IsFinite(requested) || requested <= 0)
                    throw new InvalidDataException($"Pen group {groupIndex + 1} requires an explicit positive pulse width or an explicit supported CW request for CC3D 0x08.");
                var pulseRounded = Math.Round(requested, MidpointRounding.AwayFromZero);
                if (!double.IsFinite(pulseRounded) || pulseRounded < 1 || pulseRounded > uint.MaxValue)
                    throw new InvalidDataException($"Pen group {groupIndex + 1} pulse width is outside the CC3D whole-microsecond range.");
                pulse = checked((uint)pulseRounded);
                if (pulse >= period)
                    throw new InvalidDataException($"Pen group {groupIndex + 1} pulsed width must be shorter than its quantized CC3D period. " +
                        "Continuous output is accepted only through an explicit supported CW source setting.");
            }
            // Applies in every mode, including CW, where the pulse equals the period, so any CW
            // period above 1310 us fails here.
            if (pulse > MaxStandbyPulseWidthUs)
                throw new InvalidDataException($"Pen group {groupIndex + 1} pulse width would be clamped by the CC3D 0xFFFF 20ns-tick firmware limit.");
            var effectiveFrequency = 1_000_000.0 / period;
            if (Math.Abs(effectiveFrequency - group.FrequencyHz) > 1e-9)
                AddWarningOnce($"CC3D 0x08 frequency {group.FrequencyHz.ToString("R", CultureInfo.InvariantCulture)} Hz " +
                    $"was quantized to period={period}us ({effectiveFrequency.ToString("R", CultureInfo.InvariantCulture)} Hz).");
            if (!uvPowerDuty && !continuousWave && Math.Abs(pulse - requestedPulseWidth!.Value) > 1e-9)
                AddWarningOnce($"CC3D 0x08 pulse width {requestedPulseWidth.Value.ToString("R", CultureInfo.InvariantCulture)}us " +
                    $"was quantized to {pulse}us.");
            // The payload is the period followed by the pulse as unsigned 32-bit values. The
            // statement also records the requested frequency and width next to the encoded ones,
            // and the validator compares the encoded ones with the frame.
            EmitList(CC3DOpcode.ListSetStandbyTiming,
                new CC3DPayloadWriter().U32(period).U32(pulse).ToArray(),
                "list_append_standby_timing",
                continuousWave
                    ? $"Laser standby timing period={period}us pulse={pulse}us CW"
                    : $"Laser standby timing period={period}us pulse={pulse}us",
                groupIndex, null, null, null, group.SourcePenNumber,
                value =>
                {
                    value.RequestedFrequencyHz = group.FrequencyHz;
                    value.StandbyPeriodUs = period;
                    value.RequestedPulseWidthUs = requestedPulseWidth;
                    value.StandbyPulseWidthUs = pulse;
                    value.ContinuousWave = continuousWave;
                });
        }

        /// <summary>
        /// Laser and scanner delays are global, so every included track must resolve to the same
        /// four values; otherwise the job is tagged for separate submission. Delay-only tracks and
        /// repeat-zero stages are ignored, and so are stage controls and suppressed tracks in
        /// staged jobs. Without any included track, no timing records are written.
        /// </summary>
        private void EmitGlobalTiming(IReadOnlyList<TELVIBEXPenGroup> groups)
        {
            (int OnMicroseconds, int OffMicroseconds, int JumpMicroseconds, int MarkMicroseconds)? timing = null;
            var clampedLaserOnDelays = new HashSet<(int? PenNumber, double RequestedMicroseconds)>();
            for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                var group = groups[groupIndex];
                if (group?.Tracks is null || group.EngravingStage?.RepeatCount == 0) continue;
                foreach (var track in group.Tracks)
                {
                    if (track is null || track.IsDelayOnly) continue;
                    if ((group.EngravingStage is not null || _options.EngravingStageIteration is not null) &&
                        (IsStageControl(track) || TELVIBEX.Core.Laser.ObjectMarkingParticipation.IsSuppressed(track))) continue;
                    var item = ResolveGlobalTiming(group, track, clampedLaserOnDelays);
                    if (timing is null) timing = item;
                    else if (timing.Value.OnMicroseconds != item.OnMicroseconds ||
                        timing.Value.OffMicroseconds != item.OffMicroseconds ||
                        timing.Value.JumpMicroseconds != item.JumpMicroseconds ||
                        timing.Value.MarkMicroseconds != item.MarkMicroseconds)
                        throw RequiresSeparateSubmission(
                            new NotSupportedException(
                                "CC3D 0x02/0x03 timing is global for the submitted list. This job contains different per-pen/per-track laser or scanner delays, so compiling it as one list would make the last setting overwrite every earlier track."),
                            "global-timing");
                }
            }
            if (timing is null) return;

            // Only the elapsed-time estimate uses whole ticks: a 125 us jump delay counts as 120
            // us and triggers a warning, while the wire record keeps 125.
            _currentJumpDelayUs = timing.Value.JumpMicroseconds / InterpolationTickUs * InterpolationTickUs;
            _currentMarkDelayUs = timing.Value.MarkMicroseconds / InterpolationTickUs * InterpolationTickUs;
            if (_currentJumpDelayUs != timing.Value.JumpMicroseconds || _currentMarkDelayUs != timing.Value.MarkMicroseconds)
                AddWarningOnce("CC3D 0x03 scanner delays are executed in 10us ticks; sub-tick remainders were truncated to match firmware timing.");

            // Laser delays are written as signed 32-bit values; laser-on was either clamped to
            // zero or checked to be non-negative.
            EmitControl(CC3DOpcode.LaserSetDelays,
                new CC3DPayloadWriter()
                    .I32(timing.Value.OnMicroseconds)
                    .I32(timing.Value.OffMicroseconds).ToArray(),
                "laser_set_delays", $"Global laser delays on={timing.Value.OnMicroseconds}us off={timing.Value.OffMicroseconds}us");
            // Both casts are exact: the jump value passed U16Duration and the mark value is always
            // 0.
            EmitControl(CC3DOpcode.GalvoSetScannerDelays,
                new CC3DPayloadWriter()
                    .U16((ushort)timing.Value.JumpMicroseconds)
                    .U16((ushort)timing.Value.MarkMicroseconds).ToArray(),
                "galvo_set_scanner_delays",
                $"Global scanner delays jump={timing.Value.JumpMicroseconds}us mark={timing.Value.MarkMicroseconds}us");
        }

        /// <summary>
        /// Laser-on comes from the group or else the track, minus any positive lag: 50 us with an
        /// 80 us lag gives -30 us, which is clamped to 0 with one warning per pen and value.
        /// Laser-off must be a non-negative Int32. The jump delay, from the group base or else the
        /// track, must fit 16 bits, and the mark delay is always 0.
        /// </summary>
        private (int OnMicroseconds, int OffMicroseconds, int JumpMicroseconds, int MarkMicroseconds) ResolveGlobalTiming(
            TELVIBEXPenGroup group, LaserTrack track, HashSet<(int? PenNumber, double RequestedMicroseconds)> clampedLaserOnDelays)
        {
            // One public ON/L sample per pen; an absent off value is zero. Do not add a
            // group/track LaserOffDelay here: its V3 shape reader does not load that private slot.
            var laserOnUs = group.LaserOnDelayUs ?? track.LaserOnDelay;
            // A positive lag shifts laser-on earlier by the same amount.
            if (group.LaserOnLagUs > 0)
                laserOnUs -= group.LaserOnLagUs!.Value;
            if (!double.IsFinite(laserOnUs) || laserOnUs is < int.MinValue or > int.MaxValue)
                throw new InvalidDataException("CC3D laser-on delay is outside the finite Int32 range.");
            int laserOn;
            if (laserOnUs < 0)
            {
                laserOn = 0;
                var penNumber = ResolvePenNumber(group, track);
                if (clampedLaserOnDelays.Add((penNumber, laserOnUs)))
                    AddWarningOnce(FormattableString.Invariant($"CC3D 0x02 laser-on delay: pen={penNumber}, requested={laserOnUs:R}us, effective=0us (firmware negative-delay clamp; no early laser-on)."));
            }
            else laserOn = NonNegativeIntStrict(laserOnUs, "laser-on delay");
            return (
                laserOn,
                NonNegativeIntStrict(track.LaserOffDelay, "laser-off delay"),
                U16Duration(group.JumpBaseUs ?? track.JumpDelay, "jump delay"),
                0); // PrevDelay/mark_base are not distinct global wire values in the audited set.
        }

        /// <summary>
        /// Control records carry no list number and do not touch the list budget or the segment
        /// counters.
        /// </summary>
        private void EmitControl(CC3DOpcode opcode, byte[] payload, string mnemonic, string semantic)
            => EmitRaw(opcode, payload, mnemonic, semantic, null, null, null, null, null, null);

        private void EmitList(CC3DOpcode opcode, ReadOnlySpan<byte> payload, string mnemonic, string semantic,
            int? groupIndex, int? trackIndex, int? passIndex, int? pointIndex, int? penNumber,
            Action<CC3DProtocolStatement>? enrich = null, NumberFormatInfo? movementFormat = null)
        {
            // Capacity is checked before the record exists and the counters rise only after it is
            // published, so a failed check emits nothing.
            EnsureListCapacity();
            EmitRaw(opcode, payload, mnemonic, semantic, _listNumber, groupIndex, trackIndex, passIndex, pointIndex, penNumber, enrich, movementFormat);
            _listRecordsInCurrentSegment++; _totalListRecords++;
        }

        /// <summary>
        /// Streaming fails only when the Int32 counter is exhausted; materialized builds fail at
        /// MaxTotalListRecords with a record-budget tag. When the segment already holds 10,000
        /// records, the next one opens a new segment, so record 10,001 starts segment 2.
        /// </summary>
        private void EnsureListCapacity()
        {
            _options.CancellationToken.ThrowIfCancellationRequested();
            if (_stream is not null && RemainingListRecords == 0)
                throw new InvalidDataException("CC3D incremental record count exceeds the summary counter range.");
            if (_stream is null && _totalListRecords >= _options.MaxTotalListRecords)
                throw RequiresSeparateSubmission(
                    new InvalidDataException($"CC3D materialized trace exceeds the x86 host budget of {_options.MaxTotalListRecords:N0} records."),
                    "record-budget");
            if (_listRecordsInCurrentSegment == 10000)
            { _listRecordsInCurrentSegment = 0; _listSegmentCount++; }
        }

        private void EmitRaw(CC3DOpcode opcode, ReadOnlySpan<byte> payload, string mnemonic, string semantic,
            ushort? listNumber, int? groupIndex, int? trackIndex, int? passIndex, int? pointIndex, int? penNumber,
            Action<CC3DProtocolStatement>? enrich = null, NumberFormatInfo? movementFormat = null)
        {
            var statement = CreateRawStatement(opcode, payload, mnemonic, semantic, listNumber, groupIndex,
                trackIndex, passIndex, pointIndex, penNumber, movementFormat);
            // Enrichment runs before publishing, so the stream and the document both see the final
            // field values.
            enrich?.Invoke(statement);
            PublishStatement(statement);
        }

        private CC3DProtocolStatement CreateRawStatement(CC3DOpcode opcode, ReadOnlySpan<byte> payload, string mnemonic, string semantic,
            ushort? listNumber, int? groupIndex, int? trackIndex, int? passIndex, int? pointIndex, int? penNumber,
            NumberFormatInfo? movementFormat)
        {
            // Sequence is the number of statements the document holds at this moment. Spot and 3D
            // mark records are stamped with the active polygon delay. Start and end times begin at
            // the current elapsed time, and enrichment may replace them.
            var statement = new CC3DProtocolStatement(opcode, payload, semantic, movementFormat)
            {
                Sequence = _document.Statements.Count,
                Mnemonic = mnemonic,
                ListNumber = listNumber,
                GroupIndex = groupIndex,
                TrackIndex = trackIndex,
                PassIndex = passIndex,
                PointIndex = pointIndex,
                PenNumber = penNumber,
                PolygonDelayMicroseconds = opcode is CC3DOpcode.ListMarkSpot or CC3DOpcode.ListMark3DAbsoluteReal
                    ? _activePolygonDelay : null,
                StartTimeUs = _elapsedUs,
                EndTimeUs = _elapsedUs
            };
            if (opcode == CC3DOpcode.GalvoSetControlMode)
            {
                statement.ResponsePolicy = "STANDARD_EP6_REQUIRED";
                statement.ExpectedResponseShape = "A4 04 [mode:i16]";
            }
            return statement;
        }

        /// <summary>
        /// Streaming sends every record to the stream. The document keeps records only in
        /// materialized mode or before the header is published.
        /// </summary>
        private void PublishStatement(CC3DProtocolStatement statement)
        {
            _stream?.Add(statement);
            if (_stream is null || !_streamHeaderPublished) _document.Statements.Add(statement);
        }

        /// <summary>
        /// Converts mm/s to DAC units per 10 us tick over a 65,535-unit field: at 100 mm, 2000 mm/s
        /// gives 13.107 → 13 and 5000 mm/s gives 32.77 → 33. Results below one become one, and
        /// anything above Int16 throws.
        /// </summary>
        private int SpeedToDacPerTick(double speedMmPerS)
        {
            if (!double.IsFinite(speedMmPerS) || speedMmPerS <= 0)
                throw new InvalidDataException("CC3D speed must be finite and positive.");
            // Scale mm/s over the 65535 LSB field into DAC LSB per 10 µs speed tick.
            var dacPerTick = speedMmPerS * 65_535.0 / _options.FieldSizeMm * InterpolationTickUs / 1_000_000.0;
            if (dacPerTick > short.MaxValue)
                throw new InvalidDataException("CC3D speed exceeds the signed 16-bit list-speed range.");
            return Math.Max(1, checked((int)Math.Round(dacPerTick, MidpointRounding.AwayFromZero)));
        }

        /// <summary>
        /// Takes the ceiling of the travel time in 10 us steps: 10 mm at 2000 mm/s is 5 ms, or 500
        /// steps. A zero-length move still takes one step.
        /// </summary>
        private static long CalculateSteps(double distanceMm, double speedMmPerS)
        {
            if (!double.IsFinite(speedMmPerS) || speedMmPerS <= 0)
                throw new InvalidDataException("CC3D movement speed must be finite and positive.");
            // Zero-length endpoints still consume one 10 µs firmware interpolation tick.
            var rawSteps = distanceMm / speedMmPerS * 1_000_000.0 / InterpolationTickUs;
            if (!double.IsFinite(rawSteps) || rawSteps > long.MaxValue)
                throw new InvalidDataException("CC3D movement duration is not representable.");
            return Math.Max(1L, checked((long)Math.Ceiling(rawSteps)));
        }

        /// <summary>
        /// A non-finite or non-positive primary value falls back to a positive finite secondary,
        /// then to the fixed default.
        /// </summary>
        private static double PositiveOrFallback(double primary, double? secondary, double fallback)
        {
            if (double.IsFinite(primary) && primary > 0) return primary;
            if (secondary is > 0 && double.IsFinite(secondary.Value)) return secondary.Value;
            return fallback;
        }

        /// <summary>
        /// Negative values throw NotSupportedException rather than InvalidDataException, because
        /// they cannot be reproduced. Other values round away from zero, so 2.5 becomes 3.
        /// </summary>
        private static int NonNegativeIntStrict(double value, string name)
        {
            if (!double.IsFinite(value))
                throw new InvalidDataException($"CC3D {name} is not finite.");
            if (value < 0)
                throw new NotSupportedException($"CC3D {name} cannot reproduce a negative source delay because firmware clamps it to zero.");
            if (value > int.MaxValue)
                throw new InvalidDataException($"CC3D {name} exceeds Int32 range.");
            return checked((int)Math.Round(value, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Same rules as NonNegativeIntStrict, plus an upper limit of 65,535.
        /// </summary>
        private static int U16Duration(double value, string name)
        {
            var rounded = NonNegativeIntStrict(value, name);
            if (rounded > ushort.MaxValue)
                throw new InvalidDataException($"CC3D {name} exceeds 65,535 us.");
            return rounded;
        }

        /// <summary>
        /// The fill pen wins over the track pen, which wins over the group's source pen; negative
        /// indices mean unset.
        /// </summary>
        private static int? ResolvePenNumber(TELVIBEXPenGroup group, LaserTrack track)
            => track.FillPenIndex >= 0 ? track.FillPenIndex : track.PenIndex >= 0 ? track.PenIndex : group.SourcePenNumber;

        private static void RequireFinite(Pnt point)
        {
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z))
                throw new InvalidDataException("A CC3D trajectory contains a non-finite XYZ coordinate.");
        }

        /// <summary>
        /// Applies the optional source transform and rejects a non-finite result. Every target
        /// passes through here before encoding.
        /// </summary>
        private Pnt TransformSource(Pnt point)
        {
            var transformed = _options.SourcePositionTransform?.Invoke(point) ?? point;
            RequireFinite(transformed);
            return transformed;
        }

        /// <summary>
        /// Warnings keep their first-insertion order and appear once each by ordinal comparison;
        /// the check scans the whole list.
        /// </summary>
        private void AddWarningOnce(string warning)
        {
            if (!_document.Warnings.Contains(warning, StringComparer.Ordinal)) _document.Warnings.Add(warning);
        }

        /// <summary>
        /// The first point sets all six bounds. After that, both branches widen the box in the same
        /// way for finite points.
        /// </summary>
        private void RecordSourcePoint(Pnt point)
        {
            if (!_streamHasSourcePoint)
            {
                _streamBounds.MinX = _streamBounds.MaxX = point.X;
                _streamBounds.MinY = _streamBounds.MaxY = point.Y;
                _streamBounds.MinZ = _streamBounds.MaxZ = point.Z;
                _streamHasSourcePoint = true;
                return;
            }
            if (_stream is null)
            {
                if (point.X < _streamBounds.MinX) _streamBounds.MinX = point.X;
                if (point.Y < _streamBounds.MinY) _streamBounds.MinY = point.Y;
                if (point.Z < _streamBounds.MinZ) _streamBounds.MinZ = point.Z;
                if (point.X > _streamBounds.MaxX) _streamBounds.MaxX = point.X;
                if (point.Y > _streamBounds.MaxY) _streamBounds.MaxY = point.Y;
                if (point.Z > _streamBounds.MaxZ) _streamBounds.MaxZ = point.Z;
                return;
            }
            _streamBounds.MinX = Math.Min(_streamBounds.MinX, point.X); _streamBounds.MinY = Math.Min(_streamBounds.MinY, point.Y); _streamBounds.MinZ = Math.Min(_streamBounds.MinZ, point.Z);
            _streamBounds.MaxX = Math.Max(_streamBounds.MaxX, point.X); _streamBounds.MaxY = Math.Max(_streamBounds.MaxY, point.Y); _streamBounds.MaxZ = Math.Max(_streamBounds.MaxZ, point.Z);
        }

        /// <summary>
        /// Requires every stage's groups to be contiguous: once a different stage starts, an
        /// earlier stage may not reappear. Groups without tracks are ignored. Stage identities must
        /// be non-empty with a non-negative index and repeat count, and every non-control track
        /// must carry its group's stage. With a requested iteration, every group and track must
        /// belong to it.
        /// </summary>
        private void ValidateEngravingStages(IReadOnlyList<TELVIBEXPenGroup> groups)
        {
            var iteration = _options.EngravingStageIteration;
            if (iteration is not null && (iteration.Occurrence is null ||
                iteration.RepeatIndex < 0 || iteration.RepeatIndex >= iteration.Occurrence.RepeatCount || iteration.SpatialIndex < 0))
                throw new InvalidDataException("The ordered engraving submission has an invalid iteration.");
            var completed = new HashSet<(Guid Program, Guid Stage, int StageIndex)>();
            TELVIBEX.Core.Laser.ObjectEngravingStageOccurrence? current = null;
            foreach (var group in groups)
            {
                if (group?.Tracks is null || group.Tracks.Count == 0) continue;
                var stage = group.EngravingStage;
                if (stage is not null && (stage.ProgramOccurrenceId == Guid.Empty || stage.StageId == Guid.Empty ||
                    stage.StageIndex < 0 || stage.RepeatCount < 0))
                    throw new InvalidDataException("The ordered engraving stage has invalid frozen identity or repetitions.");
                if (current != stage)
                {
                    if (current is not null) completed.Add((current.ProgramOccurrenceId, current.StageId, current.StageIndex));
                    if (stage is not null && completed.Contains((stage.ProgramOccurrenceId, stage.StageId, stage.StageIndex)))
                        throw new InvalidDataException("An ordered engraving stage was split by another operation.");
                    current = stage;
                }
                foreach (var track in group.Tracks)
                {
                    if (track is null || IsStageControl(track)) continue;
                    if (track.EngravingStage != stage)
                        throw new InvalidDataException("An engraving track lost its frozen stage before CC3D compilation.");
                    if (iteration is not null && stage != iteration.Occurrence)
                        throw new InvalidDataException("The submitted tracks do not belong to the requested engraving iteration.");
                }
                if (iteration is not null && stage is not null && stage != iteration.Occurrence)
                    throw new InvalidDataException("The submitted group does not belong to the requested engraving iteration.");
            }
        }

        /// <summary>
        /// Compiles unstaged groups once, with controls only in the first iteration. Consecutive
        /// groups of one stage, absorbing any empty groups between them, repeat as a block.
        /// RepeatCount 3 without a requested iteration runs repeats 0, 1 and 2, with controls only
        /// in repeat 0; a requested iteration runs just its own repeat. A block without geometry or
        /// with RepeatCount 0 runs once, and RepeatCount 0 turns geometry off.
        /// </summary>
        private void CompileEngravingGroups(IReadOnlyList<TELVIBEXPenGroup> groups)
        {
            for (var i = 0; i < groups.Count;)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();
                var stage = groups[i]?.EngravingStage;
                if (stage is null)
                {
                    CompileEngravingGroup(groups[i], i, true, _options.EngravingStageIteration?.RepeatIndex is null or 0);
                    i++; continue;
                }
                var end = i + 1;
                while (end < groups.Count && (groups[end]?.Tracks is null || groups[end].Tracks.Count == 0 || groups[end].EngravingStage == stage)) end++;
                var requested = _options.EngravingStageIteration;
                var start = requested?.RepeatIndex ?? 0;
                var hasGeometry = false;
                for (var j = i; j < end && !hasGeometry; j++)
                    hasGeometry = groups[j]?.Tracks?.Any(t => t is not null && !IsStageControl(t) && t.Points?.Count > 0 &&
                        !TELVIBEX.Core.Laser.ObjectMarkingParticipation.IsSuppressed(t)) == true;
                // A delay/input/output-only ordered repetition still needs one control-only occurrence.
                var last = requested is not null ? start + 1 :
                    hasGeometry ? Math.Max(1, stage.RepeatCount) : 1;
                for (var repeat = start; repeat < last; repeat++)
                {
                    _options.CancellationToken.ThrowIfCancellationRequested();
                    for (var j = i; j < end; j++)
                        CompileEngravingGroup(groups[j], j, stage.RepeatCount > 0, repeat == 0);
                }
                i = end;
            }
        }

        private static bool IsStageControl(LaserTrack track) => track.IsDelayOnly || track.IsInputWait || track.IsOutputWrite;
        /// <summary>
        /// Controls run only when allowed, and object-prerequisite controls also need geometry.
        /// Ordinary tracks run only with geometry, and suppressed tracks never run.
        /// </summary>
        private static bool IncludeStageTrack(LaserTrack? track, bool geometry, bool controls)
            => track is not null && !TELVIBEX.Core.Laser.ObjectMarkingParticipation.IsSuppressed(track) && (IsStageControl(track)
                ? controls && (!track.IsObjectPrerequisite || geometry) : geometry);

        /// <summary>
        /// Standby timing and power are emitted only for unstaged groups or for groups with
        /// included geometry, so a control-only stage pass writes neither. Staged delay-only tracks
        /// bypass CompileTrack. The end wait follows the tracks and must not be negative.
        /// </summary>
        private void CompileEngravingGroup(TELVIBEXPenGroup group, int groupIndex, bool geometry, bool controls)
        {
            _options.CancellationToken.ThrowIfCancellationRequested();
            if (group?.Tracks is null || !group.Tracks.Any(t => IncludeStageTrack(t, geometry, controls))) return;
            var ordinaryGeometry = group.Tracks.Any(t => IncludeStageTrack(t, geometry, controls) && !IsStageControl(t));
            var powerAndTiming = group.EngravingStage is null || ordinaryGeometry;
            if (powerAndTiming)
            {
                EmitStandbyTiming(group, groupIndex);
                ScheduleGroupPower(group, groupIndex);
            }
            for (var trackIndex = 0; trackIndex < group.Tracks.Count; trackIndex++)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();
                var track = group.Tracks[trackIndex];
                if (!IncludeStageTrack(track, geometry, controls)) continue;
                if (group.EngravingStage is not null && track.IsDelayOnly)
                    EmitDelay(track.DelayMs, groupIndex, trackIndex, ResolvePenNumber(group, track));
                else CompileTrack(group, track, groupIndex, trackIndex);
            }
            if (!powerAndTiming) return;
            if (group.EndWaitUs < 0) throw new InvalidDataException("CC3D pen-group end wait cannot be negative.");
            if (group.EndWaitUs > 0) EmitDelayMicroseconds(group.EndWaitUs.Value, groupIndex, null, null, group.SourcePenNumber, "Pen-group end wait");
        }
    }

    /// <summary>
    /// Process-wide sentinel placed in each built document. WasCompiledInCurrentProcess compares
    /// against it, and ValidateExecutionCriticalListRecords applies the polygon checks only when it
    /// matches.
    /// </summary>
    private static readonly object RuntimeCompilationSeal = new();
}
