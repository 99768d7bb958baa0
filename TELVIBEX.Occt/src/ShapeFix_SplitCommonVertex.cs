namespace TELVIBEX.Occt;

using System;
using System.Runtime.CompilerServices;

#nullable enable

/// <summary>
/// This tool is intended to detect and improve (to split) wires
/// which have vertices common to both closed and shared edges.
/// </summary>
public sealed unsafe partial class ShapeFix_SplitCommonVertex : ShapeFix_Root
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe ShapeFix_SplitCommonVertex(global::ShapeFix_SplitCommonVertex* nativeInstance) : base((global::ShapeFix_Root*)nativeInstance)
    {
    }

    /// <inheritdoc />
    public new global::ShapeFix_SplitCommonVertex* NativeInstance => (global::ShapeFix_SplitCommonVertex*)_NativeInstance;

    /// <inheritdoc />
    public void Init(
        TopoDS_Shape S)
    {
        // A null S throws NullReferenceException here, before any native call.
        var nativeS = S.NativeInstance;
        global::Module1.ShapeFix_SplitCommonVertex_Init((global::ShapeFix_SplitCommonVertex*)(_NativeInstance), nativeS);
        GC.KeepAlive(this);
    }

    /// <inheritdoc />
    public void Perform()
    {
        global::Module1.ShapeFix_SplitCommonVertex_Perform((global::ShapeFix_SplitCommonVertex*)(_NativeInstance));
        // Holds the wrapper until the native call returns, so its finalizer cannot free the object
        // during Perform.
        GC.KeepAlive(this);
    }

    /// <inheritdoc />
    public static new ShapeFix_SplitCommonVertex CreateDowncasted(global::ShapeFix_SplitCommonVertex* instance) => new(instance);
}
