/*
 * Replays a CC3D protocol trace one statement at a time. It rebuilds the hardware DAC positions
 * and a simulated clock in microseconds, and returns the decoded points with jump distance, mark
 * distance and total time. Decode first checks the whole document: field size, the exporter's
 * document validation, a finite initial XYZ and the session layout in ValidateSequenceStructure.
 * For each statement it then parses FrameHex, checks the framing and optional annotations in
 * ValidateFrame, and checks opcode payload rules in ValidateOpcodePayload before acting on it. The
 * loop shares the scanner delays, the current XYZ DAC position, Z in millimetres and the running
 * clock; movements update the position, while mark-spots and long delays reuse it.
 */
namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Decodes protocol bytes back to hardware DAC/time values, without quantising or optimising.
/// </summary>
public static class CC3DProtocolTraceDecoder
{
    /// <summary>
    /// Points come back in statement order. X and Y millimetres are converted from the DAC words,
    /// while Z millimetres come from each movement's SourceZMm annotation. Any inconsistency throws
    /// InvalidDataException, so a returned trace has passed every check below.
    /// </summary>
    public static CC3DDecodedTrace Decode(CC3DProtocolTraceDocument document)
    {
        if (document == null) throw new ArgumentNullException(nameof(document));
        if (document.Statements == null)
            throw new InvalidDataException("The CC3D trace has no statements collection.");
        if (!double.IsFinite(document.FieldSizeMm) || document.FieldSizeMm <= 0)
            throw new InvalidDataException("The CC3D trace field size is invalid.");

        // The exporter's document validation runs after the null and field-size checks above and
        // before the session-structure checks.
        CC3DProtocolTraceExporter.ValidateDocument(document);
        if (!double.IsFinite(document.InitialSourceXMm) ||
            !double.IsFinite(document.InitialSourceYMm) ||
            !double.IsFinite(document.InitialSourceZMm))
            throw new InvalidDataException("The CC3D trace initial source XYZ is not finite.");
        // The whole list is checked for layout before any decoding, so an ordering error is
        // reported even if earlier statements would decode cleanly.
        ValidateSequenceStructure(document);

        var result = new CC3DDecodedTrace();
        // The INITIAL point is never added to result.Points. It only serves as the origin for the
        // first movement's distance, which is measured from the initial source XYZ in millimetres.
        var previous = new CC3DDecodedPoint
        {
            Type = "INITIAL",
            XMm = document.InitialSourceXMm,
            YMm = document.InitialSourceYMm,
            ZMm = document.InitialSourceZMm,
            XDac = document.InitialXDac,
            YDac = document.InitialYDac,
            ZDac = document.InitialZDac
        };
        // The current DAC position is carried forward so that mark-spot and long-delay points
        // reuse the last movement's coordinates.
        short xDac = document.InitialXDac;
        short yDac = document.InitialYDac;
        short zDac = document.InitialZDac;
        // Z in millimetres is tracked separately because it comes from statement metadata, not
        // from converting zDac.
        double zMm = document.InitialSourceZMm;
        // Set by the first 3D movement. A mark-spot requires it, and a long delay only emits a
        // DWELL point once it is true.
        bool hasPosition = false;
        // The simulated clock counts microseconds, and each hardware tick is 10 us. Using long and
        // checked additions makes overflow throw instead of wrapping.
        long simulatedUs = 0;
        // Scanner delays stay zero until a 0x03 statement sets them. The structure check allows
        // that statement only before all list records, so every movement sees its final values.
        int jumpDelayUs = 0;
        int markDelayUs = 0;

        for (int index = 0; index < document.Statements.Count; index++)
        {
            var statement = document.Statements[index] ??
                throw new InvalidDataException($"CC3D statement {index} is null.");
            byte[] frame = CC3DProtocolTraceExporter.ParseHex(statement.FrameHex);
            // The returned payload is a view over frame without the opcode byte, the length byte
            // and any pad byte. Unknown opcodes are rejected by ValidateOpcodePayload, so only
            // supported ones reach the branches below. Speed, standby, IO and write-DA statements
            // pass through without changing the time or the points.
            ReadOnlySpan<byte> payload = ValidateFrame(statement, frame, index);
            ValidateOpcodePayload(statement.Opcode, payload, index);

            if (statement.Opcode == (byte)CC3DOpcode.GalvoSetScannerDelays)
            {
                if (payload.Length != 4)
                    throw new InvalidDataException(
                        $"CC3D scanner-delay statement {index} has invalid payload length.");
                // Integer division rounds both delays down to a multiple of 10 us. For example, a
                // raw 1234 becomes 1230 and a raw 7 becomes 0.
                jumpDelayUs = CC3DBigEndian.ReadUInt16(payload) / 10 * 10;
                markDelayUs = CC3DBigEndian.ReadUInt16(payload[2..]) / 10 * 10;
                continue;
            }
            if (statement.Opcode is (byte)CC3DOpcode.ListJump3DAbsoluteReal or
                (byte)CC3DOpcode.ListMark3DAbsoluteReal)
            {
                // The declared length of 16 counts the opcode, the length byte and the 14-byte
                // payload, so these frames carry no pad byte.
                if (frame[1] != 16 || payload.Length != 14)
                    throw new InvalidDataException(
                        $"CC3D 3D movement statement {index} must declare 16 bytes.");
                // The big-endian payload holds signed 16-bit X, Y and Z DAC words at offsets 0, 2
                // and 4, a 32-bit step count at 6 and a 32-bit time field at 10.
                xDac = CC3DBigEndian.ReadInt16(payload);
                yDac = CC3DBigEndian.ReadInt16(payload[2..]);
                zDac = CC3DBigEndian.ReadInt16(payload[4..]);
                int steps = CC3DBigEndian.ReadInt32(payload[6..]);
                int timeField = CC3DBigEndian.ReadInt32(payload[10..]);
                // Steps must lie in 1..1048575; at the upper bound steps * 10 is 10485750, which
                // fits an int. The time field must equal exactly that product, so 50 steps
                // requires a time field of 500.
                if (steps is < 1 or > 1048575)
                    throw new InvalidDataException(
                        $"CC3D movement statement {index} has invalid steps={steps}.");
                if (timeField < 0)
                    throw new InvalidDataException(
                        $"CC3D movement statement {index} has negative time field.");
                if (timeField != checked(steps * 10))
                    throw new InvalidDataException(
                        $"CC3D movement statement {index} time field does not match steps x 10us.");
                // Optional annotations on the statement are compared only when they are present.
                VerifyAnnotations(statement, xDac, yDac, zDac, steps, timeField, index);

                // Every movement must carry a finite source XYZ, but only SourceZMm feeds the
                // point, because X and Y are derived from the DAC words.
                if (statement.SourceXMm == null || statement.SourceYMm == null ||
                    statement.SourceZMm == null || !double.IsFinite(statement.SourceXMm.Value) ||
                    !double.IsFinite(statement.SourceYMm.Value) ||
                    !double.IsFinite(statement.SourceZMm.Value))
                    throw new InvalidDataException(
                        $"CC3D movement statement {index} has no finite source XYZ metadata bound to its focus calibration.");
                zMm = statement.SourceZMm.Value;

                bool laserOn = statement.Opcode == (byte)CC3DOpcode.ListMark3DAbsoluteReal;
                // The point is stamped at the end of its travel: with simulatedUs at 0 and 50
                // steps, endUs is 500 and TimeMs is 0.5.
                long endUs = checked(simulatedUs + steps * 10L);
                var point = new CC3DDecodedPoint
                {
                    Sequence = statement.Sequence,
                    Type = laserOn ? "MARK" : "JUMP",
                    LaserOn = laserOn,
                    XMm = CC3DProtocolTraceExporter.SignedDacToMillimetres(xDac, document.FieldSizeMm),
                    YMm = CC3DProtocolTraceExporter.SignedDacToMillimetres(yDac, document.FieldSizeMm),
                    ZMm = zMm,
                    XDac = xDac,
                    YDac = yDac,
                    ZDac = zDac,
                    TimeMs = (double)endUs / 1000.0,
                    FrameHex = statement.FrameHex
                };
                // The distance is added before previous is replaced. It therefore measures the
                // segment from the prior point (INITIAL, a mark-spot or a movement) and is counted
                // as mark or jump by this point's laser state.
                AddDistance(result, previous, point);
                result.Points.Add(point);
                previous = point;
                hasPosition = true;
                // The scanner delay is added after the timestamp, so it shifts the next statement,
                // not this point. Continuing the example with markDelayUs at 100, the next
                // statement starts at 600 us.
                simulatedUs = checked(endUs + (laserOn
                    ? markDelayUs
                    : jumpDelayUs));
                continue;
            }
            if (statement.Opcode == (byte)CC3DOpcode.ListMarkSpot)
            {
                // A mark-spot fires at the current position, so at least one 3D movement must come
                // before it.
                if (payload.Length != 6 || !hasPosition)
                    throw new InvalidDataException(
                        $"CC3D mark-spot statement {index} has no valid current XYZ position.");
                // The payload is a 16-bit control word, which must be zero, followed by an
                // unsigned 32-bit dwell in 10 us ticks.
                short controlWord = CC3DBigEndian.ReadInt16(payload);
                if (controlWord != 0)
                    throw new InvalidDataException(
                        $"CC3D mark-spot statement {index} has unsupported flags={controlWord}; current firmware requires zero.");
                uint dwellTicks = CC3DBigEndian.ReadUInt32(payload[2..]);
                if (dwellTicks == 0)
                    throw new InvalidDataException(
                        $"CC3D mark-spot statement {index} has zero dwell.");
                if (statement.DwellTicks10Us != null &&
                    statement.DwellTicks10Us.Value != dwellTicks)
                    throw new InvalidDataException(
                        $"CC3D statement {index} dwell annotation disagrees with FrameHex.");

                // Casting to long before multiplying keeps a large dwell from overflowing:
                // 4294967295 ticks gives 42949672950 us.
                long endUs = checked(simulatedUs + (long)dwellTicks * 10);
                var point = new CC3DDecodedPoint
                {
                    Sequence = statement.Sequence,
                    Type = "MARK",
                    LaserOn = true,
                    XMm = CC3DProtocolTraceExporter.SignedDacToMillimetres(xDac, document.FieldSizeMm),
                    YMm = CC3DProtocolTraceExporter.SignedDacToMillimetres(yDac, document.FieldSizeMm),
                    ZMm = zMm,
                    XDac = xDac,
                    YDac = yDac,
                    ZDac = zDac,
                    TimeMs = (double)endUs / 1000.0,
                    FrameHex = statement.FrameHex
                };
                // No distance is added because the position does not change. The spot still
                // becomes previous, so the next movement's segment starts from the same
                // coordinates, and the mark delay follows the dwell.
                result.Points.Add(point);
                previous = point;
                simulatedUs = checked(endUs + markDelayUs);
                continue;
            }
            if (statement.Opcode == (byte)CC3DOpcode.ListLongDelay)
            {
                if (payload.Length != 2)
                    throw new InvalidDataException(
                        $"CC3D long-delay statement {index} has invalid payload length.");
                // The count is a single unsigned 16-bit value, so one long delay adds at most
                // 65535 × 10 = 655350 us.
                ushort ticks = CC3DBigEndian.ReadUInt16(payload);
                if (ticks == 0)
                    throw new InvalidDataException(
                        $"CC3D long-delay statement {index} has zero ticks.");
                if (statement.DelayTicks10Us != null && statement.DelayTicks10Us.Value != ticks)
                    throw new InvalidDataException(
                        $"CC3D statement {index} delay annotation disagrees with FrameHex.");
                // The delay advances the clock even before any movement; only the DWELL point,
                // stamped at the end of the delay, depends on hasPosition. DWELL points never
                // become previous.
                simulatedUs = checked(simulatedUs + (long)ticks * 10);
                if (hasPosition)
                {
                    result.Points.Add(new CC3DDecodedPoint
                    {
                        Sequence = statement.Sequence,
                        Type = "DWELL",
                        LaserOn = false,
                        XMm = CC3DProtocolTraceExporter.SignedDacToMillimetres(xDac, document.FieldSizeMm),
                        YMm = CC3DProtocolTraceExporter.SignedDacToMillimetres(yDac, document.FieldSizeMm),
                        ZMm = zMm,
                        XDac = xDac,
                        YDac = yDac,
                        ZDac = zDac,
                        TimeMs = (double)simulatedUs / 1000.0,
                        FrameHex = statement.FrameHex
                    });
                }
            }
        }

        // The total includes any scanner delay added after the last movement or mark-spot.
        result.TotalTimeMs = (double)simulatedUs / 1000.0;
        return result;
    }

