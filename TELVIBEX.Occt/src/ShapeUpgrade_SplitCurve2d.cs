namespace TELVIBEX.Occt;

using System.Runtime.CompilerServices;

#nullable enable

/// <summary>
/// Describes a tool used to split 2d curve into continuous segments.
/// The criteria for splitting is a continuity and parametric range
/// of the segment; they should be small enough and with high enough
/// level of continuity.
/// </summary>
public unsafe partial class ShapeUpgrade_SplitCurve2d : ShapeUpgrade_SplitCurve
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe ShapeUpgrade_SplitCurve2d(global::ShapeUpgrade_SplitCurve2d* nativeInstance) : base((global::ShapeUpgrade_SplitCurve*)nativeInstance)
    {
    }

    /// <inheritdoc />
    public new global::ShapeUpgrade_SplitCurve2d* NativeInstance => (global::ShapeUpgrade_SplitCurve2d*)_NativeInstance;

    /// <inheritdoc />
    public static new ShapeUpgrade_SplitCurve2d? CreateDowncasted(global::ShapeUpgrade_SplitCurve2d* instance)
    {
        // Null in, null out. Each listed subtype is tested in turn and wrapped directly; an
        // instance matching neither gets a plain ShapeUpgrade_SplitCurve2d wrapper.
        if (instance == null) return null;
        // Only the wrapper type changes; every wrapper holds the same native pointer.
        if (global::Module1.Standard_Transient_IsInstance((global::Standard_Transient*)(instance), global::Module1.ShapeUpgrade_ConvertCurve2dToBezier_get_type())) return new ShapeUpgrade_ConvertCurve2dToBezier((global::ShapeUpgrade_ConvertCurve2dToBezier*)(instance));
        if (global::Module1.Standard_Transient_IsInstance((global::Standard_Transient*)(instance), global::Module1.ShapeUpgrade_SplitCurve2dContinuity_get_type())) return new ShapeUpgrade_SplitCurve2dContinuity((global::ShapeUpgrade_SplitCurve2dContinuity*)(instance));
        return new ShapeUpgrade_SplitCurve2d(instance);
    }
}
