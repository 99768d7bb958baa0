/*
 * Builds request frames for the device's LIST buffer and checks the responses that come back.
 * Every request passes through Frame, which encodes an opcode plus an optional big-endian payload
 * built with the fluent writer from W(). Record commands go through Record, which frames them and
 * hands them to CC3DListCommand.FromValidatedFrame with a record cost. Decoders go through
 * Response, which strips the standard response header and enforces an exact payload size and even
 * padding. Capacity and pointer checks share one rule: capacity is 1 to 20 whole 10,000-record
 * segments, and a pointer must lie below it.
 */
namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>Frame builders and response validators for the wire LIST.</summary>
internal static class CC3DListProtocol
{
	public const int SegmentCapacity = 10_000;
	public const int SegmentCount = 20;
	/// <summary>
	/// Equals SegmentCapacity × SegmentCount (10,000 × 20). It is the upper bound for every
	/// capacity check and the default capacity the decoders assume.
	/// </summary>
	public const uint DefaultCapacity = 200_000;
	/// <summary>
	/// Line builders clamp their step count into 1..this value instead of rejecting it.
	/// </summary>
	public const int MaximumLineSteps = 1_048_575;

	public static byte[] QueryTotalCapacity() => Frame(0xd7);
	public static byte[] QueryFreeCapacity() => Frame(0x8d);
	public static byte[] QueryCompatibilityFreeCapacity() => Frame(0xf3);
	/// <summary>
	/// legacyAlias selects the alternate opcode. The matching DecodeWritePointer call must pass the
	/// same flag, because the response opcode is checked.
	/// </summary>
	public static byte[] QueryWritePointer(bool legacyAlias = false) => Frame(legacyAlias ? (byte)0x8b : (byte)0xe1);
	public static byte[] QueryLegacyWritePointer() => Frame(0xac, W().U16(0));
	public static byte[] QueryCommandStatistics(ushort selector) => Frame(0x87, W().U16(selector));

	public static byte[] SetWritePointer(uint pointer, bool legacyAlias = false)
	{
		// The pointer is checked against the 200,000 default, not a device-reported capacity:
		// 199,999 is accepted and 200,000 throws.
		ValidatePointer(pointer, DefaultCapacity);
		return Frame(legacyAlias ? (byte)0xe2 : (byte)0xa6, W().U32(pointer));
	}
	public static byte[] SelectWriteSegment(int segment, bool legacyAlias = false)
	{
		// Valid segments are 0..19; the index is then sent as a 16-bit value.
		if (segment is < 0 or >= SegmentCount) throw new ArgumentOutOfRangeException(nameof(segment), $"LIST wire segment is 0..{SegmentCount - 1}.");
		return Frame(legacyAlias ? (byte)0xa3 : (byte)0xe3, W().U16((ushort)segment));
	}
	public static byte[] SetMode(CC3DListMode mode)
	{
		// Only mode values 0, 1 and 2 are sent.
		if ((ushort)mode > 2) throw new ArgumentOutOfRangeException(nameof(mode));
		return Frame(0xa7, W().U16((ushort)mode));
	}
	public static byte[] CommitCurrentSegment() => Frame(0x18);
	public static byte[] ExecuteCurrentQueue(bool legacyAlias = false) => Frame(legacyAlias ? (byte)0x7a : (byte)0x86, W().U32(0));
	public static byte[] QueryTaskStatus() => Frame(0x90, W().U16(0));
	public static byte[] QueryDetailedStatus() => Frame(0x9f, W().U16(0));
	public static byte[] QueryVmStatus() => Frame(0x93);
	public static byte[] ReleaseWait() => Frame(0xa0);

	public static byte[] Abort() => Frame(0xe5, W().I16(0));


