namespace TELVIBEX.Occt;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#nullable enable

/// <summary>
/// Describes a tool used to split a curve into continuous segments.
/// The criteria for splitting is a continuity and parametric range
/// of segment; they should be small enough with high enough
/// level of continuity.
/// The tool has no criteria and performs no splitting itself, it just
/// splits the whole curve in given parameter into two curves.
/// Descendants of the class specify particular curve types to split,
/// and provide different criteria for splitting.
/// </summary>
public unsafe class ShapeUpgrade_SplitCurve : Standard_Transient
{
    /// <inheritdoc />
    public ShapeUpgrade_SplitCurve(global::ShapeUpgrade_SplitCurve* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
    {
    }

    /// <inheritdoc />
    public new global::ShapeUpgrade_SplitCurve* NativeInstance => (global::ShapeUpgrade_SplitCurve*)_NativeInstance;

    /// <inheritdoc />
    public void Init(
        double First,
        double Last)
    {
        // First and Last go to the native tool unchecked; no ordering between them is enforced
        // here.
        global::Module1.ShapeUpgrade_SplitCurve_Init((global::ShapeUpgrade_SplitCurve*)(_NativeInstance), First, Last);
        // Holds the wrapper until the native call returns so its finalizer cannot release the
        // object mid-call.
        GC.KeepAlive(this);
    }

    /// <inheritdoc />
    public void Perform()
    {
        // Passes true for Segment, the same as Perform(true).
        global::Module1.ShapeUpgrade_SplitCurve_Perform((global::ShapeUpgrade_SplitCurve*)(_NativeInstance), true);
        GC.KeepAlive(this);
    }

    /// <inheritdoc />
    public void Perform(
        [MarshalAs(UnmanagedType.U1)] bool Segment)
    {
        global::Module1.ShapeUpgrade_SplitCurve_Perform((global::ShapeUpgrade_SplitCurve*)(_NativeInstance), Segment);
        GC.KeepAlive(this);
    }

    /// <inheritdoc />
    public static new ShapeUpgrade_SplitCurve? CreateDowncasted(global::ShapeUpgrade_SplitCurve* instance)
    {
        // Returns null for a null pointer. The 3d and 2d checks go first and hand off to their own
        // CreateDowncasted for deeper subtypes; any other instance gets a plain
        // ShapeUpgrade_SplitCurve wrapper.
        if (instance == null) return null;
        if (global::Module1.Standard_Transient_IsInstance((global::Standard_Transient*)(instance), global::Module1.ShapeUpgrade_SplitCurve3d_get_type())) return ShapeUpgrade_SplitCurve3d.CreateDowncasted((global::ShapeUpgrade_SplitCurve3d*)(instance));
        if (global::Module1.Standard_Transient_IsInstance((global::Standard_Transient*)(instance), global::Module1.ShapeUpgrade_SplitCurve2d_get_type())) return ShapeUpgrade_SplitCurve2d.CreateDowncasted((global::ShapeUpgrade_SplitCurve2d*)(instance));
        return new ShapeUpgrade_SplitCurve(instance);
    }
}
