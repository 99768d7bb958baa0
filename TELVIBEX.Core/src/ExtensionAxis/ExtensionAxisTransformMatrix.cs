namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// The per-pass placement of the extension-axis controllers. With RotationFlag or TranslationFlag
/// set, BaseOffset and Transform0 are the X and Y shift applied after the turn; without either
/// (the projection layout), Transform0 is the focus offset along Z, BaseOffset the projection angle
/// and, with ConeFlag, ScaleOrAngle the tangent of the cone angle. ExtParams[0] is the layer Z in
/// every layout. ExtensionAxisShapeTransform turns it into a Trsf. default has no ExtParams array
/// and reads as the identity.
/// </summary>
public struct ExtensionAxisTransformMatrix
{
    public const uint RotationFlag = 1u;
    public const uint ConeFlag = 2u;
    public const uint TranslationFlag = 4u;

    private const int ExtParamCount = 4;

    public uint Flags;

    /// <summary>
    /// The turn in degrees with RotationFlag; the cone tangent with ConeFlag.
    /// </summary>
    public float ScaleOrAngle;

    public float BaseOffset;
    public float Transform0;
    public float[] ExtParams;

    /// <summary>
    /// The axis of the turn and the work diameter it is made on (RotationFlag only).
    /// </summary>
    public RotaryAxisOrientation Axis;
    public float Diameter;

    public static ExtensionAxisTransformMatrix Identity()
    {
        var matrix = default(ExtensionAxisTransformMatrix);
        matrix.Initialize();
        return matrix;
    }

    /// <summary>
    /// Resets every entry to the identity and gives the matrix a new, zeroed ExtParams array.
    /// </summary>
    public void Initialize()
    {
        this = default;
        ExtParams = new float[ExtParamCount];
    }

    public static ExtensionAxisTransformMatrix CreateRotation(float angleDegrees, float diameter,
        RotaryAxisOrientation axis)
    {
        var matrix = Identity();
        matrix.Flags = RotationFlag;
        matrix.ScaleOrAngle = angleDegrees;
        matrix.Diameter = diameter;
        matrix.Axis = axis;
        return matrix;
    }

    public static ExtensionAxisTransformMatrix CreateTranslation(float x, float y)
    {
        var matrix = Identity();
        matrix.Flags = TranslationFlag;
        matrix.BaseOffset = x;
        matrix.Transform0 = y;
        return matrix;
    }
}
