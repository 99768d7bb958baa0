namespace TELVIBEX.Occt
{
    /// <summary>
    /// Values are contiguous from 0 to 25. For the sequences 2 to 17, each intrinsic value equals
    /// its extrinsic twin plus 6; for example, Extrinsic_YXZ is 5 and Intrinsic_YXZ is 11. The last
    /// pair breaks this rule. The extrinsic list has ZYZ (18) before ZXZ (19), but the intrinsic
    /// list has ZXZ (24) before ZYZ (25), so Extrinsic_ZYZ + 6 is Intrinsic_ZXZ. Map these two by
    /// name.
    /// </summary>
    public enum EulerSequence : int
    {
        /// <summary>Internal sequence using euler angles</summary>
        EulerAngles = 0,
        /// <summary>Internal sequence using Yaw-Pitch-Roll angles</summary>
        YawPitchRoll = 1,
        /// <summary>Fixed XYZ Euler angles sequence</summary>
        Extrinsic_XYZ = 2,
        /// <summary>Fixed XZY Euler angles sequence</summary>
        Extrinsic_XZY = 3,
        /// <summary>Fixed YZX Euler angles sequence</summary>
        Extrinsic_YZX = 4,
        /// <summary>Fixed YXZ Euler angles (aka Yaw-Pitch-Roll) sequence</summary>
        Extrinsic_YXZ = 5,
        /// <summary>Fixed ZXY Euler angles sequence</summary>
        Extrinsic_ZXY = 6,
        /// <summary>Fixed ZYX Euler angles sequence</summary>
        Extrinsic_ZYX = 7,
        /// <summary>Rotated XYZ Euler angles sequence</summary>
        Intrinsic_XYZ = 8,
        /// <summary>Rotated XZY Euler angles sequence</summary>
        Intrinsic_XZY = 9,
        /// <summary>Rotated YZX Euler angles sequence</summary>
        Intrinsic_YZX = 10,
        /// <summary>Rotated YXZ Euler angles (aka Yaw-Pitch-Roll) sequence</summary>
        Intrinsic_YXZ = 11,
        /// <summary>Rotated ZXY Euler angles sequence</summary>
        Intrinsic_ZXY = 12,
        /// <summary>Rotated ZYX Euler angles sequence</summary>
        Intrinsic_ZYX = 13,
        /// <summary>Fixed XYX Euler angles sequence</summary>
        Extrinsic_XYX = 14,
        /// <summary>Fixed XZX Euler angles sequence</summary>
        Extrinsic_XZX = 15,
        /// <summary>Fixed YZY Euler angles sequence</summary>
        Extrinsic_YZY = 16,
        /// <summary>Fixed YXY Euler angles sequence</summary>
        Extrinsic_YXY = 17,
        /// <summary>Fixed ZYZ Euler angles sequence</summary>
        Extrinsic_ZYZ = 18,
        /// <summary>Fixed ZXZ Euler angles sequence</summary>
        Extrinsic_ZXZ = 19,
        /// <summary>Rotated XYX Euler angles sequence</summary>
        Intrinsic_XYX = 20,
        /// <summary>Rotated XZX Euler angles sequence</summary>
        Intrinsic_XZX = 21,
        /// <summary>Rotated YZY Euler angles sequence</summary>
        Intrinsic_YZY = 22,
        /// <summary>Rotated YXY Euler angles sequence</summary>
        Intrinsic_YXY = 23,
        /// <summary>Rotated ZXZ Euler angles sequence</summary>
        Intrinsic_ZXZ = 24,
        /// <summary>Rotated ZYZ Euler angles sequence</summary>
        Intrinsic_ZYZ = 25,        
    }
}