    /// <summary>
    /// Byte 0 is the opcode and byte 1 is a declared length that counts these two header bytes. The
    /// payload follows, then one zero pad byte when the declared length is odd, keeping the
    /// physical frame even. For example, a declared length of 7 needs an 8-byte frame with a 5-byte
    /// payload and frame[7] equal to 0.
    /// </summary>
    private static ReadOnlySpan<byte> ValidateFrame(
        CC3DProtocolStatement statement,
        byte[] frame,
        int index)
    {
        if (frame.Length < 2)
            throw new InvalidDataException($"CC3D statement {index} frame is truncated.");
        int length = frame[1];
        int paddedLength = length + (length & 1);
        if (length < 2 || frame.Length != paddedLength)
            throw new InvalidDataException(
                $"CC3D statement {index} frame length is invalid (declared={length}, physical={frame.Length}).");
        if (frame[0] != statement.Opcode)
            throw new InvalidDataException(
                $"CC3D statement {index} opcode annotation disagrees with FrameHex.");
        // A zero DeclaredLength or PhysicalLength means the annotation is absent, and it is not
        // compared.
        if (statement.DeclaredLength != 0 && statement.DeclaredLength != length)
            throw new InvalidDataException(
                $"CC3D statement {index} declared-length annotation disagrees with FrameHex.");
        if (statement.PhysicalLength != 0 && statement.PhysicalLength != frame.Length)
            throw new InvalidDataException(
                $"CC3D statement {index} physical-length annotation disagrees with FrameHex.");
        if ((length & 1) != 0 && frame[^1] != 0)
            throw new InvalidDataException(
                $"CC3D statement {index} has a non-zero alignment pad byte.");

        ReadOnlySpan<byte> payload = frame.AsSpan(2, length - 2);
        // PayloadHex is optional. When present, it must equal the payload bytes, which exclude the
        // pad byte.
        if (!string.IsNullOrWhiteSpace(statement.PayloadHex))
        {
            byte[] payloadBytes = CC3DProtocolTraceExporter.ParseHex(statement.PayloadHex);
            if (!payload.SequenceEqual(payloadBytes))
                throw new InvalidDataException(
                    $"CC3D statement {index} payload annotation disagrees with FrameHex.");
        }
        return payload;
    }