	/// <summary>Configure hardware input gates.</summary>
	public static byte[] SetIoGate(int startInput, int stopInput, ushort flags)
	{
		// Both inputs must lie in 0..16, and flags may use only the low three bits.
		if (startInput is < 0 or > 16) throw new ArgumentOutOfRangeException(nameof(startInput));
		if (stopInput is < 0 or > 16) throw new ArgumentOutOfRangeException(nameof(stopInput));
		if ((flags & ~0x7u) != 0) throw new ArgumentOutOfRangeException(nameof(flags));
		return Frame(0xe0, W().U16((ushort)startInput).U16((ushort)stopInput).U16(flags));
	}
	/// <summary>
	/// Only Single and Loop have a compatibility execute opcode; any other mode throws.
	/// </summary>
	public static byte[] CompatibilityExecute(CC3DListMode mode) => mode switch
	{
		CC3DListMode.Single => Frame(0x9c, W().U16(0)),
		CC3DListMode.Loop => Frame(0xab, W().U16(0)),
		_ => throw new ArgumentOutOfRangeException(nameof(mode)),
	};

	public static uint DecodeTotalCapacity(byte[] response, int receivedLength)
	{
		var capacity = U32Response(0xd7, response, receivedLength);
		// A device-reported value that breaks the segment rule is a protocol error: 150,000 (15
		// segments) passes, while 155,000 or 0 fails.
		if (capacity == 0 || capacity > DefaultCapacity || capacity % SegmentCapacity != 0)
			throw new CC3DProtocolException("LIST capacity must describe 1..20 complete 10000-record segments.");
		return capacity;
	}
	public static uint DecodeFreeCapacity(byte[] response, int receivedLength, uint totalCapacity = DefaultCapacity)
	{
		// totalCapacity comes from the caller, so a bad value raises ArgumentOutOfRangeException
		// before the response is read. A free count above it is treated as a device error.
		ValidateCapacity(totalCapacity);
		var free = U32Response(0x8d, response, receivedLength);
		if (free > totalCapacity) throw new CC3DProtocolException("LIST free capacity exceeds the device's total capacity.");
		return free;
	}
	/// <summary>
	/// The compatibility free count is a bare 16-bit value and gets no capacity check.
	/// </summary>
	public static ushort DecodeCompatibilityFreeCapacity(byte[] response, int receivedLength) => CC3DBigEndian.ReadUInt16(Response(0xf3, response, receivedLength, 2));
	public static uint DecodeWritePointer(byte[] response, int receivedLength, bool legacyAlias = false, uint capacity = DefaultCapacity) =>
		PointerResponse(legacyAlias ? (byte)0x8b : (byte)0xe1, response, receivedLength, capacity);
	public static uint DecodeLegacyWritePointer(byte[] response, int receivedLength, uint capacity = DefaultCapacity) => PointerResponse(0xac, response, receivedLength, capacity);
	public static CC3DListCommandStatistics DecodeCommandStatistics(byte[] response, int receivedLength, uint capacity = DefaultCapacity)
	{
		// The 12-byte payload holds two 32-bit counters followed by the write pointer at offset 8.
		// The pointer must fall below the given capacity.
		var p = Response(0x87, response, receivedLength, 12); var pointer = CC3DBigEndian.ReadUInt32(p[8..]); ValidateResponsePointer(pointer, capacity);
		return new(CC3DBigEndian.ReadUInt32(p), CC3DBigEndian.ReadUInt32(p[4..]), pointer);
	}
	public static CC3DSummaryStatus DecodeTaskStatus(byte[] response, int receivedLength) => (CC3DSummaryStatus)CC3DBigEndian.ReadUInt16(Response(0x90, response, receivedLength, 2));

	public static CC3DListDetailedStatus DecodeDetailedStatus(byte[] response, int receivedLength)
	{
		// Besides the two 16-bit fields, the record keeps a copy of the whole received frame, up
		// to receivedLength.
		var p = Response(0x9f, response, receivedLength, 4); return new(
			(CC3DSummaryStatus)CC3DBigEndian.ReadUInt16(p), CC3DBigEndian.ReadUInt16(p[2..]), response.AsSpan(0, receivedLength).ToArray());
	}
	public static CC3DListVmStatus DecodeVmStatus(byte[] response, int receivedLength)
	{
		// The payload is a 16-bit value followed by a 32-bit value, 6 bytes in all.
		var p = Response(0x93, response, receivedLength, 6); return new(CC3DBigEndian.ReadUInt16(p), CC3DBigEndian.ReadUInt32(p[2..]));
	}

