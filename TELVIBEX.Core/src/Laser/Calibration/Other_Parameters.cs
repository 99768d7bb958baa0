/*
 * Holds the data for field correction: camera calibration points grouped into layers, and an area
 * correction that moves a millimetre point through offset, rotation, mirroring, swap, scaling,
 * shear, trapezoid and barrel terms. Cc3dAreaCorrectionParameters is the mutable, persisted set.
 * Cc3dAreaCorrection copies and validates that set once in its constructor, then precomputes the
 * rotation, the normalization factor and a SHA-256 fingerprint. MapPointMm then throws rather than
 * return a singular or non-finite point.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;

#endregion

namespace TELVIBEX.Core.Laser.Calibration
{
    #region Camera
    /// <summary>
    /// One grid node of a calibration layer, addressed by row and column, holding where the point
    /// should land and where it was measured.
    /// </summary>
    public class CalibrationPoint
    {
        public int RowIndex { get; set; }
        public int ColIndex { get; set; }
        public double IdealX { get; set; }
        public double IdealY { get; set; }
        public double MeasuredX { get; set; }
        public double MeasuredY { get; set; }
        /// <summary>
        /// Derived as measured minus ideal, so a point measured at 10.2 with ideal 10.0 gives +0.2.
        /// JsonIgnore keeps the derived errors out of the JSON, so only the raw coordinates are
        /// stored.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore] public double ErrorX => MeasuredX - IdealX;
        [System.Text.Json.Serialization.JsonIgnore] public double ErrorY => MeasuredY - IdealY;
    }
    /// <summary>
    /// One calibration layer at a physical Z height. Points starts as an empty list rather than
    /// null, so an empty layer can be enumerated directly.
    /// </summary>
    public class CorrectionLayerData
    {
        public string LayerName { get; set; }
        public double PhysicalZ { get; set; }
        public int GridRows { get; set; }
        public int GridCols { get; set; }
        public double FieldSize { get; set; }
        public List<CalibrationPoint> Points { get; set; } = new List<CalibrationPoint>();
    }
    #endregion
}

namespace TELVIBEX.Core.Laser.Calibration
{
    using System.Security.Cryptography;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using TELVIBEX.Common.Serialization;

    /// <summary>
    /// Persisted parameters of the area correction.
    ///
    /// * Offset, Angle and each barrel/pincushion/trapezoid control are independent values; a double zero
    ///   offset or angle is an actual target value.
    /// * XScale/YScale are percentages in 1..1000 with 100 as identity.
    /// * ReverseX/ReverseY/SwapXY are applied after the rotation, reversing first and swapping last.
    /// * X/Y R^4 coefficients multiply the normalized coordinates, not the mm coordinates.
    /// </summary>

    [SerializeType]
    public sealed class Cc3dAreaCorrectionParameters
    {
        [SerializeMember] public double OffsetXMm { get; set; }
        [SerializeMember] public double OffsetYMm { get; set; }
        [SerializeMember] public double AngleDeg { get; set; }
        /// <summary>
        /// The defaults are neutral: scales at 100, the linear coefficients at 1, and offsets,
        /// angle and R4 terms at 0. With these defaults Cc3dAreaCorrection reports IsIdentity.
        /// </summary>
        [SerializeMember] public double XScalePercent { get; set; } = 100.0;
        [SerializeMember] public double YScalePercent { get; set; } = 100.0;
        [SerializeMember] public bool ReverseX { get; set; }
        [SerializeMember] public bool ReverseY { get; set; }
        [SerializeMember] public bool SwapXY { get; set; }
        [SerializeMember] public double XBarrelCoef { get; set; } = 1.0;
        [SerializeMember] public double YBarrelCoef { get; set; } = 1.0;
        [SerializeMember] public double XPincushionCoef { get; set; } = 1.0;
        [SerializeMember] public double YPincushionCoef { get; set; } = 1.0;
        [SerializeMember] public double XTrapezoidCoef { get; set; } = 1.0;
        [SerializeMember] public double YTrapezoidCoef { get; set; } = 1.0;
        [SerializeMember] public double XBarrelR4Coef { get; set; }
        [SerializeMember] public double YBarrelR4Coef { get; set; }

        /// <summary>
        /// Shallow member copy. Every property is a double or a bool, so the copy shares nothing
        /// with the source.
        /// </summary>
        public Cc3dAreaCorrectionParameters Clone()
            => (Cc3dAreaCorrectionParameters)MemberwiseClone();

        public void Validate()
        {
            // Bounds are inclusive, and the finiteness test comes first. NaN would fail neither
            // comparison, so without it NaN would pass.
            static void Range(string name, double value, double min, double max)
            {
                if (!double.IsFinite(value) || value < min || value > max)
                {
                    throw new InvalidDataException($"区域参数 {name} 必须在 {min}～{max} 范围内，且为有限数值。");
                }
            }
            Range(nameof(OffsetXMm), OffsetXMm, -10000, 10000);
            Range(nameof(OffsetYMm), OffsetYMm, -10000, 10000);
            Range(nameof(AngleDeg), AngleDeg, -360000, 360000);
            Range(nameof(XScalePercent), XScalePercent, 1, 1000);
            Range(nameof(YScalePercent), YScalePercent, 1, 1000);
            Range(nameof(XBarrelCoef), XBarrelCoef, .5, 1.5);
            Range(nameof(YBarrelCoef), YBarrelCoef, .5, 1.5);
            Range(nameof(XPincushionCoef), XPincushionCoef, .5, 1.5);
            Range(nameof(YPincushionCoef), YPincushionCoef, .5, 1.5);
            Range(nameof(XTrapezoidCoef), XTrapezoidCoef, .5, 1.5);
            Range(nameof(YTrapezoidCoef), YTrapezoidCoef, .5, 1.5);
            Range(nameof(XBarrelR4Coef), XBarrelR4Coef, -.1, .1);
            Range(nameof(YBarrelR4Coef), YBarrelR4Coef, -.1, .1);
        }
    }

    /// <summary>
    /// Immutable area correction for one parameter set and its field size.  Its hash identifies the
    /// parameters together with the field.
    ///
    /// There is deliberately no bridge from this class to <see cref="CorrectionLayerData"/>.
    /// </summary>
    public sealed class Cc3dAreaCorrection
    {
        /// <summary>
        /// Private validated copy that is never handed out directly. ParametersSnapshot clones it
        /// again, so callers cannot change a built correction.
        /// </summary>
        private readonly Cc3dAreaCorrectionParameters _p;
        private readonly double _cos, _sin, _normalizedPerMm;
        public double FieldMm { get; }
        public string Sha256 { get; }
        public Cc3dAreaCorrectionParameters ParametersSnapshot => _p.Clone();
        public bool IsIdentity { get; }
        public bool IsNonlinear { get; }

        public Cc3dAreaCorrection(Cc3dAreaCorrectionParameters parameters, double fieldMm)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            // Cloning before validating means the object that is checked and used is the one kept,
            // unaffected by later edits to the caller's instance.
            _p = parameters.Clone();
            _p.Validate();
            if (!double.IsFinite(fieldMm) || fieldMm <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(fieldMm));
            }
            FieldMm = fieldMm;
            // The C# remainder keeps the sign, so 370 becomes 10 degrees and -450 becomes -90.
            double radians = _p.AngleDeg % 360 * Math.PI / 180;
            _cos = Math.Cos(radians);
            _sin = Math.Sin(radians);
            // Converts millimetres to a unit where ±1 is about half the field. With a 110 mm
            // field, 55 mm gives 55 × 65535 / 32768 / 110 ≈ 0.99998, the same ratio MmToDac uses
            // around its 32768 centre.
            _normalizedPerMm = 65535.0 / 32768 / fieldMm;
            // fieldMm is already finite and positive, but an extreme value can still overflow the
            // quotient to infinity or underflow it to zero.
            if (!double.IsFinite(_normalizedPerMm) || _normalizedPerMm <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(fieldMm),
                    "The field cannot be represented by the area normalization.");
            }
            // Pincushion coefficients are left out because they only add a linear shear. Barrel,
            // trapezoid and R4 terms make the mapping depend on position.
            IsNonlinear = _p.XBarrelCoef != 1 || _p.YBarrelCoef != 1
                || _p.XTrapezoidCoef != 1 || _p.YTrapezoidCoef != 1
                || _p.XBarrelR4Coef != 0 || _p.YBarrelR4Coef != 0;
            // Identity also needs zero offsets, a whole number of turns (720 counts), no mirroring
            // or swap, 100% scales and neutral pincushion. MapPointMm then returns its input
            // unchanged.
            IsIdentity = !IsNonlinear && _p.OffsetXMm == 0 && _p.OffsetYMm == 0
                && _p.AngleDeg % 360 == 0 && !_p.ReverseX && !_p.ReverseY && !_p.SwapXY
                && _p.XScalePercent == 100 && _p.YScalePercent == 100
                && _p.XPincushionCoef == 1 && _p.YPincushionCoef == 1;
            // The digest covers a schema tag, the field size and the validated parameters, so the
            // same parameters on a different field hash differently. The result is lowercase hex.
            Sha256 = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                new { schema = "CC3D_AREA_MM_V1", fieldMm, parameters = _p }))).ToLowerInvariant();
        }

        public (double X, double Y) MapPointMm(double x, double y)
        {
            if (!double.IsFinite(x) || !double.IsFinite(y))
            {
                throw new InvalidDataException("区域校正输入坐标必须为有限数值。");
            }
            if (IsIdentity)
            {
                return (x, y);
            }
            var op = _p;
            x += op.OffsetXMm;
            y += op.OffsetYMm;
            // With AngleDeg 90, cos is 0 and sin is 1, so (1, 0) maps to (0, -1).
            double rx = x * _cos + y * _sin;
            double ry = -x * _sin + y * _cos;
            x = rx;
            y = ry;
            if (op.ReverseX)
            {
                x = -x;
            }
            if (op.ReverseY)
            {
                y = -y;
            }
            // The swap comes after both reversals, so ReverseX together with SwapXY negates the
            // value that ends up on Y.
            if (op.SwapXY)
            {
                (x, y) = (y, x);
            }
            x = x * op.XScalePercent / 100;
            y = y * op.YScalePercent / 100;
            // Shear from the pincushion controls: with XPincushionCoef 0.9, sx = x − 0.1·y.
            double sx = x - y * (1 - op.XPincushionCoef);
            double sy = y - x * (1 - op.YPincushionCoef);
            // The trapezoid scale on one axis grows with the other axis. With a 100 mm field,
            // XTrapezoidCoef 0.9 and sy 50, denX = 1 + 2·50·0.1/100 = 1.1, so x shrinks by 1/1.1.
            double denX = 1 + 2 * sy * (1 - op.XTrapezoidCoef) / FieldMm;
            double denY = 1 + 2 * sx * (1 - op.YTrapezoidCoef) / FieldMm;
            // A finite first-order mirror pole is physically distinct from arbitrary transformed
            // coordinate magnitude.  Fail the whole open instead of submitting a fabricated path.
            if (denX <= 1e-6 || denY <= 1e-6)
            {
                throw new InvalidDataException("区域梯形参数使轨迹跨越投影奇点，未生成下发路径。");
            }
            x = sx / denX;
            y = sy / denY;
            double normalizedX = x * _normalizedPerMm;
            double normalizedY = y * _normalizedPerMm;
            double r2x = normalizedX * normalizedX, r2y = normalizedY * normalizedY;
            // Each axis is scaled by a polynomial in the other axis's normalized value, so one
            // coefficient gives the same relative distortion at the same fraction of any field.
            // XBarrelCoef 1.1 at normalized y 1 multiplies x by 1.1, plus XBarrelR4Coef times y⁴.
            x = sx / denX * (1 + (op.XBarrelCoef - 1) * r2y + op.XBarrelR4Coef * r2y * r2y);
            y = sy / denY * (1 + (op.YBarrelCoef - 1) * r2x + op.YBarrelR4Coef * r2x * r2x);
            if (!double.IsFinite(x) || !double.IsFinite(y))
            {
                throw new InvalidDataException("区域校正产生无效坐标，未生成下发路径。");
            }
            return (x, y);
        }
    }
}
