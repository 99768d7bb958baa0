using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Exchange.LightBurn;

/// <summary>
/// Reads a Ruida controller job (.rd): the bytes are unscrambled, then the moves and cuts become
/// polylines, one path body per run of cuts on the pen of the current layer. Layer speed, power
/// and colour become pen settings. Commands are one byte with the top bit set; their data bytes
/// carry 7 bits each, so any other command is stepped over up to the next command byte.
/// The layout follows the format's public description: no file of this project shows it.
/// </summary>
internal static class RuidaRdReader
{
    private const byte Magic = 0x88;

    public static LightBurnImportResult Read(byte[] data)
    {
        var bytes = new byte[data.Length];
        for (int i = 0; i < data.Length; i++)
            bytes[i] = _Unscramble(data[i]);

        var result = new LightBurnImportResult();
        var reader = new Reader(bytes, result);
        reader.Run();
        return result;
    }

    /// <summary>
    /// The reverse of the file's byte scrambling: subtract one, xor with the magic byte, swap the
    /// top and bottom bits.
    /// </summary>
    private static byte _Unscramble(byte value)
    {
        int b = (value - 1) & 0xFF;
        b ^= Magic;
        int top = b & 0x80, bottom = b & 0x01;
        return (byte)((b & 0x7E) | (top >> 7) | (bottom << 7));
    }

    private sealed class Reader(byte[] data, LightBurnImportResult result)
    {
        private int _Position;
        private int _Layer;
        private Pnt2d _Current;
        private List<Pnt2d>? _Run;

        public void Run()
        {
            while (_Position < data.Length)
            {
                byte command = data[_Position++];
                switch (command)
                {
                    case 0x88: _MoveTo(new Pnt2d(_Absolute(), _Absolute())); break;
                    case 0x89: _MoveTo(_Current.Translated(new Vec2d(_Relative(), _Relative()))); break;
                    case 0x8A: _MoveTo(_Current.Translated(new Vec2d(_Relative(), 0))); break;
                    case 0x8B: _MoveTo(_Current.Translated(new Vec2d(0, _Relative()))); break;
                    case 0xA8: _CutTo(new Pnt2d(_Absolute(), _Absolute())); break;
                    case 0xA9: _CutTo(_Current.Translated(new Vec2d(_Relative(), _Relative()))); break;
                    case 0xAA: _CutTo(_Current.Translated(new Vec2d(_Relative(), 0))); break;
                    case 0xAB: _CutTo(_Current.Translated(new Vec2d(0, _Relative()))); break;
                    case 0xCA when _Peek() == 0x02:
                        _Position++;
                        _EndRun();
                        _Layer = _Byte();
                        break;
                    case 0xCA when _Peek() == 0x06:
                        _Position++;
                        {
                            var pen = result.GetOrCreatePen(_Byte());
                            // The colour is stored 0x00BBGGRR.
                            long color = _Number(5);
                            pen.ColorArgb = 0xFF000000u | (uint)((color & 0xFF) << 16) | (uint)(color & 0xFF00) | (uint)((color >> 16) & 0xFF);
                        }
                        break;
                    case 0xC9 when _Peek() == 0x04:
                        _Position++;
                        // Layer speed in µm/s.
                        result.GetOrCreatePen(_Byte()).SpeedMmPerSecond = _Number(5) / 1000.0;
                        break;
                    case 0xC6 when _Peek() is 0x31 or 0x32:
                    {
                        bool minimum = data[_Position++] == 0x31;
                        var pen = result.GetOrCreatePen(_Byte());
                        // Power is a 14-bit fraction of full power.
                        double percent = _Number(2) * 100.0 / 0x3FFF;
                        if (minimum)
                            pen.MinPowerPercent = percent;
                        else
                            pen.MaxPowerPercent = percent;
                        break;
                    }
                    case 0xD7:
                        // End of the job.
                        _EndRun();
                        return;
                    default:
                        _SkipData();
                        break;
                }
            }
            _EndRun();
        }

        private void _MoveTo(Pnt2d point)
        {
            _EndRun();
            _Current = point;
        }

        private void _CutTo(Pnt2d point)
        {
            _Run ??= [_Current];
            _Run.Add(point);
            _Current = point;
        }

        private void _EndRun()
        {
            if (_Run == null)
                return;
            var points = _Run;
            _Run = null;
            var path = new CurvePath { IsClosed = points.Count > 2 && points[0].Distance(points[^1]) < 1e-6 };
            for (int i = 1; i < points.Count; i++)
            {
                if (points[i - 1].Distance(points[i]) > 1e-9)
                    path.Segments.Add(new LineSegment(points[i - 1], points[i]));
            }
            if (path.Segments.Count == 0)
                return;
            result.GetOrCreatePen(_Layer);
            var body = Body.CreateForImport(new PathCurve { BakedCurvePaths = SerializePaths([path]) }, "Path");
            body.PenNumber = Math.Clamp(_Layer, 0, 255);
            result.Bodies.Add(body);
        }

        private int _Peek() => _Position < data.Length ? data[_Position] : -1;

        private int _Byte()
        {
            if (_Position >= data.Length)
                throw new InvalidDataException("The Ruida file ends inside a command.");
            return data[_Position++] & 0x7F;
        }

        /// <summary>
        /// A big-endian number of count 7-bit bytes.
        /// </summary>
        private long _Number(int count)
        {
            long value = 0;
            for (int i = 0; i < count; i++)
                value = (value << 7) | (uint)_Byte();
            return value;
        }

        /// <summary>
        /// An absolute coordinate: 5 bytes, a 32-bit signed number of µm, in mm.
        /// </summary>
        private double _Absolute() => unchecked((int)_Number(5)) / 1000.0;

        /// <summary>
        /// A relative coordinate: 2 bytes, a 14-bit signed number of µm, in mm.
        /// </summary>
        private double _Relative()
        {
            long value = _Number(2);
            if (value >= 0x2000)
                value -= 0x4000;
            return value / 1000.0;
        }

        private void _SkipData()
        {
            while (_Position < data.Length && data[_Position] < 0x80)
                _Position++;
        }
    }
}