	/// <summary>Acknowledge the release-wait response.</summary>
	public static void DecodeReleaseWait(byte[] response, int receivedLength)
	{
		// The 2-byte payload must be zero; any other value throws.
		if (CC3DBigEndian.ReadUInt16(Response(0xa0, response, receivedLength, 2)) != 0)
			throw new CC3DProtocolException("LIST release-wait response must contain zero.");
	}

	public static int PointerSegment(uint pointer)
	{
		ValidatePointer(pointer, DefaultCapacity);
		// The segment is the pointer divided by 10,000: pointer 123,456 gives segment 12.
		return checked((int)(pointer / SegmentCapacity));
	}

	public static int PointerOffset(uint pointer)
	{
		ValidatePointer(pointer, DefaultCapacity);
		// The remainder gives the position inside the segment: pointer 123,456 gives offset 3,456.
		return checked((int)(pointer % SegmentCapacity));
	}

	/// <summary>
	/// Speed records use opcode 0 for jump and 1 for mark, and both reject a speed of zero or less.
	/// </summary>
	public static CC3DListCommand JumpSpeed(short speed) => Speed(0, speed);
	public static CC3DListCommand MarkSpeed(short speed) => Speed(1, speed);
	/// <summary>Line primitive 38.</summary>
	public static CC3DListCommand Jump2D(short x, short y, int steps, int time = 0, bool legacyAlias = false) => Line2D(legacyAlias ? (byte)0x0c : (byte)0x26, x, y, steps, time);
	/// <summary>Line primitive 40.</summary>
	public static CC3DListCommand Mark2D(short x, short y, int steps, int time = 0, bool legacyAlias = false) => Line2D(legacyAlias ? (byte)0x14 : (byte)0x28, x, y, steps, time);
	/// <summary>Line primitive 60.</summary>
	public static CC3DListCommand Jump3D(short x, short y, short z, int steps, int time = 0, bool legacyAlias = false) => Line3D(legacyAlias ? (byte)0x40 : (byte)0x3c, x, y, z, steps, time);
	/// <summary>Line primitive 62.</summary>
	public static CC3DListCommand Mark3D(short x, short y, short z, int steps, int time = 0, bool legacyAlias = false) => Line3D(legacyAlias ? (byte)0x42 : (byte)0x3e, x, y, z, steps, time);
	/// <summary>
	/// Arc records carry the centre as two 16-bit values and the sweep as a signed 32-bit value, 8
	/// payload bytes. Opcode 9 is absolute and opcode 10 is relative.
	/// </summary>
	public static CC3DListCommand ArcAbsolute(short centerX, short centerY, int sweepMillidegrees) => Record(9, W().I16(centerX).I16(centerY).I32(sweepMillidegrees));
	public static CC3DListCommand ArcRelative(short centerX, short centerY, int sweepMillidegrees) => Record(10, W().I16(centerX).I16(centerY).I32(sweepMillidegrees));
	/// <summary>
	/// Has no payload, so its frame is just the 2-byte header.
	/// </summary>
	public static CC3DListCommand Nop() => Record(17);

