using System.Globalization;
using System.Text;
using TELVIBEX.Core.Laser.Usb;

namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// [V3PointTrace]: writes every point actually submitted to the board as one CSV row, in send
/// order, into the trace directory (TELVIBEX_POINT_TRACE). Field coordinates are given both as the
/// 16-bit DAC value and in millimetres about the field centre.
/// </summary>
internal sealed class V3PointTraceWriter : IDisposable
{
    private readonly StreamWriter _writer;
    private readonly double _fieldSizeMm;

    private V3PointTraceWriter(string filePath, StreamWriter writer, double fieldSizeMm)
    {
        FilePath = filePath;
        _writer = writer;
        _fieldSizeMm = fieldSizeMm;
    }

    internal string FilePath { get; }

    /// <summary>Null when tracing is off (no directory) or the file cannot be created.</summary>
    internal static V3PointTraceWriter? TryCreate(string? directory, string transport, double fieldSizeMm,
        uint pwmPeriod, uint qPulseCycles, byte laserType, uint flags)
    {
        if (string.IsNullOrWhiteSpace(directory)) return null;
        try
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory,
                $"v3_point_trace_{transport}_{DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture)}.csv");
            var writer = new StreamWriter(path, false, new UTF8Encoding(false));
            writer.WriteLine(FormattableString.Invariant(
                $"# transport={transport}, fieldSizeMm={fieldSizeMm}, pwmPeriod={pwmPeriod}, qPulseCycles={qPulseCycles}, laserType={laserType}, flags=0x{flags:X}"));
            writer.WriteLine("index,x,y,x_mm,y_mm,hold_cycles,laser,power,seq,refill,fifo_fill,flush_ms");
            return new V3PointTraceWriter(path, writer, fieldSizeMm);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Records count points from start; sentBefore is the number of points sent before this batch,
    /// so rows are numbered across batches. fifoFill is -1 when no status was known.
    /// </summary>
    internal void RecordBatch(IReadOnlyList<ILaserProtocol.V3Point> points, int start, int count, long sentBefore,
        int fifoFill, double flushMs, bool[]? refill = null)
    {
        for (int i = 0; i < count; i++)
        {
            var p = points[start + i];
            _writer.WriteLine(FormattableString.Invariant(
                $"{sentBefore + i},{p.X},{p.Y},{ToMm(p.X):F4},{ToMm(p.Y):F4},{p.HoldCycles},{(p.LaserEn ? 1 : 0)},{p.Power},{p.Seq},{(refill is not null && refill[i] ? 1 : 0)},{fifoFill},{flushMs:F3}"));
        }
        _writer.Flush();
    }

    public void Dispose() => _writer.Dispose();

    private double ToMm(ushort dac) => (dac - 32768.0) * _fieldSizeMm / 65535.0;
}
