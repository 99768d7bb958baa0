/*
 * Wraps a native 4x4 matrix of doubles and does most element work directly on native memory. The
 * 16 doubles are stored column by column, with element (row, col) at byte offset (col * 4 + row) *
 * 8. Single-element reads and writes, Divide, Add and Subtract walk this block from managed code.
 * The row, column and diagonal setters, the zero, identity and equality tests and DeterminantMat3
 * go to Module1 functions. Equals gives value equality through the same native comparison as
 * IsEqual. No index is range-checked, so callers must keep rows and columns in 0..3.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt {
public sealed class SelectMgr_Mat4 : global::TELVIBEX.Occt.NativeMat4dBase {
    /// <summary>
    /// Borrowing form: the matrix memory stays owned by whoever supplied the pointer.
    /// </summary>
    public unsafe SelectMgr_Mat4(global::TELVIBEX.Occt.NativeMat4 * nativeInstance) : base ( nativeInstance , false) {
    }
    public unsafe SelectMgr_Mat4(global::TELVIBEX.Occt.NativeMat4 * nativeInstance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)] global::System.Boolean deleteOnFinalize) : base ( nativeInstance , deleteOnFinalize) {
    }
    public unsafe global::TELVIBEX.Occt.NativeMat4 * NativeInstance {
        get {
            return _NativeInstance;
        }
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@SysUInt)]
    public static global::System.UInt64 Rows() {
        return (UInt64)(4);
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@SysUInt)]
    public static global::System.UInt64 Cols() {
        return (UInt64)(4);
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double GetValue(global::System.UInt64 theRow, global::System.UInt64 theCol) {
        // Example: row 1, column 2 gives (2 * 4 + 1) * 8 = 72 bytes, the tenth double. Indices are
        // cast from ulong to int before the arithmetic.
        global::System.Double __ret = *(double *)((byte *)_NativeInstance + ((((int)theCol * 4 + (int)theRow) * 8)));
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double ChangeValue(global::System.UInt64 theRow, global::System.UInt64 theCol) {
        // Reads the same slot as GetValue and returns the value as a copy. To change an element,
        // use SetValue.
        global::System.Double __ret = *(double *)((byte *)_NativeInstance + ((((int)theCol * 4 + (int)theRow) * 8)));
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    public unsafe void SetValue(global::System.UInt64 theRow, global::System.UInt64 theCol, global::System.Double theValue) {
        *(double *)((byte *)_NativeInstance + ((((int)theCol * 4 + (int)theRow) * 8))) = theValue;
        global::System.GC.KeepAlive((global::System.Object)this);
    }
    public unsafe void SetRow(global::System.UInt64 theRow, global::TELVIBEX.Occt.Graphic3d_Vec3d theVec) {
        // The row index is narrowed to uint, and the vector is passed by its native pointer.
        Module1.vpb(_NativeInstance, (global::System.UInt32)(theRow), theVec.NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
    }
    public unsafe void SetColumn(global::System.UInt64 theCol, global::TELVIBEX.Occt.Graphic3d_Vec3d theVec) {
        Module1.voz(_NativeInstance, (global::System.UInt32)(theCol), theVec.NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
    }
    public unsafe void SetDiagonal(global::TELVIBEX.Occt.Graphic3d_Vec3d theVec) {
        Module1.vox(_NativeInstance, theVec.NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)]
    public unsafe global::System.Boolean IsZero() {
        // The test runs natively over the whole matrix.
        global::System.Boolean __ret = Module1.vov(_NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)]
    public unsafe global::System.Boolean IsIdentity() {
        global::System.Boolean __ret = Module1.vou(_NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)]
    public unsafe global::System.Boolean IsEqual(global::TELVIBEX.Occt.SelectMgr_Mat4 theOther) {
        // Reads theOther's pointer directly, so a null theOther throws before the native call.
        global::TELVIBEX.Occt.NativeMat4 * __arg1 = theOther._NativeInstance;
        global::System.Boolean __ret = Module1.vot(_NativeInstance, __arg1);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    public unsafe void Divide(global::System.Double theFactor) {
        // Starts 16 bytes in so one pointer can address eight consecutive doubles at offsets -16
        // through +40. On the first pass these are bytes 0 to 63 of the block.
        global::TELVIBEX.Occt.NativeMat4 * __local__ = (global::TELVIBEX.Occt.NativeMat4 *)((byte *)_NativeInstance + 16);
        // Two passes of eight divisions cover all 16 elements, and the pointer moves 64 bytes
        // after each pass. Dividing by zero gives infinities or NaN as IEEE doubles do, with no
        // exception.
        global::System.UInt32 __i__ = (uint)(2);
        do {
            *(double *)((byte *)__local__ - 16) = *(double *)((byte *)__local__ - 16) / (double)theFactor;
            *(double *)((byte *)__local__ - 8) = *(double *)((byte *)__local__ - 8) / (double)theFactor;
            *(double *)__local__ = *(double *)__local__ / (double)theFactor;
            *(double *)((byte *)__local__ + 8) = *(double *)((byte *)__local__ + 8) / (double)theFactor;
            *(double *)((byte *)__local__ + 16) = *(double *)((byte *)__local__ + 16) / (double)theFactor;
            *(double *)((byte *)__local__ + 24) = *(double *)((byte *)__local__ + 24) / (double)theFactor;
            *(double *)((byte *)__local__ + 32) = *(double *)((byte *)__local__ + 32) / (double)theFactor;
            *(double *)((byte *)__local__ + 40) = *(double *)((byte *)__local__ + 40) / (double)theFactor;
            __local__ = (global::TELVIBEX.Occt.NativeMat4 *)((byte *)__local__ + 64);
            __i__ = __i__ - 1;
        }        while (__i__ > 0);
        global::System.GC.KeepAlive((global::System.Object)this);
    }
    public unsafe void Add(global::TELVIBEX.Occt.SelectMgr_Mat4 theMat) {
        global::System.IntPtr __offset__;
        global::TELVIBEX.Occt.NativeMat4 * __local__1;
        global::TELVIBEX.Occt.NativeMat4 * __local__ = theMat._NativeInstance;
        global::TELVIBEX.Occt.NativeMat4 * __local__2 = _NativeInstance;
        // __offset__ points 24 bytes into theMat and __local__1 points 8 bytes into this matrix.
        // __arg2 holds the byte distance from this block to theMat's, so this + k plus __arg2
        // lands on theMat + k. On the first pass each of this matrix's elements 0 through 7 (up to
        // this + 56 and __offset__ + 32) gets the matching element of theMat added. The second
        // pass, 64 bytes on, covers elements 8 to 15.
        __offset__ = (global::System.IntPtr)((byte *)__local__ + 24);
        __local__1 = (global::TELVIBEX.Occt.NativeMat4 *)((byte *)__local__2 + 8);
        global::System.Int32 __arg2 = (int)((byte *)__local__ - (byte *)__local__2);
        global::System.UInt32 __i__ = (uint)(2);
        // If theMat is this same matrix, both pointers name one block, __arg2 is 0, and every
        // element doubles.
        do {
            *(double *)((byte *)__local__1 - 8) = *(double *)((byte *)__offset__ - 24) + *(double *)((byte *)__local__1 - 8);
            *(double *)__local__1 = *(double *)(__arg2 + (byte *)__local__1) + *(double *)__local__1;
            *(double *)((byte *)__local__1 + 8) = *(double *)((byte *)__offset__ - 8) + *(double *)((byte *)__local__1 + 8);
            *(double *)((byte *)__local__1 + 16) = *(double *)__offset__ + *(double *)((byte *)__local__1 + 16);
            *(double *)((byte *)__local__1 + 24) = *(double *)((byte *)__offset__ + 8) + *(double *)((byte *)__local__1 + 24);
            *(double *)((byte *)__local__1 + 32) = *(double *)((byte *)__offset__ + 16) + *(double *)((byte *)__local__1 + 32);
            *(double *)((byte *)__local__1 + 40) = *(double *)((byte *)__offset__ + 24) + *(double *)((byte *)__local__1 + 40);
            *(double *)((byte *)__local__1 + 48) = *(double *)((byte *)__offset__ + 32) + *(double *)((byte *)__local__1 + 48);
            __local__1 = (global::TELVIBEX.Occt.NativeMat4 *)((byte *)__local__1 + 64);
            __offset__ = __offset__ + 64;
            __i__ = __i__ - 1;
        }        while (__i__ > 0);
        global::System.GC.KeepAlive((global::System.Object)this);
    }
    public unsafe void Subtract(global::TELVIBEX.Occt.SelectMgr_Mat4 theMat) {
        global::System.IntPtr __offset__;
        global::TELVIBEX.Occt.NativeMat4 * __local__1;
        global::TELVIBEX.Occt.NativeMat4 * __local__ = theMat._NativeInstance;
        global::TELVIBEX.Occt.NativeMat4 * __local__2 = _NativeInstance;
        // Same pointer setup as Add, but each element of theMat is subtracted from this matrix.
        // Subtracting a matrix from itself leaves all zeros.
        __offset__ = (global::System.IntPtr)((byte *)__local__ + 24);
        __local__1 = (global::TELVIBEX.Occt.NativeMat4 *)((byte *)__local__2 + 8);
        global::System.Int32 __arg2 = (int)((byte *)__local__ - (byte *)__local__2);
        global::System.UInt32 __i__ = (uint)(2);
        do {
            *(double *)((byte *)__local__1 - 8) = *(double *)((byte *)__local__1 - 8) - *(double *)((byte *)__offset__ - 24);
            *(double *)__local__1 = *(double *)__local__1 - *(double *)(__arg2 + (byte *)__local__1);
            *(double *)((byte *)__local__1 + 8) = *(double *)((byte *)__local__1 + 8) - *(double *)((byte *)__offset__ - 8);
            *(double *)((byte *)__local__1 + 16) = *(double *)((byte *)__local__1 + 16) - *(double *)__offset__;
            *(double *)((byte *)__local__1 + 24) = *(double *)((byte *)__local__1 + 24) - *(double *)((byte *)__offset__ + 8);
            *(double *)((byte *)__local__1 + 32) = *(double *)((byte *)__local__1 + 32) - *(double *)((byte *)__offset__ + 16);
            *(double *)((byte *)__local__1 + 40) = *(double *)((byte *)__local__1 + 40) - *(double *)((byte *)__offset__ + 24);
            *(double *)((byte *)__local__1 + 48) = *(double *)((byte *)__local__1 + 48) - *(double *)((byte *)__offset__ + 32);
            __local__1 = (global::TELVIBEX.Occt.NativeMat4 *)((byte *)__local__1 + 64);
            __offset__ = __offset__ + 64;
            __i__ = __i__ - 1;
        }        while (__i__ > 0);
        global::System.GC.KeepAlive((global::System.Object)this);
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@R8)]
    public unsafe global::System.Double DeterminantMat3() {
        // The result comes entirely from Module1.vog.
        global::System.Double __ret = Module1.vog(_NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)]
    public sealed override unsafe global::System.Boolean Equals(global::System.Object obj) {
        // The same reference counts as equal without a native call.
        if (object.ReferenceEquals(this, obj)) {
            return true;
        }
        if (object.ReferenceEquals(null, obj)) {
            global::System.GC.KeepAlive((global::System.Object)this);
            return false;
        }
        // Because the class is sealed, only another SelectMgr_Mat4 passes this test. A null obj
        // has already been rejected.
        if (!GetType().Equals(obj.GetType()) && !obj.GetType().IsSubclassOf(GetType())) {
            global::System.GC.KeepAlive((global::System.Object)this);
            return false;
        }
        // Compares through Module1.vot, the same routine IsEqual uses.
        global::System.Boolean __ret = Module1.vot(_NativeInstance, ((global::TELVIBEX.Occt.SelectMgr_Mat4)obj)._NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
} // end of class SelectMgr_Mat4
} // end of namespace TELVIBEX.Occt
