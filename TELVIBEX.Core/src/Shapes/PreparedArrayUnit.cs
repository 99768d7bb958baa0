namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// 已经完成的单位子阵列参数
    /// </summary>
    internal readonly record struct PreparedArrayUnit (
        double X,
        double Y,
        double Rotation,
        double SkewX,
        double SkewY,
        bool MirrorX,
        bool MirrorY,
        ArrayAffine2D Residual,
        ArrayAffine2D Adjustment)
    {
        /// <summary>
        /// Fallback for a null unit and the reference value for IsIdentity, with zero offset,
        /// rotation and skew, no mirroring, and identity residual and adjustment.
        /// </summary>
        internal static PreparedArrayUnit Identity
        {
            get
            {
                return new PreparedArrayUnit(0d, 0d, 0d, 0d, 0d, false, false, ArrayAffine2D.Identity, ArrayAffine2D.Identity);
            }
        }


        internal static PreparedArrayUnit Read(IUnitArrayShape unit)
        {
            // A null unit yields Identity instead of throwing.
            if (unit == null)
            {
                return Identity;
            }
            return new PreparedArrayUnit(unit.UnitOffsetX, unit.UnitOffsetY, unit.UnitRotation, unit.UnitSkewX, unit.UnitSkewY, unit.UnitMirrorX, unit.UnitMirrorY, unit.ResidualTransform, unit.UnitAdjustment);
        }

        /// <summary>
        /// Record-struct equality compares all nine fields, so any nonzero offset or non-identity
        /// matrix makes this false.
        /// </summary>
        internal bool IsIdentity => Equals(Identity);
        /// <summary>
        /// Only the adjustment matrix and rotation, skew and mirror go in; X, Y and Residual are
        /// left out.
        /// </summary>
        internal Affine2D Linear => Adjustment.Matrix.Multiply(Affine2D.RotSkewMirror(Rotation, SkewX, SkewY, MirrorX, MirrorY));
    }
}
