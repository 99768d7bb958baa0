/*
 * Wraps a native vector of three doubles stored at byte offsets 0, 8 and 16. Component access and
 * SetValues read and write those slots directly. Each component has two getters that read the same
 * slot: X and ValueR, Y and ValueG, Z and ValueB. Comparison, scaling, extremes, dot product,
 * length and normalization go to Module1 functions, and Equals uses the same comparison as
 * IsEqual.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt {
public sealed class SelectMgr_Vec3 : global::TELVIBEX.Occt.NativeVec3DataBase {
    /// <summary>
    /// Borrowing form: the three doubles belong to whoever supplied the pointer.
    /// </summary>
    public unsafe SelectMgr_Vec3(global::DoubleVector3 * nativeInstance) : base ( nativeInstance , false) {
    }
    public unsafe SelectMgr_Vec3(global::DoubleVector3 * nativeInstance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)] global::System.Boolean deleteOnFinalize) : base ( nativeInstance , deleteOnFinalize) {
    }
    public unsafe global::DoubleVector3 * NativeInstance {
        get {
            return _NativeInstance;
        }
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@I4)]
    public static global::System.Int32 Length() {
        return (int)(3);
    }
    public unsafe void SetValues(global::System.Double theX, global::System.Double theY, global::System.Double theZ) {
        // Writes in place with no native call. Any other wrapper around the same pointer sees the
        // new values.
        global::DoubleVector3 * __local__ = _NativeInstance;
        *(double *)__local__ = theX;
        *(double *)((byte *)__local__ + 8) = theY;
        *(double *)((byte *)__local__ + 16) = theZ;
        global::System.GC.KeepAlive((global::System.Object)this);
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double X() {
        // Returns the slot at offset 0, which SetValues fills from theX.
        global::System.Double __ret = *(double *)_NativeInstance;
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double ValueR() {
        // Reads the same slot as X.
        global::System.Double __ret = *(double *)_NativeInstance;
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double Y() {
        // Offset 8, the slot SetValues fills from theY and ValueG also reads.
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
        // Offset 16, shared with ValueB and filled from theZ.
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
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)]
    public unsafe global::System.Boolean IsEqual(global::TELVIBEX.Occt.SelectMgr_Vec3 theOther) {
        // Passes theOther's pointer straight through, so a null theOther throws before the call.
        global::DoubleVector3 * __arg1 = theOther._NativeInstance;
        global::System.Boolean __ret = Module1.vzt(_NativeInstance, __arg1);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    public unsafe void Multiply(global::System.Double theFactor) {
        // Scales the native vector in place.
        Module1.ycc(_NativeInstance, (double)theFactor);
        global::System.GC.KeepAlive((global::System.Object)this);
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double maxComp() {
        // maxComp and minComp each come from their own native routine.
        global::System.Double __ret = Module1.ybz(_NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double minComp() {
        global::System.Double __ret = Module1.vzp(_NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double Dot(global::TELVIBEX.Occt.SelectMgr_Vec3 theOther) {
        global::DoubleVector3 * __arg1 = theOther._NativeInstance;
        // Computed natively from both vectors' pointers.
        global::System.Double __ret = Module1.yby(_NativeInstance, __arg1);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double Modulus() {
        // Length comes from Module1.ybx, and SquareModulus uses a separate routine.
        global::System.Double __ret = Module1.ybx(_NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double SquareModulus() {
        global::System.Double __ret = Module1.nqi(_NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    public unsafe void Normalize() {
        // Rescales the vector in place through Module1.vzo.
        Module1.vzo(_NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)]
    public sealed override unsafe global::System.Boolean Equals(global::System.Object obj) {
        // The same reference returns true at once. Otherwise obj must be non-null and, since the
        // class is sealed, another SelectMgr_Vec3 before the native comparison runs.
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
        global::System.Boolean __ret = Module1.vzt(_NativeInstance, ((global::TELVIBEX.Occt.SelectMgr_Vec3)obj)._NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
} // end of class SelectMgr_Vec3
} // end of namespace TELVIBEX.Occt
