/*
 * Wraps a CC3D USB transport so that every open, write, exchange, read, pipe reset and dispose is
 * recorded in a CC3DMarkingAudit before the result or exception is passed back to the caller. A
 * separate class tallies completed motion frames and compares them with a compiled trace. The
 * wrapper tags each write or exchange with a fresh transaction id so request and response records
 * can be paired. When the sampling environment variable is "1", an EP2 write starting with byte
 * 134 starts a clock. From then on, successful exchanges whose request starts with 144 or 147
 * trigger extra position queries on the inner transport, at most one per 20 ms.
 * CC3DMotionWriteAudit hashes motion frames from the trace, or takes a bound count and hash, and
 * its snapshot reports whether the completed writes match.
 */
using System.Buffers.Binary;
using System.Diagnostics;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Decorator: each public member forwards to _inner, and each exception is logged and then rethrown
/// unchanged, so callers see the same failures as without auditing.
/// </summary>
internal sealed class CC3DMarkingAuditTransport : ICC3DUsbTransport, IDisposable, ICC3DPrequeuedUsbTransport
{
    private readonly ICC3DUsbTransport _inner;

    private readonly CC3DMarkingAudit _audit;

    /// <summary>
    /// Holds the same name that _samplePositions reads; sampling is enabled only when the
    /// variable's value is exactly "1".
    /// </summary>
    internal const string PositionSamplingEnvironmentVariable = "SOLROVIA_CC3D_A1_SAMPLING";

    /// <summary>
    /// Stays null until a sampling-enabled EP2 write that starts with 134 completes;
    /// SamplePositionAsync returns early while it is null.
    /// </summary>
    private Stopwatch? _positionWatch;

    private readonly bool _samplePositions = Environment.GetEnvironmentVariable("SOLROVIA_CC3D_A1_SAMPLING") == "1";

    /// <summary>
    /// Starts at -20 so the first sample is not throttled: at 0 ms elapsed, 0 - (-20) = 20, which
    /// is not below 20.
    /// </summary>
    private long _lastPositionSample = -20L;

    public bool IsOpen => _inner.IsOpen;

    internal CC3DMarkingAuditTransport(ICC3DUsbTransport inner, CC3DMarkingAudit audit)
    {
        _inner = inner;
        _audit = audit;
    }

