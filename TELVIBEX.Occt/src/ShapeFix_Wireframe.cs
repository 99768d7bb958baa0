/*
 * Exposes a native wireframe-healing object, derived from ShapeFix_Root, to C#. The constructor
 * hands the pointer to ShapeFix_Root as that base type, so each method casts the stored pointer
 * back to ShapeFix_Wireframe before its native call. Load passes a shape in, while FixWireGaps and
 * FixSmallEdges take no shape and act through the native instance alone. CheckSmallEdges and
 * MergeSmallEdges work with four maps supplied by the caller. The small-edge drop mode and the
 * limit angle are read and written directly in native memory at fixed offsets, not through native
 * calls.
 */
namespace TELVIBEX.Occt;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#nullable enable

/// <summary>
/// Provides methods to heal wireframe model. Checks gaps in the wires, and moves
/// or adds necessary vertices. Removes excess edges.
/// </summary>
public sealed unsafe partial class ShapeFix_Wireframe : ShapeFix_Root
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe ShapeFix_Wireframe(global::ShapeFix_Wireframe* nativeInstance) : base((global::ShapeFix_Root*)nativeInstance)
    {
    }

    /// <inheritdoc />
    public new global::ShapeFix_Wireframe* NativeInstance => (global::ShapeFix_Wireframe*)_NativeInstance;

    /// <inheritdoc />
    public bool ModeDropSmallEdges
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get {
            // Reads one byte at offset 68 of the native object, and any nonzero value counts as
            // true; the offset must match the native layout, or this reads an unrelated field.
            var __ret = *(byte*)((nint)_NativeInstance + 68) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        // The setter writes a bool to the same offset 68, so the getter and the setter see one
        // field.
        [param: MarshalAs(UnmanagedType.U1)]
        set {
            *(bool*)((nint)_NativeInstance + 68) = value;
            GC.KeepAlive(this);
        }
    }

    /// <inheritdoc />
    public void Load(
        TopoDS_Shape shape)
    {
        var nativeShape = shape.NativeInstance;
        global::Module1.ShapeFix_Wireframe_Load((global::ShapeFix_Wireframe*)(_NativeInstance), nativeShape);
        GC.KeepAlive(this);
    }

    /// <inheritdoc />
    [return: MarshalAs(UnmanagedType.U1)]
    public bool FixWireGaps()
    {
        // Takes no shape argument and works on whatever the native object already holds.
        var __ret = global::Module1.ShapeFix_Wireframe_FixWireGaps((global::ShapeFix_Wireframe*)(_NativeInstance));
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    [return: MarshalAs(UnmanagedType.U1)]
    public bool FixSmallEdges()
    {
        var __ret = global::Module1.ShapeFix_Wireframe_FixSmallEdges((global::ShapeFix_Wireframe*)(_NativeInstance));
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    [return: MarshalAs(UnmanagedType.U1)]
    public bool CheckSmallEdges(
        TopTools_MapOfShape theSmallEdges,
        TopTools_DataMapOfShapeListOfShape theEdgeToFaces,
        TopTools_DataMapOfShapeListOfShape theFaceWithSmall,
        TopTools_MapOfShape theMultyEdges)
    {
        var nativeTheSmallEdges = theSmallEdges.NativeInstance;
        var nativeTheEdgeToFaces = theEdgeToFaces.NativeInstance;
        var nativeTheFaceWithSmall = theFaceWithSmall.NativeInstance;
        var nativeTheMultyEdges = theMultyEdges.NativeInstance;
        var __ret = global::Module1.ShapeFix_Wireframe_CheckSmallEdges((global::ShapeFix_Wireframe*)(_NativeInstance), nativeTheSmallEdges, nativeTheEdgeToFaces, nativeTheFaceWithSmall, nativeTheMultyEdges);
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    [return: MarshalAs(UnmanagedType.U1)]
    public bool MergeSmallEdges(
        TopTools_MapOfShape theSmallEdges,
        TopTools_DataMapOfShapeListOfShape theEdgeToFaces,
        TopTools_DataMapOfShapeListOfShape theFaceWithSmall,
        TopTools_MapOfShape theMultyEdges)
    {
        var nativeTheSmallEdges = theSmallEdges.NativeInstance;
        var nativeTheEdgeToFaces = theEdgeToFaces.NativeInstance;
        var nativeTheFaceWithSmall = theFaceWithSmall.NativeInstance;
        var nativeTheMultyEdges = theMultyEdges.NativeInstance;
        // Fills the omitted arguments with false for the drop mode and -1 for the limit angle. For
        // example, MergeSmallEdges(s, e, f, m) forwards (s, e, f, m, false, -1).
        var __ret = global::Module1.ShapeFix_Wireframe_MergeSmallEdges((global::ShapeFix_Wireframe*)(_NativeInstance), nativeTheSmallEdges, nativeTheEdgeToFaces, nativeTheFaceWithSmall, nativeTheMultyEdges, false, -1);
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    [return: MarshalAs(UnmanagedType.U1)]
    public bool MergeSmallEdges(
        TopTools_MapOfShape theSmallEdges,
        TopTools_DataMapOfShapeListOfShape theEdgeToFaces,
        TopTools_DataMapOfShapeListOfShape theFaceWithSmall,
        TopTools_MapOfShape theMultyEdges,
        [MarshalAs(UnmanagedType.U1)] bool theModeDrop)
    {
        var nativeTheSmallEdges = theSmallEdges.NativeInstance;
        var nativeTheEdgeToFaces = theEdgeToFaces.NativeInstance;
        var nativeTheFaceWithSmall = theFaceWithSmall.NativeInstance;
        var nativeTheMultyEdges = theMultyEdges.NativeInstance;
        // The caller's drop mode is forwarded, while the limit angle still defaults to -1.
        var __ret = global::Module1.ShapeFix_Wireframe_MergeSmallEdges((global::ShapeFix_Wireframe*)(_NativeInstance), nativeTheSmallEdges, nativeTheEdgeToFaces, nativeTheFaceWithSmall, nativeTheMultyEdges, theModeDrop, -1);
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    [return: MarshalAs(UnmanagedType.U1)]
    public bool MergeSmallEdges(
        TopTools_MapOfShape theSmallEdges,
        TopTools_DataMapOfShapeListOfShape theEdgeToFaces,
        TopTools_DataMapOfShapeListOfShape theFaceWithSmall,
        TopTools_MapOfShape theMultyEdges,
        [MarshalAs(UnmanagedType.U1)] bool theModeDrop,
        double theLimitAngle)
    {
        var nativeTheSmallEdges = theSmallEdges.NativeInstance;
        var nativeTheEdgeToFaces = theEdgeToFaces.NativeInstance;
        var nativeTheFaceWithSmall = theFaceWithSmall.NativeInstance;
        var nativeTheMultyEdges = theMultyEdges.NativeInstance;
        var __ret = global::Module1.ShapeFix_Wireframe_MergeSmallEdges((global::ShapeFix_Wireframe*)(_NativeInstance), nativeTheSmallEdges, nativeTheEdgeToFaces, nativeTheFaceWithSmall, nativeTheMultyEdges, theModeDrop, theLimitAngle);
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    public void SetLimitAngle(
        double theLimitAngle)
    {
        *(double*)((nint)_NativeInstance + 72) = theLimitAngle;
        // The angle is stored at offset 72 with no range check. MergeSmallEdges overloads without
        // an angle argument pass -1 explicitly instead of reading this slot.
        GC.KeepAlive(this);
    }

    /// <inheritdoc />
    public double LimitAngle()
    {
        // Reads the same slot at offset 72 that SetLimitAngle writes, so a stored value comes back
        // unchanged.
        var __ret = *(double*)((nint)_NativeInstance + 72);
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    public static new ShapeFix_Wireframe CreateDowncasted(global::ShapeFix_Wireframe* instance) => new(instance);
}
