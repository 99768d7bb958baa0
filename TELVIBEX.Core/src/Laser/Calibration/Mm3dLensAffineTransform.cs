/*
 * Turns lens geometry into a two-dimensional affine map in millimetres. The constructor first
 * checks that every geometry value is finite, the field is positive and neither scale is zero. It
 * then hashes the eight values, serialized as JSON, with SHA-256 and folds scale, offset and
 * rotation about a centre into six coefficients. FromBoundLens also requires the lens to match the
 * working field and its recorded source hash to equal an expected 64-character value, and it
 * copies that hash into SourceSha256. MapPointMm applies the coefficients to each point, or
 * returns the point unchanged when the geometry is an identity.
 */
namespace TELVIBEX.Core.Laser.Calibration
{
    using System.Security.Cryptography;
    using System.Text.Json;

    /// <summary>
    /// Affine lens geometry identified by a SHA-256 of its parameters.
    /// Rotation angles are given in degrees.
    /// </summary>
    public sealed class Mm3dLensAffineTransform
    {
        public double FieldMm { get; }

        /// <summary>
        /// Together these six fields give x' = xx·x + yx·y + tx and y' = xy·x + yy·y + ty, as
        /// evaluated in MapPointMm.
        /// </summary>
        readonly double _xx;
        readonly double _yx;
        readonly double _xy;
        readonly double _yy;
        readonly double _tx;
        readonly double _ty;

        public bool IsIdentity { get; }
        public string ParameterSha256 { get; }
        /// <summary>
        /// Stays empty for a transform built directly from geometry; only FromBoundLens sets it.
        /// </summary>
        public string SourceSha256 { get; private init; } = string.Empty;

        public Mm3dLensAffineTransform(
            Mm3dLensGeometry geometry)
        {
            ArgumentNullException.ThrowIfNull(geometry);
            foreach (double value in new[]
            {
                geometry.FieldMm, geometry.ScaleX,
                geometry.ScaleY, geometry.OffsetX,
                geometry.OffsetY, geometry.RotateAngle,
                geometry.RotateCenterX, geometry.RotateCenterY
            })
            {
                if (!double.IsFinite(value))
                    throw new ArgumentOutOfRangeException(
                        nameof(geometry),
                        "MM3D affine values must be finite.");
            }
            if (geometry.FieldMm <= 0)
                throw new ArgumentOutOfRangeException(
                    nameof(geometry),
                    "MM3D affine mapping requires a positive physical field.");
            if (geometry.ScaleX == 0d || geometry.ScaleY == 0d)
                throw new ArgumentOutOfRangeException(
                    nameof(geometry),
                    "MM3D affine scale must not collapse an axis to zero.");
            // The digest is taken over the JSON text of the eight values in this order, so it
            // depends on how each value serializes.
            ParameterSha256 =
                Convert.ToHexString(SHA256.HashData(
                    JsonSerializer.SerializeToUtf8Bytes(new
            {
                geometry.FieldMm,
                geometry.ScaleX,
                geometry.ScaleY,
                geometry.OffsetX,
                geometry.OffsetY,
                geometry.RotateAngle,
                geometry.RotateCenterX,
                geometry.RotateCenterY
                    })));
            FieldMm = geometry.FieldMm;
            // Converts degrees to radians; for example, 90 gives π/2, so cos is 0 and sin is 1. A
            // huge but finite angle can overflow here, which the next check catches.
            double angle = geometry.RotateAngle * Math.PI / 180d;
            if (!double.IsFinite(angle))
                throw new ArgumentOutOfRangeException(
                    nameof(geometry),
                    "MM3D rotation exceeds the finite angular range.");
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            // Rotating about centre c equals rotating about the origin and then adding c minus the
            // rotated c. For example, with 90°, unit scale, no offset and c = (10, 0), these terms
            // give (10, -10), and the point (10, 0) maps back to (10, 0).
            double rotatedCenterX =
                geometry.RotateCenterY * sin -
                geometry.RotateCenterX * cos +
                geometry.RotateCenterX;
            double rotatedCenterY =
                geometry.RotateCenterY -
                (geometry.RotateCenterX * sin +
                 geometry.RotateCenterY * cos);
            // Offsets are scaled before rotation, so a point p maps to R(S(p + offset) − c) + c,
            // where S holds the axis scales, R the rotation and c the rotate centre.
            double xOffset = geometry.OffsetX * geometry.ScaleX;
            double yOffset = geometry.OffsetY * geometry.ScaleY;
            _xx = geometry.ScaleX * cos;
            _yx = geometry.ScaleY * -sin;
            _xy = geometry.ScaleX * sin;
            _yy = geometry.ScaleY * cos;
            _tx = yOffset * -sin +
                xOffset * cos + rotatedCenterX;
            _ty = xOffset * sin +
                yOffset * cos + rotatedCenterY;
            // Finite inputs can still overflow once they are multiplied, for example a scale near
            // double.MaxValue times an offset above 1.
            foreach (double v in new[] { _xx, _yx, _xy, _yy, _tx, _ty })
                if (!double.IsFinite(v))
                    throw new ArgumentOutOfRangeException(
                        nameof(geometry),
                        "MM3D affine matrix coefficients overflowed.");
            // The rotate centre is deliberately ignored: at angle 0, cos is 1 and sin is 0, so
            // both rotated-centre terms come out as 0 whatever the centre is.
            IsIdentity = geometry.ScaleX == 1d &&
                geometry.ScaleY == 1d &&
                geometry.OffsetX == 0d &&
                geometry.OffsetY == 0d &&
                geometry.RotateAngle == 0d;
        }