	/// <summary>Emit one laser-signal OFF record.</summary>
	public static CC3DListCommand LaserSignalOff() => Record(6, W().I16(0));
	public static CC3DListCommand Delay(ushort delay) => Record(19, W().U16(delay));
	public static CC3DListCommand ResetTimer() => Record(22, W().I16(0));
	/// <summary>
	/// The second 32-bit field is always written as zero, and ValidateRecordFrame rejects opcode 7
	/// otherwise.
	/// </summary>
	public static CC3DListCommand Fpk(uint microseconds) => Record(7, W().U32(microseconds).U32(0));
	/// <summary>
	/// The DAC value must fit in 0..1023; the validator repeats this check for compiled frames.
	/// </summary>
	public static CC3DListCommand OrderedPower(ushort channel, ushort dac) { if (dac > 1023) throw new ArgumentOutOfRangeException(nameof(dac)); return Record(43, W().U16(channel).U16(dac)); }
	public static CC3DListCommand OrderedPort(short port, short value) => Record(42, W().I16(port).I16(value));
	/// <summary>
	/// Shares opcode 42 with OrderedPort but carries a 2-byte payload, which the validator accepts
	/// as the alternative to 4 bytes.
	/// </summary>
	public static CC3DListCommand OrderedPortBitmap(ushort bitmap) => Record(42, W().U16(bitmap));
	public static CC3DListCommand ExtendedIo(short value) => Record(50, W().I16(value));
	public static CC3DListCommand MarkingReady(ushort state) => Record(51, W().U16(state));
	public static CC3DListCommand Matrix(short a, short b, int scale) => Record(29, W().I16(a).I16(b).I32(scale));
	public static CC3DListCommand Offset(short x, short y) => Record(30, W().I16(x).I16(y));
	public static CC3DListCommand HostWait(short value) => Record(36, W().I16(value));
	/// <summary>
	/// The 14-byte payload is axis byte, async flag byte, 32-bit target and two zero 32-bit fields.
	/// The validator requires exactly that shape.
	/// </summary>
	public static CC3DListCommand MotorMoveTo(byte axis, bool asynchronous, int target) { if (axis > 3) throw new ArgumentOutOfRangeException(nameof(axis)); return Record(47, W().U8(axis).U8(asynchronous ? (byte)1 : (byte)0).I32(target).U32(0).U32(0)); }

	/// <summary>
	/// No argument checks happen here. The validator run inside Record rejects bad directions,
	/// steps or durations.
	/// </summary>
	public static CC3DListCommand RelativeMotorSteps(short directionX, short directionY, int steps, uint timeMicroseconds)
		=> Record(72, W().I16(directionX).I16(directionY).I32(steps).U32(timeMicroseconds));
	/// <summary>
	/// Only axis bits 0..3 may be set; 0x10 or higher throws.
	/// </summary>
	public static CC3DListCommand Home(ushort axisMask) { if ((axisMask & ~0x0fu) != 0) throw new ArgumentOutOfRangeException(nameof(axisMask)); return Record(52, W().U16(axisMask)); }
	/// <summary>Insert the text built-in with its maximum record count.</summary>
	public static CC3DListCommand AutoText(short x, short y, ushort slot, int maximumRecordCost) => Record(75, W().I16(x).I16(y).U16(slot), maximumRecordCost);
	/// <summary>Emit the legacy P0/P1 policy record.</summary>
	public static CC3DListCommand LegacyRecord18(short x, short y, uint p0, uint p1) => Record(24, W().I16(x).I16(y).U32(p0).U32(p1));
	public static CC3DListCommand FromCompiledFrame(byte[] frame, int maximumRecordCost = 1)
	{
		ArgumentNullException.ThrowIfNull(frame);
		return FromCompiledFrame(frame.AsSpan(), maximumRecordCost);
	}
	internal static CC3DListCommand FromCompiledFrame(ReadOnlySpan<byte> frame, int maximumRecordCost = 1)
	{
		// Opcode 75 is refused here so that multi-record text can only come from AutoText with its
		// explicit cost.
		if (frame.Length > 0 && frame[0] == 75)
			throw new ArgumentException("Use AutoText with an explicit resource-derived expansion budget.", nameof(frame));
		return CC3DListCommand.FromValidatedFrame(frame, maximumRecordCost);
	}


	internal static void ValidateRecordFrame(byte[] frame, int maximumRecordCost)
	{
		if (frame is null) throw new ArgumentNullException(nameof(frame));
		ValidateRecordFrame(frame.AsSpan(), maximumRecordCost);
	}

