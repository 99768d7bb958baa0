/*
 * Wraps a native vector of four doubles laid out at byte offsets 0, 8, 16 and 24. The base class
 * stores a NativeVec4d pointer, so the constructors cast the TELVIBEX.Occt.NativeVec4 pointer to
 * that type and NativeInstance casts it back; both views name the same memory. Components are read
 * and written directly, with paired getters sharing a slot (X/ValueR, Y/ValueG, Z/ValueB,
 * W/ValueA). Comparison, scaling, extremes and dot product go to Module1 functions.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt {
public sealed class SelectMgr_Vec4 : global::TELVIBEX.Occt.NativeHandle4d {
    /// <summary>
    /// The cast changes only the pointer type. Ownership stays with the caller because
    /// deleteOnFinalize is false.
    /// </summary>
    public unsafe SelectMgr_Vec4(global::TELVIBEX.Occt.NativeVec4 * nativeInstance) : base ( (global::NativeVec4d*)nativeInstance , false) {
    }
    /// <summary>
    /// With deleteOnFinalize true, the release of the native memory is left to the base class.
    /// </summary>
    public unsafe SelectMgr_Vec4(global::TELVIBEX.Occt.NativeVec4 * nativeInstance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)] global::System.Boolean deleteOnFinalize) : base ( (global::NativeVec4d*)nativeInstance , deleteOnFinalize) {
    }
    public unsafe global::TELVIBEX.Occt.NativeVec4 * NativeInstance {
        get {
            // Reinterprets the stored pointer as NativeVec4. The result is null after release.
            return (global::TELVIBEX.Occt.NativeVec4*)_NativeInstance;
        }
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@I4)]
    public static global::System.Int32 Length() {
        return (int)(4);
    }
    public unsafe void SetValues(global::System.Double theX, global::System.Double theY, global::System.Double theZ, global::System.Double theW) {
        // Writes x, y, z and w into the four slots in order with no native call, so the change
        // shows through every wrapper around this pointer.
        global::TELVIBEX.Occt.NativeVec4 * __local__ = (global::TELVIBEX.Occt.NativeVec4*)_NativeInstance;
        *(double *)__local__ = theX;
        *(double *)((byte *)__local__ + 8) = theY;
        *(double *)((byte *)__local__ + 16) = theZ;
        *(double *)((byte *)__local__ + 24) = theW;
        global::System.GC.KeepAlive((global::System.Object)this);
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double X() {
        // First slot, offset 0, which SetValues fills from theX. ValueR reads the same double.
        global::System.Double __ret = *(double *)_NativeInstance;
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double ValueR() {
        global::System.Double __ret = *(double *)_NativeInstance;
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double Y() {
        // Offset 8 holds the second component, and ValueG reads the same slot.
        global::System.Double __ret = *(double *)((byte *)_NativeInstance + 8);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double ValueG() {
        global::System.Double __ret = *(double *)((byte *)_NativeInstance + 8);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double Z() {
        // Offset 16, shared with ValueB.
        global::System.Double __ret = *(double *)((byte *)_NativeInstance + 16);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double ValueB() {
        global::System.Double __ret = *(double *)((byte *)_NativeInstance + 16);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double W() {
        // Fourth slot at offset 24, filled by SetValues from theW. ValueA reads the same double.
        global::System.Double __ret = *(double *)((byte *)_NativeInstance + 24);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double ValueA() {
        global::System.Double __ret = *(double *)((byte *)_NativeInstance + 24);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)]
    public unsafe global::System.Boolean IsEqual(global::TELVIBEX.Occt.SelectMgr_Vec4 theOther) {
        // Casts theOther's base pointer back to NativeVec4 before the native comparison. A null
        // theOther throws here.
        global::TELVIBEX.Occt.NativeVec4 * __arg1 = (global::TELVIBEX.Occt.NativeVec4*)theOther._NativeInstance;
        global::System.Boolean __ret = Module1.vvc(_NativeInstance, __arg1);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    public unsafe void Multiply(global::System.Double theFactor) {
        // Scales all four components in place natively.
        Module1.ybg(_NativeInstance, (double)theFactor);
        global::System.GC.KeepAlive((global::System.Object)this);
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double maxComp() {
        // maxComp and minComp come from separate native routines.
        global::System.Double __ret = Module1.vux(_NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double minComp() {
        global::System.Double __ret = Module1.vuw(_NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double Dot(global::TELVIBEX.Occt.SelectMgr_Vec4 theOther) {
        global::TELVIBEX.Occt.NativeVec4 * __arg1 = (global::TELVIBEX.Occt.NativeVec4*)theOther._NativeInstance;
        // The dot product is computed natively from both pointers.
        global::System.Double __ret = Module1.ybf(_NativeInstance, __arg1);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)]
    public sealed override unsafe global::System.Boolean Equals(global::System.Object obj) {
        // Reference equality returns true at once. Null and other types fail before Module1.vvc
        // runs the same comparison as IsEqual.
        if (object.ReferenceEquals(this, obj)) {
            return true;
        }
        if (object.ReferenceEquals(null, obj)) {
            global::System.GC.KeepAlive((global::System.Object)this);
            return false;
        }
        if (!GetType().Equals(obj.GetType()) && !obj.GetType().IsSubclassOf(GetType())) {
            global::System.GC.KeepAlive((global::System.Object)this);
            return false;
        }
        global::System.Boolean __ret = Module1.vvc(_NativeInstance, ((global::TELVIBEX.Occt.SelectMgr_Vec4)obj)._NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
} // end of class SelectMgr_Vec4
} // end of namespace TELVIBEX.Occt