    /// <summary>
    /// Checks ordering rules across the whole list using only opcodes, sequence numbers, list
    /// numbers and the select-list frame. No other payloads are decoded here.
    /// </summary>
    private static void ValidateSequenceStructure(CC3DProtocolTraceDocument document)
    {
        // Four is the minimum: the three-statement control prefix plus the final execute
        // statement.
        if (document.Statements.Count < 4)
            throw new InvalidDataException("The CC3D trace is too short to contain a complete list session.");

        byte[] expectedPrefix = [
            (byte)CC3DOpcode.GalvoSetControlMode,
            (byte)CC3DOpcode.SetListMode,
            (byte)CC3DOpcode.SelectListBuffer
        ];
        for (int i = 0; i < document.Statements.Count; i++)
        {
            var statement = document.Statements[i] ??
                throw new InvalidDataException($"CC3D statement {i} is null.");
            // Each sequence number must equal its zero-based position, so gaps, duplicates and
            // reordering are all rejected.
            if (statement.Sequence != i)
                throw new InvalidDataException($"CC3D statement sequence is not contiguous at index {i}.");
            if (i < expectedPrefix.Length && statement.Opcode != expectedPrefix[i])
                throw new InvalidDataException($"CC3D session prefix is invalid at statement {i}.");
            if (i >= expectedPrefix.Length && statement.Opcode is
                (byte)CC3DOpcode.GalvoSetControlMode or (byte)CC3DOpcode.SetListMode or
                (byte)CC3DOpcode.SelectListBuffer)
                throw new InvalidDataException(
                    $"CC3D session-control opcode 0x{statement.Opcode:X2} is repeated at statement {i}.");
            // Together with the check after the loop, this makes execute-current-list appear
            // exactly once, as the last statement.
            if (i != document.Statements.Count - 1 &&
                statement.Opcode == (byte)CC3DOpcode.ExecuteCurrentList)
                throw new InvalidDataException("CC3D execute-current-list (0x86) may appear only once at the end.");
        }
        if (document.Statements[^1].Opcode != (byte)CC3DOpcode.ExecuteCurrentList)
            throw new InvalidDataException("The CC3D trace does not end with execute-current-list (0x86).");

        // The prefix check makes statement 2 the select-list statement. Its 4-byte frame is
        // opcode, length and a 16-bit list number at offset 2; the 0..19 range is checked later,
        // during decoding.
        byte[] selectPayload = CC3DProtocolTraceExporter.ParseHex(document.Statements[2].FrameHex);
        if (selectPayload.Length != 4 ||
            CC3DBigEndian.ReadUInt16(selectPayload.AsSpan(2)) != document.StartListNumber)
            throw new InvalidDataException(
                "CC3D E3 selected-list payload does not match the trace startListNumber metadata.");

        // In this second pass, each of the three global timing commands may appear at most once,
        // and only before the first list record.
        int laserDelaysCount = 0;
        int scannerDelaysCount = 0;
        int timingExtraCount = 0;
        bool inListRecords = false;
        for (int i = 0; i < document.Statements.Count; i++)
        {
            var statement = document.Statements[i];
            if (statement.Opcode == (byte)CC3DOpcode.LaserSetDelays &&
                ++laserDelaysCount > 1)
                throw new InvalidDataException(
                    "CC3D offline trace contains more than one global 0x02 timing command.");
            if (statement.Opcode == (byte)CC3DOpcode.GalvoSetScannerDelays &&
                ++scannerDelaysCount > 1)
                throw new InvalidDataException(
                    "CC3D offline trace contains more than one global 0x03 timing command.");
            if (statement.Opcode == (byte)CC3DOpcode.LaserSetTimingExtra &&
                ++timingExtraCount > 1)
                throw new InvalidDataException(
                    "CC3D offline trace contains more than one global 0x04 timing command.");
            if (IsListRecordOpcode(statement.Opcode))
            {
                inListRecords = true;
                // A missing list number becomes int.MinValue. That value can never equal
                // StartListNumber once StartListNumber has matched the unsigned 16-bit select
                // payload, so list records must carry their number explicitly.
                if ((statement.ListNumber ?? int.MinValue) != document.StartListNumber)
                    throw new InvalidDataException(
                        $"CC3D list statement {i} has the wrong list number.");
            }
            else if (statement.ListNumber.HasValue)
            {
                throw new InvalidDataException(
                    $"CC3D control statement {i} must not claim a list number.");
            }
            // inListRecords stays true once set, so timing commands are rejected anywhere after
            // the first list record, including between later control statements.
            if (inListRecords && statement.Opcode is (byte)CC3DOpcode.LaserSetDelays
                or (byte)CC3DOpcode.GalvoSetScannerDelays or (byte)CC3DOpcode.LaserSetTimingExtra)
                throw new InvalidDataException(
                    $"CC3D global timing statement {i} appears after list records began.");
        }
        if (!inListRecords) throw new InvalidDataException("The CC3D trace contains no list records.");
    }