	internal static void ValidateRecordFrame(ReadOnlySpan<byte> frame, int maximumRecordCost)
	{
		// Byte 1 is the unpadded length including the 2-byte header, and the buffer must equal it
		// rounded up to even. A speed record with byte 1 = 4 must be 4 bytes long, and a value of
		// 5 would need 6 bytes.
		if (frame.Length < 2 || frame[1] < 2 || frame.Length != frame[1] + (frame[1] & 1))
			throw new CC3DProtocolException("LIST command must contain exactly one complete, padded frame.");
		if ((frame[1] & 1) != 0 && frame[^1] != 0)
			throw new CC3DProtocolException("LIST odd-length command padding must be zero.");
		// The payload excludes the header and any padding byte.
		var payload = frame.Slice(2, frame[1] - 2);
		// Payload sizes per opcode: any opcode not listed throws NotSupportedException rather than
		// being sent with an unchecked layout.
		var expectedLength = frame[0] switch
		{
			0 or 1 or 6 or 19 or 22 or 36 or 50 or 51 or 52 => 2,
			12 or 20 or 24 or 38 or 40 or 72 => 12,
			47 or 60 or 62 or 64 or 66 => 14,
			7 or 8 or 9 or 10 or 29 => 8,
			17 => 0,
			30 or 43 or 76 => 4,
			42 => payload.Length == 2 ? 2 : 4,
			49 or 75 => 6,
			_ => throw new NotSupportedException($"LIST opcode 0x{frame[0]:X2} has no verified record format and budget."),
		};
		if (payload.Length != expectedLength)
			throw new CC3DProtocolException($"LIST opcode 0x{frame[0]:X2} requires {expectedLength} payload bytes.");
		// A cost above 200,000 could never fit the buffer, so the range is 1..200,000.
		if (maximumRecordCost is < 1 or > (int)DefaultCapacity)
			throw new ArgumentOutOfRangeException(nameof(maximumRecordCost));
		if (frame[0] == 6 && CC3DBigEndian.ReadInt16(payload) != 0)
			throw new ArgumentOutOfRangeException(nameof(frame), "Only the laser-signal OFF record is admitted by this entry.");
		// Only opcode 75 may declare a cost above 1.
		if (frame[0] != 75 && maximumRecordCost != 1)
			throw new ArgumentException("This LIST opcode appends exactly one record.", nameof(maximumRecordCost));
		if (frame[0] == 72)
		{
			var dx = CC3DBigEndian.ReadInt16(payload); var dy = CC3DBigEndian.ReadInt16(payload[2..]);
			// Each direction component must be -1, 0 or 1 and not both zero; steps must be above
			// zero and the duration nonzero.
			if (dx is < -1 or > 1 || dy is < -1 or > 1 || dx == 0 && dy == 0 ||
				CC3DBigEndian.ReadInt32(payload[4..]) <= 0 || CC3DBigEndian.ReadUInt32(payload[8..]) == 0)
				throw new ArgumentOutOfRangeException(nameof(frame), "Finite motor steps require a unit direction, positive steps and positive duration.");
		}
		if (frame[0] is 0 or 1 && CC3DBigEndian.ReadInt16(payload) <= 0)
			throw new ArgumentOutOfRangeException(nameof(frame), "LIST speed must be positive.");
		if (frame[0] == 43 && CC3DBigEndian.ReadUInt16(payload[2..]) > 1023)
			throw new ArgumentOutOfRangeException(nameof(frame), "LIST power DAC is 10-bit.");
		if (frame[0] == 47 && (payload[0] > 3 || (payload[1] & ~0x01) != 0 || CC3DBigEndian.ReadUInt32(payload[6..]) != 0 || CC3DBigEndian.ReadUInt32(payload[10..]) != 0))
			throw new ArgumentOutOfRangeException(nameof(frame), "LIST motor axis/flags/reserved bytes are invalid.");
		if (frame[0] == 52 && (CC3DBigEndian.ReadUInt16(payload) & ~0x0fu) != 0)
			throw new ArgumentOutOfRangeException(nameof(frame), "LIST home mask contains an unsupported axis.");
		if (frame[0] == 7 && CC3DBigEndian.ReadUInt32(payload[4..]) != 0)
			throw new ArgumentOutOfRangeException(nameof(frame), "LIST FPK reserved field must be zero.");
		if (frame[0] == 22 && CC3DBigEndian.ReadInt16(payload) != 0)
			throw new ArgumentOutOfRangeException(nameof(frame), "LIST timer reserved field must be zero.");
	}

