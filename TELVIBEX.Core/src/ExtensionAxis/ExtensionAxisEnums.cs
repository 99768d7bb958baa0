namespace TELVIBEX.Core.ExtensionAxis
{
    /// <summary>The machine axis the rotary axis' own axis lies along; a vertical axis is Z.</summary>
    public enum RotaryAxisOrientation
    {
        X = 0,
        Y = 1,
        Z = 2,
        Vertical = Z,
    }

    /// <summary>
    /// Encoder feedback channel read for the rotary axis: none, one of the axis encoders, or the
    /// general (auxiliary) 16-bit input.
    /// </summary>
    public enum RotaryEncoderInput
    {
        None = 0,
        X,
        Y,
        Z,
        General,
        Auxiliary = General,
    }

    /// <summary>Result class of an encoder read.</summary>
    public enum RotaryEncoderReadState
    {
        Unknown = 0,
        Idle,
        Reading,
        Busy,
        Available,
        Unavailable,
        Failed,
        Disabled = Idle,
        Detached = Unavailable,
        EncoderError = Failed,
    }

    /// <summary>How the angle between marks is chosen: a fixed gap, a full circle split evenly, or per graphic item.</summary>
    public enum RotationMarkMode
    {
        EqualAngle = 0,
        FullCircle,
        ByGraphic,
    }

    /// <summary>State of an extension-axis mark controller.</summary>
    public enum ExtensionAxisRunState
    {
        Idle = 0,
        Preparing,
        Marking,
        Moving,
        Homing,
        Error,
        Running = Marking,
        Failed = Error,
        Fault = Error,
        Faulted = Error,
    }

    /// <summary>
    /// Ruler kinds: a straight ruler in millimetres, a disk (angle) ruler, or a ring around a
    /// cylinder laid out by its diameter.
    /// </summary>
    public enum RulerType
    {
        Linear = 0,
        Disk = 1,
        Ring = 2,
        Horizontal = Linear,
        Millimeter = Linear,
        Rotary = Disk,
        Degree = Disk,
        Diameter = Ring,
        Step = Ring,
    }

    /// <summary>Where the rotary surface used for focus comes from.</summary>
    public enum RotarySurfaceSource
    {
        Z = 0,
        ClosedProfile,
        Frustum,
        ProjectedGeometry,
        ProjectedModel3D,
    }

    /// <summary>Axis the rotary surface turns about; Invalid marks a selection outside X, Y and Z.</summary>
    public enum RotarySurfaceAxis
    {
        Invalid = -1,
        X = 0,
        Y = 1,
        Z = 2,
    }
}