    public async Task<bool> OpenAsync(string devicePath, CancellationToken cancellationToken = default(CancellationToken))
    {
        _audit.Write("transport_open_requested", new
        {
            devicePath = devicePath,
            transport = _inner.GetType().FullName
        });
        try
        {
            bool opened = await _inner.OpenAsync(devicePath, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            _audit.Write("transport_open_result", new { opened = opened });
            return opened;
        }
        catch (Exception exception)
        {
            _audit.Write("transport_open_failed", null, exception);
            throw;
        }
    }

    public async Task WriteEp2Async(byte[] data, CancellationToken cancellationToken = default(CancellationToken))
    {
        // A new id per call ties together the requested, completed and failed records of this one
        // write.
        string transaction = Guid.NewGuid().ToString("N");
        _audit.Frame("ep2_write_requested", data, transaction);
        try
        {
            await _inner.WriteEp2Async(data, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            _audit.Frame("ep2_write_api_completed", data, transaction);
            _audit.CompletedWrite(data, transaction);
            // Each qualifying write restarts the clock and resets the throttle, so the elapsedMs
            // values in samples are measured from the latest such write.
            if (_samplePositions && data.Length >= 2 && data[0] == 134)
            {
                _positionWatch = Stopwatch.StartNew();
                _lastPositionSample = -20L;
            }
        }
        catch (Exception exception)
        {
            _audit.Write("ep2_write_failed", new { transaction = transaction }, exception);
            throw;
        }
    }

    public async Task<int> ExchangeEp2Ep6Async(byte[] request, byte[] response, int timeoutMilliseconds, CancellationToken cancellationToken = default(CancellationToken))
    {
        string transaction = Guid.NewGuid().ToString("N");
        _audit.Frame("exchange_requested", request, transaction);
        try
        {
            // The NotSupportedException thrown here is caught below, so it is also logged as
            // exchange_failed before it propagates.
            ICC3DPrequeuedUsbTransport? prequeued = _inner as ICC3DPrequeuedUsbTransport;
            if (prequeued == null)
            {
                throw new NotSupportedException("The CC3D executor requires EP6-prequeued transactions.");
            }

            int received = await prequeued.ExchangeEp2Ep6Async(request, response, timeoutMilliseconds, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            _audit.Write("exchange_result", new
            {
                transaction = transaction,
                received = received
            });
            // The response bytes are logged only when the count fits the buffer; a negative or
            // over-long count is recorded only as a number in exchange_result.
            if (received >= 0 && received <= response.Length)
            {
                _audit.Frame("exchange_response", response.AsSpan(0, received).ToArray(), transaction);
            }
            if (received > 0)
            {
                // A failed position sample throws from here, so an exchange that itself succeeded
                // still surfaces as exchange_failed to the caller.
                await SamplePositionAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            return received;
        }
        catch (Exception exception)
        {
            _audit.Write("exchange_failed", new { transaction = transaction }, exception);
            throw;
        }
    }

    public async Task<int> TransactEp6FirstAsync(byte[] request, byte[] responseBuffer, int offset, int count, int timeoutMilliseconds, CancellationToken cancellationToken = default(CancellationToken))
    {
        string transaction = Guid.NewGuid().ToString("N");
        _audit.Frame("transaction_requested", request, transaction);
        try
        {
            int received = await _inner.TransactEp6FirstAsync(request, responseBuffer, offset, count, timeoutMilliseconds, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            _audit.Write("transaction_result", new
            {
                transaction = transaction,
                received = received
            });
            if (received >= 0 && received <= count)
            {
                _audit.Frame("transaction_response", responseBuffer.AsSpan(offset, received).ToArray(), transaction);
            }
            if (received > 0)
            {
                await SamplePositionAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            return received;
        }
        catch (Exception exception)
        {
            _audit.Write("transaction_failed", new { transaction = transaction }, exception);
            throw;
        }
    }

    /// <summary>
    /// Goes to _inner directly, so the sample query is not recorded as a transaction_* entry; it
    /// gets its own position_sample_* records instead.
    /// </summary>
    private async Task SamplePositionAsync(byte[] precedingRequest, CancellationToken ct)
    {
        // Skips sampling when it is disabled, the clock has not started, the preceding request is
        // not a 144 or 147 frame, or less than 20 ms have passed since the last sample.
        if (!_samplePositions || _positionWatch == null || precedingRequest.Length < 2 || (precedingRequest[0] != 144 && precedingRequest[0] != 147) || _positionWatch.ElapsedMilliseconds - _lastPositionSample < 20)
        {
            return;
        }

        // The timestamp is stored before the query, so a query that throws still counts toward the
        // 20 ms throttle.
        _lastPositionSample = _positionWatch.ElapsedMilliseconds;
        byte[] request = new byte[2] { 161, 2 };
        byte[] reply = new byte[512];
        string transaction = Guid.NewGuid().ToString("N");
        _audit.Frame("position_sample_requested", request, transaction);
        int received = await _inner.TransactEp6FirstAsync(request, reply, 0, reply.Length, 1000, ct).ConfigureAwait(false);
        // Only an 8-byte reply whose first two bytes are 161 and 8 is accepted; anything else
        // throws instead of logging coordinates.
        if (received != 8 || reply[0] != 161 || reply[1] != 8)
        {
            throw new InvalidDataException("CC3D A1 diagnostic response does not match the documented 8-byte position frame.");
        }

        _audit.Frame("position_sample_response", reply.AsSpan(0, received).ToArray(), transaction);
        // X, Y and Z are read as signed big-endian 16-bit values at offsets 2, 4 and 6 of the
        // reply.
        _audit.Write("galvo_position_sample", new
        {
            elapsedMs = _positionWatch.ElapsedMilliseconds,
            x = CC3DBigEndian.ReadInt16(reply.AsSpan(2, 2)),
            y = CC3DBigEndian.ReadInt16(reply.AsSpan(4, 2)),
            z = CC3DBigEndian.ReadInt16(reply.AsSpan(6, 2)),
            source = "CC3D_A1_CONTROLLER_POSITION",
            physicalMotionVerified = false
        });
    }

    public async Task<int> ReadEp6Async(byte[] buffer, int offset, int count, int timeoutMilliseconds, CancellationToken cancellationToken = default(CancellationToken))
    {
        _audit.Write("ep6_read_requested", new
        {
            count = count,
            timeoutMilliseconds = timeoutMilliseconds
        });
        try
        {
            int received = await _inner.ReadEp6Async(buffer, offset, count, timeoutMilliseconds, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            _audit.Write("ep6_read_result", new { received = received });
            if (received >= 0 && received <= count)
            {
                _audit.Frame("ep6_read_response", buffer.AsSpan(offset, received).ToArray());
            }

            return received;
        }
        catch (Exception exception)
        {
            _audit.Write("ep6_read_failed", null, exception);
            throw;
        }
    }

    public void ResetPipes()
    {
        _audit.Write("reset_pipes_requested");
        _inner.ResetPipes();
    }

    public void Dispose()
    {
        // The inner transport is disposed first, so the transport_disposed record is written only
        // after that call returns without throwing.
        _inner.Dispose();
        _audit.Write("transport_disposed");
    }
}

/// <summary>
/// Counts motion frames (opcodes 60, 62, 64, 66) whose USB write completed and hashes their bytes
/// in order. It also tracks sign changes and deltas between consecutive positions. Snapshot
/// compares the count and hash with the compiled ones.
/// </summary>
internal sealed class CC3DMotionWriteAudit : IDisposable
{
    /// <summary>
    /// Comes either from hashing the trace's motion frames in the constructor or from
    /// BindCompilation; with no trace it is the hash of an empty stream until bound.
    /// </summary>
    private string _compiledHash;

    private int _compiledCount;

    private bool _hasCompilation;

    private int _count;

    private int _xCrossings;

    private int _yCrossings;

    private int _zCrossings;

    private int _crossingSegments;

    private int _largeDeltaCount;

    private int _maxDx;

    private int _maxDy;

    private int _maxDz;

    /// <summary>
    /// Null until the first motion frame arrives, so the first frame adds no crossing or delta.
    /// </summary>
    private (short X, short Y, short Z)? _previous;

    private bool _invalid;

    private readonly CC3DProtocolTraceExporter.TraceHashStream _completed = new CC3DProtocolTraceExporter.TraceHashStream();

    private readonly List<object> _crossingExamples = new List<object>();

    internal CC3DMotionWriteAudit(CC3DProtocolTraceDocument? trace)
    {
        // A non-null trace counts as a compilation even if it contains no motion statements, and
        // such a trace blocks a later BindCompilation.
        _hasCompilation = trace != null;
        using CC3DProtocolTraceExporter.TraceHashStream compiled = new CC3DProtocolTraceExporter.TraceHashStream();
        if (trace != null)
        {
            foreach (CC3DProtocolStatement item in trace.Statements)
            {
                if (IsMotion(item.Opcode))
                {
                    ReadOnlySpan<byte> frame = item.FrameBytes;
                    // A malformed motion statement in the trace throws here and stops
                    // construction.
                    RequireMotionFrame(frame);
                    compiled.Write(frame);
                    _compiledCount++;
                }
            }
        }

        _compiledHash = compiled.CurrentHash();
    }

    internal static bool IsMotion(byte opcode)
    {
        return opcode switch
        {
            60 or 62 or 64 or 66 => true, 
            _ => false, 
        };
    }

    /// <summary>
    /// Allowed once and only when no trace was given; count must be positive and hash must be
    /// exactly 64 characters, and a null hash also throws.
    /// </summary>
    internal void BindCompilation(int count, string hash)
    {
        if (_hasCompilation || count <= 0 || hash?.Length != 64)
        {
            throw new InvalidOperationException("Invalid or repeated incremental motion compilation binding.");
        }

        _compiledCount = count;
        _compiledHash = hash;
        _hasCompilation = true;
    }

    internal void CompletedFrame(ReadOnlySpan<byte> frame)
    {
        // Non-motion frames are ignored; an empty span throws on frame[0] before this check can
        // pass.
        if (!IsMotion(frame[0]))
        {
            return;
        }

        RequireMotionFrame(frame);
        // Frames are hashed in arrival order, so the same frames sent in a different order give a
        // different completedHash.
        _completed.Write(frame);
        _count++;
        short x = BinaryPrimitives.ReadInt16BigEndian(frame.Slice(2, 2));
        short y = BinaryPrimitives.ReadInt16BigEndian(frame.Slice(4, 2));
        short z = BinaryPrimitives.ReadInt16BigEndian(frame.Slice(6, 2));
        if (_previous.HasValue)
        {
            (short, short, short) previous = _previous.GetValueOrDefault();
            int dx = x - previous.Item1;
            int dy = y - previous.Item2;
            int dz = z - previous.Item3;
            bool crossesX = CrossesZero(previous.Item1, x);
            bool crossesY = CrossesZero(previous.Item2, y);
            bool crossesZ = CrossesZero(previous.Item3, z);
            if (crossesX)
            {
                _xCrossings++;
            }

            if (crossesY)
            {
                _yCrossings++;
            }

            if (crossesZ)
            {
                _zCrossings++;
            }

            // A segment that crosses on several axes increments each axis counter but adds one to
            // _crossingSegments.
            if (crossesX || crossesY || crossesZ)
            {
                _crossingSegments++;
            }

            _maxDx = Math.Max(_maxDx, Math.Abs(dx));
            _maxDy = Math.Max(_maxDy, Math.Abs(dy));
            _maxDz = Math.Max(_maxDz, Math.Abs(dz));
            if (dx < -32768 || dx > 32767 || dy < -32768 || dy > 32767 || dz < -32768 || dz > 32767)
            {
                _largeDeltaCount++;
            }

            // At most 64 examples are kept. motionIndex is _count after the increment, so the
            // first frame is index 1 and the earliest possible example is index 2. The wireWords
            // show the two's-complement bits, for example -1 becomes FFFF. steps is the signed
            // big-endian 32-bit value at bytes 8 to 11.
            if ((crossesX || crossesY || crossesZ) && _crossingExamples.Count < 64)
            {
                _crossingExamples.Add(new
                {
                    motionIndex = _count,
                    opcode = $"0x{frame[0]:X2}",
                    from = new
                    {
                        x = previous.Item1,
                        y = previous.Item2,
                        z = previous.Item3
                    },
                    to = new
                    {
                        x = x,
                        y = y,
                        z = z
                    },
                    delta = new
                    {
                        x = dx,
                        y = dy,
                        z = dz
                    },
                    wireWords = new
                    {
                        x = $"{(ushort)x:X4}",
                        y = $"{(ushort)y:X4}",
                        z = $"{(ushort)z:X4}"
                    },
                    steps = BinaryPrimitives.ReadInt32BigEndian(frame.Slice(8, 4)),
                    frame = Convert.ToHexString(frame)
                });
            }
        }

        _previous = (x, y, z);
    }

    internal void Invalidate()
    {
        _invalid = true;
    }

    /// <summary>
    /// A match requires a compilation, no Invalidate call, equal counts and exactly equal hash
    /// strings; any one failure reports false.
    /// </summary>
    internal object Snapshot()
    {
        string completedHash = _completed.CurrentHash();
        // crossingExamplesTruncated is true when more crossing segments were seen than the 64
        // examples kept.
        return new
        {
            contract = "CC3D_SIGNED_I16_BIG_ENDIAN_3C_3E_40_42",
            evidence = "USB_WRITE_API_COMPLETED_NOT_PHYSICAL_OUTPUT",
            compiledMotionCount = _compiledCount,
            completedWriteMotionCount = _count,
            compiledMotionSha256 = _compiledHash,
            completedWriteMotionSha256 = completedHash,
            matchesCompiledMotion = (_hasCompilation && !_invalid && _count == _compiledCount && completedHash == _compiledHash),
            invalidFrameObserved = _invalid,
            crossZero = new
            {
                x = _xCrossings,
                y = _yCrossings,
                z = _zCrossings
            },
            maxAbsDelta = new
            {
                x = _maxDx,
                y = _maxDy,
                z = _maxDz
            },
            deltaExceedsSigned16Count = _largeDeltaCount,
            crossingExamples = _crossingExamples,
            crossingExamplesTruncated = (_crossingSegments > _crossingExamples.Count),
            physicalStartPositionVerified = false,
            physicalMotionVerified = false,
            opticalEmissionVerified = false
        };
    }

    /// <summary>
    /// Zero counts as non-negative: -1 to 0 is a crossing, but 0 to 5 and 0 to -0 are not.
    /// </summary>
    private static bool CrossesZero(short from, short to)
    {
        return (from < 0 && to >= 0) || (from >= 0 && to < 0);
    }

    private static void RequireMotionFrame(ReadOnlySpan<byte> frame)
    {
        // Checks the length is 16, byte 1 is 16 and byte 0 is a motion opcode; any mismatch throws
        // instead of being recorded.
        if (frame.Length != 16 || frame[1] != 16 || !IsMotion(frame[0]))
        {
            throw new InvalidOperationException("CC3D motion audit requires one complete 16-byte XYZ frame.");
        }
    }

    public void Dispose()
    {
        // Only the completed-write stream is kept for disposal; the compiled stream is disposed by
        // the using statement at the end of the constructor.
        _completed.Dispose();
    }
}
