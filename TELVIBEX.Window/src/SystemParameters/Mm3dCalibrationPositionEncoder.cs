/*
 * Converts trial points into CC3D encoded positions. X and Y go through either native millimetre
 * encoding or signed DAC conversion, and Z is scaled by the span. A 3D correction value comes from
 * the grid only when the grid has Z data, and is 0 otherwise.
 */
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Occt;
using static TELVIBEX.Window.SystemParameters.Mm3dCalibrationTrialRunner;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// Caches the two most recently encoded points so that a point repeated
/// right after itself or its predecessor reuses the earlier encoding.
/// </summary>
internal sealed class Mm3dCalibrationPositionEncoder
{
    private readonly Mm3dCorGrid _grid;
    private readonly double _span;
    private readonly bool _native;
    private readonly bool _hasZ;
    private Pnt _first;
    private Pnt _second;
    private CC3DEncodedPosition _firstValue;
    private CC3DEncodedPosition _secondValue;
    private int _count;

    internal Mm3dCalibrationPositionEncoder(Mm3dCorGrid grid, double span, bool native)
    {
        _grid = grid;
        _span = span;
        _native = native;
        _hasZ = grid.HasZ;
    }

    internal CC3DEncodedPosition Encode(Pnt point)
    {
        // Uses exact coordinate equality against the most recent point, then the one before;
        // _count keeps unfilled slots from matching.
        if (_count > 0 && Same(point, _first)) return _firstValue;
        if (_count > 1 && Same(point, _second)) return _secondValue;
        short x = _native ? EncodeNativeMillimetres(point.X, _span) : CC3DProtocolTraceExporter.MillimetresToSignedDac(point.X, _span);
        short y = _native ? EncodeNativeMillimetres(point.Y, _span) : CC3DProtocolTraceExporter.MillimetresToSignedDac(point.Y, _span);
        // Z maps the span to 65536 counts, e.g. 0.05 mm with a 100 mm span gives 32.768, rounded
        // to 33; a result outside the short range throws.
        short z = checked((short)Math.Round(point.Z * 65536 / _span));
        int signed3d = 0;
        if (_hasZ) _grid.Apply3D(x, y, 0, out signed3d);
        var value = new CC3DEncodedPosition(x, y, z, z, signed3d);
        // Shifts the newest entry into the older slot, so at most two points are remembered.
        _second = _first;
        _secondValue = _firstValue;
        _first = point;
        _firstValue = value;
        _count = Math.Min(2, _count + 1);
        return value;
    }

    private static bool Same(Pnt a, Pnt b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
}
