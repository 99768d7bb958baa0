namespace TELVIBEX.Core.Rotary
{
    /// <summary>Unit in which the rotary axis shows and takes positions and speeds.</summary>
    public enum RotaryUnit
    {
        Degree = 0,
        Mm = 1,
        Millimeter = Mm,
        MillimeterPaddleWeight = Mm,
    }

    /// <summary>Motion state of the rotary axis.</summary>
    public enum RotaryRunState
    {
        Idle = 0,
        Moving = 1,
        Homing = 2,
        Error = 3,
    }

    /// <summary>What the rotary axis does after a mark finishes.</summary>
    public enum AfterMarkAction
    {
        None = 0,
        Reverse,
        Forward,
        Shortest,
        CurrentAsZeroA,
        CurrentAsZeroB,
        CurrentAsZeroC,
    }

    /// <summary>The physical axis the rotary axis turns about.</summary>
    public enum RotaryAxisDirection
    {
        X = 0,
        Y = 1,
    }

    /// <summary>Where the workpiece geometry comes from.</summary>
    public enum RotaryShapeSourceType
    {
        Cylinder = 0,
        Cone,
        Sphere,
        ImportFile,
        DocumentBody,
    }

    /// <summary>Axis of an imported workpiece model.</summary>
    public enum ImportAxisType
    {
        X = 0,
        Y = 1,
        Z = 2,
    }

    /// <summary>
    /// Stored point (P0–P9) an axis moves to after homing; the members' numbers are the point
    /// indexes. None moves nowhere.
    /// </summary>
    public enum HomeEndPointEnum
    {
        None = -1,
        P0 = 0, P1, P2, P3, P4, P5, P6, P7, P8, P9,
    }
}