        /// <summary>Built only from a lens bound to the expected source hash.</summary>
        public static Mm3dLensAffineTransform
            FromBoundLens(Mm3dLensConfig lens,
                string expectedSha256,
                int expectedFieldMm)
            => FromBoundLens(
                lens,
                expectedSha256,
                (double)Mm3dFieldSize.RequireLegacyInteger(expectedFieldMm));

        /// <summary>Same binding check for an arbitrary field size.</summary>
        public static Mm3dLensAffineTransform
            FromBoundLens(Mm3dLensConfig lens,
                string expectedSha256,
                double expectedFieldMm)
        {
            ArgumentNullException.ThrowIfNull(lens);
            if (!lens.MatchesWorkingField(expectedFieldMm))
                throw new InvalidDataException(
                    "The affine lens does not match the active physical field.");
            // Surrounding whitespace is tolerated. A null expected hash makes Length null, which
            // fails the length-64 test, and the comparison against the lens hash ignores case.
            string expected = expectedSha256?.Trim();
            if (expected?.Length != 64 ||
                !string.Equals(lens.SourceSha256,
                    expected,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "The affine lens has no matching source SHA-256 " +
                    "binding. Re-select its complete lens package before output.");
            // The object initializer may set the init-only SourceSha256 because it runs as part of
            // construction.
            return new Mm3dLensAffineTransform(
                Mm3dLensGeometry.FromLens(lens))
            { SourceSha256 = lens.SourceSha256 };
        }

        public (double XMm, double YMm) MapPointMm(
            double xMm, double yMm)
        {
            // Runs before the identity shortcut, so a non-finite input is rejected even for an
            // identity lens.
            if (!double.IsFinite(xMm) || !double.IsFinite(yMm))
                throw new ArgumentOutOfRangeException(
                    nameof(xMm),
                    "MM3D affine input coordinates must be finite " +
                    "millimetres.");
            if (IsIdentity)
                return (xMm, yMm);
            double x = yMm * _yx + xMm * _xx + _tx;
            double y = yMm * _yy + xMm * _xy + _ty;
            // Finite inputs can still overflow to infinity once they are scaled and offset.
            if (!double.IsFinite(x) || !double.IsFinite(y))
                throw new InvalidOperationException(
                    "The MM3D affine transform produced a non-finite " +
                    "coordinate.");
            return (x, y);
        }
    }
}
