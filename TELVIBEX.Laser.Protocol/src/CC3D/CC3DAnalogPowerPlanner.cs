using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed record CC3DAnalogPowerBatch(double PowerPercent, IReadOnlyList<CC3DListCommand> Commands);

internal static class CC3DAnalogPowerPlanner
{
    /// <summary>
    /// Opcodes 2, 3, 4, 134, 164, 167 and 227 are left out of the list records. Opcode 43 is kept,
    /// so each power record still lines up with its statement.
    /// </summary>
    internal static IReadOnlyList<CC3DAnalogPowerBatch> Build(IReadOnlyList<CC3DProtocolStatement> statements)
    {
        // Voltage must outlive marking.Dispose without remaining inside the run-end flush.
        // It is emitted as ordinary terminal list data after the light-on immediate, then
        // sequenced immediately before the authoritative terminal FIBER_LASER_ON.
        var terminal = statements
            .Where(s => s.Opcode switch
            {
                2 or 3 or 4 or 134 or 164 or 167 or 227 => false,
                _ => true,
            })
            .Select(s => CC3DListProtocol.FromCompiledFrame(s.CopyFrame(), 1))
            .ToArray();
        return Build(terminal, statements);
    }

    internal static IReadOnlyList<CC3DAnalogPowerBatch> Build(IReadOnlyList<CC3DListCommand> records,
        IReadOnlyList<CC3DProtocolStatement> statements)
    {
        // Power percentages are consumed in order, one per opcode-43 record. A record without a
        // matching entry throws.
        var terminalStates = new Queue<double?>(statements
            .Where(s => s.Opcode == 43)
            .Select(s => s.PowerPercent));
        // A marking reset zeroes the shared open mirror, so every stop must receive the
        // trusted preparation sequence before its power emission. Keep that pure bootstrap
        // sequence separate from ordinary same-record interpolation below.
        var preparation = new List<CC3DListCommand>();
        // Only the first matching gated frame is used. It, its settling statements, and the check
        // that power follows form the preparation added to each later batch.
        for (var index = 0; index < statements.Count; index++)
        {
            var statement = statements[index];
            var frame = statement.FrameBytes;
            // The explicit gated transaction must remain contiguous so its opaque selectors
            // cannot be folded into the partial mirror or interleaved with AFM handshakes.
            // V/W idle settling must advance after the gate is queued and before its power,
            // which remains the unchanged fence for the whole bounded switching run.
            if (statement.Mnemonic == "list_io_fiber_mo" && frame.Length == 6 &&
                frame[0] == 42 && frame[2] == 0 && frame[3] == 6 &&
                frame[4] == 0 && frame[5] == 1)
            {
                preparation.Add(CC3DListProtocol.FromCompiledFrame(frame, 1));
                var next = index + 1;
                while (next < statements.Count &&
                    statements[next].Opcode is 19 &&
                    statements[next].Semantic.StartsWith("Fiber MO settling:", StringComparison.Ordinal))
                {
                    preparation.Add(CC3DListProtocol.FromCompiledFrame(
                        statements[next].FrameBytes, 1));
                    next++;
                }
                // The settling run must end on a power statement. If no gate is found, preparation
                // stays empty.
                if (next >= statements.Count || statements[next].Opcode != 43)
                    throw new System.IO.InvalidDataException(
                        "The explicit Fiber MO settling prefix is not followed by its ordered power.");
                break;
            }
        }
        var batches = new List<CC3DAnalogPowerBatch>();
        var pending = new List<CC3DListCommand>();
        // Keeps the latest command per state opcode. The sorted map replays them in opcode order,
        // not in emission order.
        var emittedState = new SortedDictionary<byte, CC3DListCommand>();
        double? current = null;
        // A light-on/marking boundary may terminate the current record only after at
        // least one marking command has been prepared for that record. Leading terminal
        // records, including WM-1 prologue bytes, must fold into the first power group.
        var pendingMarking = false;
        for (var index = 0; index < records.Count; index++)
        {
            var command = records[index];
            if (command.Opcode == 43)
            {
                // This is dequeued for every power record, even one that causes no split, to keep
                // the queue aligned.
                var state = terminalStates.Count > 0 ? terminalStates.Dequeue() : null;
                if (state is not { } power)
                    throw new System.IO.InvalidDataException("CC3D power percentage is missing.");
                if (!double.IsFinite(power) || power is < 0 or > 100)
                    throw new System.IO.InvalidDataException("CC3D power percentage is invalid.");
                // A power record takes effect only if opcode 49 or 62 comes before the next power
                // record. One followed directly by another power record leaves current unchanged.
                var transitions = false;
                for (var next = index + 1; next < records.Count; next++)
                {
                    if (records[next].Opcode is 43)
                        break;
                    if (records[next].Opcode is 49 or 62)
                    {
                        transitions = true;
                        break;
                    }
                }
                // A split needs a different earlier power and a laser-on since the last split, so
                // equal powers stay in one batch. The power record itself goes into the new batch.
                if (transitions && current is not null && power != current && pendingMarking)
                {
                    if (preparation.Count > 0)
                        pending.Add(CC3DListProtocol.OrderedPort(6, 0));
                    batches.Add(new(current.Value, pending.ToArray()));
                    // Ordinary list bytes are incremental state. A delayed power transition
                    // must replay the current mode/direct-digital/core/speed frames; raw
                    // replay is not idempotent and would shortcut the live session's queue.
                    pending = new(emittedState.Values);
                    pending.AddRange(preparation);
                    pendingMarking = false;
                }
                if (transitions)
                    current = power;
            }
            else if (command.Opcode is 49 or 62)
            {
                if (current is null)
                    throw new System.IO.InvalidDataException(
                        "CC3D marking requires power before its first laser-on record.");
                pendingMarking = true;
            }
            if (command.Opcode is 0 or 1 or 7 or 8 or 30 or 76)
                emittedState[command.Opcode] = command;
            pending.Add(command);
        }
        // A job with no effective power or no laser-on record is rejected.
        if (current is null || !pendingMarking)
            throw new System.IO.InvalidDataException(
                "CC3D analog-power output requires a compiled marking job.");
        batches.Add(new(current.Value, pending.ToArray()));
        return batches;
    }
}
