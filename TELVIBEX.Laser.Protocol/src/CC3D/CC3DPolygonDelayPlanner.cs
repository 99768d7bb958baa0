/*
 * Splits a compiled LIST of CC3D records into runs, each with one Polygon delay and, when analog
 * power is on, one power percentage. Build walks the records once. It pairs each mark record (0x31
 * or 0x3E) with the next delay from the statements and each 2B record with the next power. It
 * closes the open run whenever a mark's delay or power differs from the run's values. The records
 * after the split point move into the new run, which starts with the latest IO records, the fiber
 * MO prefix from OwnedFiberPrefix and the last 2B record. TryMoState reads the MO on/off value
 * that both other methods test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Converts one compiler-owned delay per mark into LaserWorks-style, independent 2B marking subLISTs.
/// </summary>
internal static class CC3DPolygonDelayPlanner
{
    /// <summary>
    /// Records and statements must list their marks, 2B and 2A entries in the same order, because
    /// each queue below gives up one entry per matching record. A mark count mismatch throws, while
    /// missing powers or MO states fall back to null or false.
    /// </summary>
    internal static IReadOnlyList<CC3DPolygonDelayRun> Build(
        IReadOnlyList<CC3DListCommand> records,
        IReadOnlyList<CC3DProtocolStatement> statements,
        ushort? uniformDelay,
        bool analogPower)
    {
        // The queue is filled at once, so a mark statement with neither its own delay nor
        // uniformDelay throws here, before any record is read.
        var delays = new Queue<ushort>(statements
            .Where(static statement => statement.Opcode is 0x31 or 0x3E)
            .Select(statement => statement.PolygonDelayMicroseconds
                ?? uniformDelay
                ?? throw new InvalidDataException("A compiled mark has no Polygon delay binding.")));
        var powers = new Queue<double?>(statements
            .Where(static statement => statement.Opcode == 0x2B)
            .Select(static statement => statement.PowerPercent));
        var moStates = new Queue<bool>(statements
            .Where(static statement => statement.Opcode == 0x2A)
            .Select(static statement => statement.Mnemonic == "list_io_fiber_mo"));
        var prelude = OwnedFiberPrefix(statements);
        var runs = new List<CC3DPolygonDelayRun>();
        var run = new List<CC3DListCommand>();
        // Holds the last record seen for each IO opcode, ordered by opcode; snapshots of it head
        // each new run so earlier IO settings still apply there.
        var latest = new SortedDictionary<byte, CC3DListCommand>();
        var segmentPrelude = new List<CC3DListCommand>();
        var runStandbyPrelude = new List<CC3DListCommand>();
        var runPrelude = new List<CC3DListCommand>();
        CC3DListCommand? runLaser = null;
        CC3DListCommand? currentLaser = null;
        double? pendingPower = null;
        ushort currentDelay = uniformDelay ?? 0;
        double currentPower = 0;
        var currentOpen = false;
        var laserOn = false;
        var segmentLaserOn = false;
        var runStandby = false;
        // Candidate split indexes in run: just after the last mark, at a standby MO record, and
        // before the last 2B; -1 means none has been seen since the last mark.
        var segmentPreludeStart = 0;
        var changePreludeStart = -1;
        var changePreludeAfterNextPower = -1;

        foreach (var record in records)
        {
            if (record.Opcode == 0x2B)
            {
                pendingPower = powers.Count == 0 ? null : powers.Dequeue();
                // A compiler-added 2B preflight is part of the following mark.
                runLaser = record;
                // Taken before the 2B record is added, so a power-change split carries the 2B and
                // everything after it into the new run.
                changePreludeAfterNextPower = run.Count;
                runPrelude = latest.Values.ToList();
            }

            if (record.Opcode is 0x31 or 0x3E)
            {
                if (delays.Count == 0)
                {
                    throw new InvalidDataException("Polygon mark bindings do not match the compiled LIST.");
                }
                var delay = delays.Dequeue();
                var power = 0d;
                if (analogPower)
                {
                    power = pendingPower
                        ?? throw new InvalidDataException("CC3D power percentage is missing before a mark.");
                    if (!double.IsFinite(power) || power < 0 || power > 100)
                    {
                        throw new InvalidDataException("CC3D power percentage is invalid before a mark.");
                    }
                }

                // A run closes only on a change; e.g. delays 100, 100, 200 give one run holding
                // the first two marks and a second run starting after the second mark.
                if (currentOpen && (delay != currentDelay || power != currentPower))
                {
                    var powerChanged = analogPower && power != currentPower;
                    // A standby preflight takes priority over a power change, which takes priority
                    // over the plain boundary after the previous mark.
                    var splitAt = runStandby
                        ? changePreludeStart
                        : powerChanged ? changePreludeAfterNextPower : segmentPreludeStart;
                    // A -1 candidate, such as a power change with no 2B since the last mark,
                    // always lands here and throws.
                    if (splitAt < segmentPreludeStart)
                    {
                        throw new InvalidDataException("The next analog marking power has no ordered 2B boundary.");
                    }
                    var nextPrelude = runStandby
                        ? runStandbyPrelude
                        : powerChanged ? runPrelude : segmentPrelude;
                    var carried = run.GetRange(splitAt, run.Count - splitAt);
                    run.RemoveRange(splitAt, run.Count - splitAt);
                    // When the closing segment left MO on and a fiber prefix exists, an ordered
                    // port 6 write of 0 ends the old run and the new run repeats the prefix. A
                    // standby split skips both, since its carried part begins with the 2A MO
                    // record.
                    if (segmentLaserOn && prelude.Count != 0 && !runStandby)
                    {
                        run.Add(CC3DListProtocol.OrderedPort(6, 0));
                    }
                    runs.Add(new CC3DPolygonDelayRun(currentDelay, currentPower, run.ToArray()));
                    run = new List<CC3DListCommand>(nextPrelude);
                    if (segmentLaserOn && prelude.Count != 0 && !runStandby)
                    {
                        run.AddRange(prelude);
                    }
                    // Repeats the previous mark's 2B unless the carried records hold one, so the
                    // new run sets its power before its first mark.
                    if (currentLaser != null && !carried.Any(static command => command.Opcode == 0x2B))
                    {
                        run.Add(currentLaser);
                    }
                    run.AddRange(carried);
                }

                currentDelay = delay;
                currentPower = power;
                currentOpen = true;
            }

            // Fiber IO may be bound by either palette index or Fly Vector VbitControl.
            if (record.Opcode is 0x00 or 0x01 or 0x07 or 0x08 or 0x1E or 0x4C)
            {
                latest[record.Opcode] = record;
            }
            if (record.Opcode == 0x2A)
            {
                // Dequeued for every 2A record, even one whose frame is not an MO frame, which
                // keeps the queue aligned with the statements.
                var nextStandby = moStates.Count != 0 && moStates.Dequeue();
                if (TryMoState(record.Frame, out var isOn))
                {
                    laserOn = isOn;
                    // Fiber 0B/06/0B is an MO standby preflight. Before MO 1B/06/0B it
                    // belongs to the new analog-power run rather than the old parameter list.
                    if (nextStandby && isOn)
                    {
                        runStandby = true;
                        changePreludeStart = run.Count;
                        runStandbyPrelude = latest.Values.ToList();
                    }
                }
            }

            run.Add(record);

            // After each mark, the split state resets: the default boundary is right after this
            // mark, and standby and 2B candidates must be seen again.
            if (record.Opcode is 0x31 or 0x3E)
            {
                segmentPreludeStart = run.Count;
                segmentPrelude = latest.Values.ToList();
                currentLaser = runLaser;
                segmentLaserOn = laserOn;
                runStandby = false;
                changePreludeStart = -1;
                changePreludeAfterNextPower = -1;
            }
        }

        if (delays.Count != 0)
        {
            throw new InvalidDataException("Polygon mark bindings remain after the compiled LIST.");
        }
        // The final run is always added, even if empty; with no marks at all its delay is 0.
        runs.Add(new CC3DPolygonDelayRun(currentOpen ? currentDelay : (ushort)0, currentPower, run.ToArray()));
        return runs;
    }

    /// <summary>
    /// Returns the first MO-on fiber statement and the settling 0x13 statements right after it as
    /// compiled frames, or an empty list if there is none. MO-off statements are skipped, and the
    /// prefix must be followed directly by a 2B statement or it throws.
    /// </summary>
    internal static IReadOnlyList<CC3DListCommand> OwnedFiberPrefix(IReadOnlyList<CC3DProtocolStatement> statements)
    {
        var prefix = new List<CC3DListCommand>();
        for (var index = 0; index < statements.Count; index++)
        {
            var statement = statements[index];
            if (statement.Mnemonic != "list_io_fiber_mo" || !TryMoState(statement.FrameBytes, out var on))
            {
                continue;
            }
            if (on)
            {
                prefix.Add(CC3DListProtocol.FromCompiledFrame(statement.FrameBytes, 1));
                // The compiler's settling 13/09 frames belong with the first power.
                var next = index + 1;
                while (next < statements.Count
                    && statements[next].Opcode == 0x13
                    && statements[next].Semantic.StartsWith("Fiber MO settling:", StringComparison.Ordinal))
                {
                    prefix.Add(CC3DListProtocol.FromCompiledFrame(statements[next].FrameBytes, 1));
                    next++;
                }
                if (next < statements.Count && statements[next].Opcode == 0x2B)
                {
                    break;
                }
                throw new InvalidDataException("The compiler-owned Fiber MO settling prefix has no ordered power.");
            }
        }
        return prefix;
    }

    /// <summary>
    /// Accepts only a 6-byte frame with 0x2A first and 0x00, 0x06 in bytes 2 and 3; byte 1 is not
    /// checked. Any nonzero big-endian value in bytes 4-5 means on.
    /// </summary>
    internal static bool TryMoState(ReadOnlySpan<byte> frame, out bool on)
    {
        on = false;
        if (frame.Length != 6 || frame[0] != 0x2A || frame[2] != 0x00 || frame[3] != 0x06)
        {
            return false;
        }
        on = CC3DBigEndian.ReadUInt16(frame[4..]) != 0;
        return true;
    }
}