	/// <summary>
	/// Shared by JumpSpeed and MarkSpeed; it rejects zero or negative speeds before framing.
	/// </summary>
	private static CC3DListCommand Speed(byte opcode, short speed) { if (speed <= 0) throw new ArgumentOutOfRangeException(nameof(speed)); return Record(opcode, W().I16(speed)); }
	/// <summary>
	/// Steps are clamped, so 0 becomes 1 and 2,000,000 becomes 1,048,575. The time is written
	/// unchanged.
	/// </summary>
	private static CC3DListCommand Line2D(byte opcode, short x, short y, int steps, int time) => Record(opcode, W().I16(x).I16(y).I32(Math.Clamp(steps, 1, MaximumLineSteps)).I32(time));
	private static CC3DListCommand Line3D(byte opcode, short x, short y, short z, int steps, int time) => Record(opcode, W().I16(x).I16(y).I16(z).I32(Math.Clamp(steps, 1, MaximumLineSteps)).I32(time));
	/// <summary>
	/// Every record built here is checked by FromValidatedFrame with a default cost of 1.
	/// </summary>
	private static CC3DListCommand Record(byte opcode, CC3DPayloadWriter? payload = null, int maximumRecordCost = 1) =>
		CC3DListCommand.FromValidatedFrame(Frame(opcode, payload), maximumRecordCost);

	private static CC3DPayloadWriter W() => new();
	/// <summary>
	/// A null payload becomes an empty array, giving a header-only request.
	/// </summary>
	private static byte[] Frame(byte opcode, CC3DPayloadWriter? payload = null) => CC3DFrameCodec.EncodeRequest(opcode, payload?.ToArray() ?? []);
	private static uint U32Response(byte opcode, byte[] response, int length) { var p = Response(opcode, response, length, 4); return CC3DBigEndian.ReadUInt32(p); }
	private static uint PointerResponse(byte opcode, byte[] response, int length, uint capacity) { var pointer = U32Response(opcode, response, length); ValidateResponsePointer(pointer, capacity); return pointer; }
	/// <summary>
	/// Capacity must be a nonzero multiple of 10,000 no larger than 200,000.
	/// </summary>
	private static void ValidateCapacity(uint capacity) { if (capacity == 0 || capacity > DefaultCapacity || capacity % SegmentCapacity != 0) throw new ArgumentOutOfRangeException(nameof(capacity)); }
	/// <summary>
	/// For caller-supplied pointers, errors are ArgumentOutOfRangeException.
	/// </summary>
	private static void ValidatePointer(uint pointer, uint capacity) { ValidateCapacity(capacity); if (pointer >= capacity) throw new ArgumentOutOfRangeException(nameof(pointer)); }
	/// <summary>
	/// For device-reported pointers, the same rule raises CC3DProtocolException, which keeps device
	/// faults apart from caller mistakes.
	/// </summary>
	private static void ValidateResponsePointer(uint pointer, uint capacity) { ValidateCapacity(capacity); if (pointer >= capacity) throw new CC3DProtocolException("LIST logical write pointer is outside the device capacity."); }
	private static ReadOnlySpan<byte> Response(byte opcode, byte[] response, int receivedLength, int payloadLength)
	{
		var payload = CC3DFrameCodec.DecodeStandardResponse((CC3DOpcode)opcode, response, receivedLength);
		var length = response[1];
		// Byte 1 of the response is its unpadded length. With a value of 7, receivedLength must be
		// 8 and byte 7 must be zero, and the payload size must match exactly.
		if (payload.Length != payloadLength || receivedLength != length + (length & 1)) throw new CC3DProtocolException($"LIST response 0x{opcode:X2} must contain exactly {payloadLength} payload bytes.");
		if ((length & 1) != 0 && response[receivedLength - 1] != 0) throw new CC3DProtocolException("LIST response padding must be zero.");
		return payload.Span;
	}
}
