namespace TELVIBEX.Occt;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#nullable enable

/// <summary>
/// Default implementation of tool used to split an edge in different
/// places to provide satisfaction of requirements specified by
/// descendant classes. In other aspects behaves like a plug tool,
/// considering edge unsplittable.
/// </summary>
public unsafe partial class ShapeUpgrade_EdgeDivide : ShapeUpgrade_Tool
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe ShapeUpgrade_EdgeDivide(global::ShapeUpgrade_EdgeDivide* nativeInstance) : base((global::ShapeUpgrade_Tool*)nativeInstance)
    {
    }

    /// <inheritdoc />
    public new global::ShapeUpgrade_EdgeDivide* NativeInstance => (global::ShapeUpgrade_EdgeDivide*)_NativeInstance;

    /// <inheritdoc />
    public void Clear()
    {
        global::Module1.ShapeUpgrade_EdgeDivide_Clear((global::ShapeUpgrade_EdgeDivide*)(_NativeInstance));
        GC.KeepAlive(this);
    }

    /// <inheritdoc />
    public void SetFace(
        TopoDS_Face F)
    {
        var npCTX = F.NativeInstance;
        // Assigns the face into the shape embedded at offset 40 of the native object through the
        // native assignment, rather than writing the pointer.
        global::Module1.TopoDS_Shape_Assign((global::TopoDS_Shape*)((nint)_NativeInstance + 40), (global::TopoDS_Shape*)(npCTX));
        GC.KeepAlive(this);
    }

    /// <inheritdoc />
    [return: MarshalAs(UnmanagedType.U1)]
    public bool HasCurve2d()
    {
        // HasCurve2d and HasCurve3d read adjacent bytes 52 and 53; any nonzero byte reads as true,
        // and nothing here writes them.
        var __ret = *(byte*)((nint)_NativeInstance + 52) != 0;
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    [return: MarshalAs(UnmanagedType.U1)]
    public bool HasCurve3d()
    {
        var __ret = *(byte*)((nint)_NativeInstance + 53) != 0;
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    public static new ShapeUpgrade_EdgeDivide? CreateDowncasted(global::ShapeUpgrade_EdgeDivide* instance)
    {
        // Null yields null; a closed-edge divider gets its own wrapper, anything else the
        // EdgeDivide wrapper.
        if (instance == null) return null;
        if (global::Module1.Standard_Transient_IsInstance((global::Standard_Transient*)(instance), global::Module1.ShapeUpgrade_ClosedEdgeDivide_get_type())) return new ShapeUpgrade_ClosedEdgeDivide((global::ShapeUpgrade_ClosedEdgeDivide*)(instance));
        return new ShapeUpgrade_EdgeDivide(instance);
    }
}