    /// <summary>
    /// Statements with these opcodes must carry the session's list number; every other opcode must
    /// carry none.
    /// </summary>
    private static bool IsListRecordOpcode(byte opcode) => opcode is
        (byte)CC3DOpcode.ListSetJumpSpeed or (byte)CC3DOpcode.ListSetMarkSpeed or
        (byte)CC3DOpcode.ListSetStandbyTiming or (byte)CC3DOpcode.ListLongDelay or
        (byte)CC3DOpcode.ListIo or (byte)CC3DOpcode.ListWriteDa or
        (byte)CC3DOpcode.ListMarkSpot or (byte)CC3DOpcode.ListJump3DAbsoluteReal or
        (byte)CC3DOpcode.ListMark3DAbsoluteReal;

    /// <summary>
    /// Enforces the exact payload length of each supported opcode, plus value limits for the
    /// session and settings opcodes. Any opcode not listed here throws, which is how Decode rejects
    /// unknown opcodes.
    /// </summary>
    private static void ValidateOpcodePayload(byte opcode, ReadOnlySpan<byte> payload, int index)
    {
        void Length(ReadOnlySpan<byte> value, int expected, int statementIndex)
        {
            if (value.Length != expected)
                throw new InvalidDataException(
                    $"CC3D statement {statementIndex} has payload length {value.Length}, expected {expected}.");
        }

        switch ((CC3DOpcode)opcode)
        {
            case CC3DOpcode.GalvoSetControlMode:
                Length(payload, 2, index);
                if (CC3DBigEndian.ReadInt16(payload) != 0)
                    throw new InvalidDataException("Offline CC3D traces require software-trigger control mode 0.");
                break;
            case CC3DOpcode.SetListMode:
                Length(payload, 2, index);
                if (CC3DBigEndian.ReadUInt16(payload) != 0)
                    throw new InvalidDataException("Offline CC3D traces require single execution mode 0.");
                break;
            case CC3DOpcode.SelectListBuffer:
                Length(payload, 2, index);
                if (CC3DBigEndian.ReadUInt16(payload) > 19)
                    throw new InvalidDataException("CC3D selected list number is outside 0..19.");
                break;
            case CC3DOpcode.LaserSetDelays:
                Length(payload, 8, index);
                if (CC3DBigEndian.ReadInt32(payload) < 0 ||
                    CC3DBigEndian.ReadInt32(payload[4..]) < 0)
                    throw new InvalidDataException("CC3D 0x02 delays cannot be negative.");
                break;
            case CC3DOpcode.LaserSetTimingExtra:
                Length(payload, 12, index);
                // The first two 32-bit words must be zero, and the third must lie in 1..65535.
                if (CC3DBigEndian.ReadUInt32(payload) != 0 ||
                    CC3DBigEndian.ReadUInt32(payload[4..]) != 0 ||
                    CC3DBigEndian.ReadUInt32(payload[8..]) is < 1 or > 0xffff)
                    throw new InvalidDataException(
                        "CC3D Fiber timing requires zero extra delays and a valid PLATCH duration.");
                break;
            case CC3DOpcode.ListIo:
                Length(payload, 4, index);
                // The first word must be 6, and the second must be 0 or 1.
                if (CC3DBigEndian.ReadInt16(payload) != 6 ||
                    CC3DBigEndian.ReadInt16(payload[2..]) is not (0 or 1))
                    throw new InvalidDataException(
                        "CC3D trajectory IO is restricted to the explicit Fiber MO sequence.");
                break;
            case CC3DOpcode.GalvoSetScannerDelays:
                Length(payload, 4, index);
                break;
            case CC3DOpcode.ListWriteDa:
                Length(payload, 4, index);
                // The channel word must be 1, and the value must be at most 1023.
                if (CC3DBigEndian.ReadUInt16(payload) != 1 ||
                    CC3DBigEndian.ReadUInt16(payload[2..]) > 1023)
                    throw new InvalidDataException(
                        "CC3D 0x2B requires channel 1 and DAC 0..1023.");
                break;
            case CC3DOpcode.ListSetStandbyTiming:
                Length(payload, 8, index);
                if (CC3DBigEndian.ReadUInt32(payload) == 0 ||
                    CC3DBigEndian.ReadUInt32(payload[4..]) == 0)
                    throw new InvalidDataException("CC3D 0x08 period and pulse width must be positive.");
                break;
            case CC3DOpcode.ListSetJumpSpeed:
            case CC3DOpcode.ListSetMarkSpeed:
                Length(payload, 2, index);
                if (CC3DBigEndian.ReadInt16(payload) <= 0)
                    throw new InvalidDataException("CC3D list speed must be positive.");
                break;
            // Movement, mark-spot and long-delay payloads only get a length check here; their
            // values are checked in Decode.
            case CC3DOpcode.ListJump3DAbsoluteReal:
            case CC3DOpcode.ListMark3DAbsoluteReal:
                Length(payload, 14, index);
                break;
            case CC3DOpcode.ListMarkSpot:
                Length(payload, 6, index);
                break;
            case CC3DOpcode.ListLongDelay:
                Length(payload, 2, index);
                break;
            case CC3DOpcode.ExecuteCurrentList:
                Length(payload, 4, index);
                if (CC3DBigEndian.ReadUInt32(payload) != 0)
                    throw new InvalidDataException("Offline CC3D traces require logical position 0 for 0x86.");
                break;
            default:
                throw new InvalidDataException($"CC3D trace statement {index} uses unsupported opcode 0x{opcode:X2}.");
        }
    }

    /// <summary>
    /// Each annotation is optional and compared only when it has a value. Any disagreement with the
    /// fields decoded from the frame throws.
    /// </summary>
    private static void VerifyAnnotations(
        CC3DProtocolStatement statement, short x, short y, short z, int steps, int timeField, int index)
    {
        if ((statement.XDac.HasValue && statement.XDac.Value != x) ||
            (statement.YDac.HasValue && statement.YDac.Value != y) ||
            (statement.ZDac.HasValue && statement.ZDac.Value != z) ||
            (statement.Steps.HasValue && statement.Steps.Value != steps) ||
            (statement.TimeFieldUs.HasValue && statement.TimeFieldUs.Value != timeField))
            throw new InvalidDataException(
                $"CC3D movement statement {index} annotations disagree with FrameHex.");
    }

    private static void AddDistance(
        CC3DDecodedTrace result,
        CC3DDecodedPoint previous,
        CC3DDecodedPoint current)
    {
        if (previous == null) return;
        double dx = current.XMm - previous.XMm;
        double dy = current.YMm - previous.YMm;
        double dz = current.ZMm - previous.ZMm;
        double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (current.LaserOn) result.TotalMarkDistanceMm += distance;
        else result.TotalJumpDistanceMm += distance;
    }
}
