using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Class Graphic3d_Vec4ub.
    /// </summary>
    public sealed class Graphic3d_Vec4ub : NativeVec4Base
    {
        /// <summary>
        /// Non-owning wrapper: the caller keeps the memory and must keep it alive while the wrapper
        /// is used. The ref overload below borrows too: it never frees the referenced storage, which
        /// must stay at a fixed address while wrapped.
        /// </summary>
        public unsafe Graphic3d_Vec4ub(NativeVec4ub* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Wraps the native instance without owning it; it is never deleted here.
        /// </summary>
        /// <param name="nativeInstance">The native instance.</param>
        public unsafe Graphic3d_Vec4ub(ref NativeVec4ub nativeInstance) : base((NativeVec4ub*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <summary>
        /// Gets the pointer to the native instance.
        /// </summary>
        public unsafe NativeVec4ub* NativeInstance { get { return _NativeInstance; } }


        /// <summary>
        /// Returns the number of components.
        /// </summary>
        public static int Length()
        {
            // A compile-time constant that matches the byte offsets 0 to 3 used by the accessors.
            return 4;
        }

        /// <summary>
        /// Sets specified values to this vector.
        /// </summary>
        /// <param name="theX">(T)</param>
        /// <param name="theY">(T)</param>
        /// <param name="theZ">(T)</param>
        /// <param name="theW">(T)</param>
        public unsafe void SetValues(byte theX, byte theY, byte theZ, byte theW)
        {
            // The components are four consecutive bytes X, Y, Z, W at offsets 0 to 3. Writing
            // through the pointer changes the native vector in place, and every wrapper of the
            // same address sees the change.
            byte* data = (byte*)_NativeInstance;
            data[0] = theX;
            data[1] = theY;
            data[2] = theZ;
            data[3] = theW;
            // Placed after the last pointer access so the finalizer cannot free the memory during
            // the writes.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Read only coordinate accessor.
        /// </summary>
        /// <returns>T&</returns>
        public unsafe byte X()
        {
            // X is at offset 0. R reads the same byte.
            byte ret = ((byte*)_NativeInstance)[0];
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Inlined alias for X()
        /// </summary>
        /// <returns>const T&</returns>
        public unsafe byte R()
        {
            // R is the colour alias of X at offset 0. G, B and A alias offsets 1, 2 and 3 in the
            // same way.
            byte ret = ((byte*)_NativeInstance)[0];
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Read only coordinate accessor.
        /// </summary>
        /// <returns>T&</returns>
        public unsafe byte Y()
        {
            byte ret = ((byte*)_NativeInstance)[1];
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Inlined alias for Y()
        /// </summary>
        /// <returns>const T&</returns>
        public unsafe byte G()
        {
            byte ret = ((byte*)_NativeInstance)[1];
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Read only coordinate accessor.
        /// </summary>
        /// <returns>T&</returns>
        public unsafe byte Z()
        {
            byte ret = ((byte*)_NativeInstance)[2];
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Inlined alias for Z()
        /// </summary>
        /// <returns>const T&</returns>
        public unsafe byte B()
        {
            byte ret = ((byte*)_NativeInstance)[2];
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Read only coordinate accessor.
        /// </summary>
        /// <returns>T&</returns>
        public unsafe byte W()
        {
            byte ret = ((byte*)_NativeInstance)[3];
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Inlined alias for W()
        /// </summary>
        /// <returns>const T&</returns>
        public unsafe byte A()
        {
            byte ret = ((byte*)_NativeInstance)[3];
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns true if this vector is equal to another one.
        /// </summary>
        /// <param name="theOther">(NCollection_Vec4&lt;T&gt;*)</param>
        /// <returns>(Standard_Boolean)</returns>
        public unsafe bool IsEqual(Graphic3d_Vec4ub theOther)
        {
            // Compares component values through native code. theOther must not be null, because
            // its field is read directly.
            bool ret = NativeMethods.Vec4ubIsEqual(_NativeInstance, theOther._NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Override multiplication by number for this vector.
        /// </summary>
        /// <param name="theFactor">(Standard_Real)</param>
        public unsafe void Multiply(byte theFactor)
        {
            // Scales the components in place by a byte factor.
            NativeMethods.Vec4ubMultiply(_NativeInstance, theFactor);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns maximum component.
        /// </summary>
        /// <returns>(T)</returns>
        public unsafe byte maxComp()
        {
            byte ret = NativeMethods.Vec4ubMaxComp(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns minimum component.
        /// </summary>
        /// <returns>(T)</returns>
        public unsafe byte minComp()
        {
            byte ret = NativeMethods.Vec4ubMinComp(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns inner product.
        /// </summary>
        /// <param name="theOther">(NCollection_Vec4&lt;T&gt;*)</param>
        /// <returns>(T)</returns>
        public unsafe byte Dot(Graphic3d_Vec4ub theOther)
        {
            // The inner product is computed natively and returned as a byte.
            byte ret = NativeMethods.Vec4ubDot(_NativeInstance, theOther._NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// (internal use)
        /// </summary>
        public sealed override unsafe bool Equals(object obj)
        {
            // This override compares values, unlike the base class's address comparison. The same
            // reference returns true without any native call.
            if (object.ReferenceEquals(this, obj)) return true;
            if (object.ReferenceEquals(null, obj)) { GC.KeepAlive(this); return false; }
            // Accepts obj only if it has the same runtime type or a subtype, so the cast below
            // cannot fail.
            if (this.GetType() != obj.GetType() && !obj.GetType().IsSubclassOf(this.GetType())) { GC.KeepAlive(this); return false; }
            bool ret = NativeMethods.Vec4ubIsEqual(_NativeInstance, ((Graphic3d_Vec4ub)obj)._NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

    }

    /// <summary>
    /// Template class implements column-major 4x4 matrix with floating point values.
    /// </summary>
    public sealed class Graphic3d_Mat4 : NativeMat4Base
    {
        /// <summary>
        /// Non-owning wrapper: the caller keeps the native matrix alive and frees it.
        /// </summary>
        public unsafe Graphic3d_Mat4(Vector4fPair* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Wraps the native instance without owning it; it is never deleted here.
        /// </summary>
        /// <param name="nativeInstance">The native instance.</param>
        public unsafe Graphic3d_Mat4(ref Vector4fPair nativeInstance) : base((Vector4fPair*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <summary>
        /// Gets the pointer to the native instance.
        /// </summary>
        public unsafe Vector4fPair* NativeInstance { get { return _NativeInstance; } }


        /// <summary>
        /// Row quantity.
        /// </summary>
        /// <returns>(Standard_Integer)</returns>
        public static ulong Rows()
        {
            // Returned as ulong to match the index type taken by GetValue and SetValue.
            return 4;
        }

        /// <summary>
        /// Column quantity.
        /// </summary>
        /// <returns>(Standard_Integer)</returns>
        public static ulong Cols()
        {
            return 4;
        }

        /// <summary>
        /// Read element of matrix.
        /// </summary>
        /// <param name="theRow">(Standard_Integer)</param>
        /// <param name="theCol">(Standard_Integer)</param>
        /// <returns>(T)</returns>
        public unsafe float GetValue(ulong theRow, ulong theCol)
        {
            // Column-major layout: element (row, col) sits at flat index col*4+row. For example,
            // row 1 and column 2 give index 9, and row 3 and column 0 give index 3. Both indices
            // must be 0 to 3 to stay inside the 16 floats, because no range check is made.
            float ret = ((float*)_NativeInstance)[(int)theCol * 4 + (int)theRow];
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Read/Write element of matrix.
        /// </summary>
        /// <param name="theRow">(Standard_Integer)</param>
        /// <param name="theCol">(Standard_Integer)</param>
        /// <returns>(T)</returns>
        public unsafe float ChangeValue(ulong theRow, ulong theCol)
        {
            float ret = ((float*)_NativeInstance)[(int)theCol * 4 + (int)theRow];
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Write element of matrix.
        /// </summary>
        /// <param name="theRow">(Standard_Integer)</param>
        /// <param name="theCol">(Standard_Integer)</param>
        /// <param name="theValue">(T)</param>
        public unsafe void SetValue(ulong theRow, ulong theCol, float theValue)
        {
            ((float*)_NativeInstance)[(int)theCol * 4 + (int)theRow] = theValue;
            // Keeps the wrapper alive until the write at col*4+row has completed.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Assigns the values of the matrix row.
        /// </summary>
        /// <param name="theRow">(Standard_Integer)</param>
        /// <param name="theVec">(NCollection_Vec3&lt;T&gt;*)</param>
        public unsafe void SetRow(ulong theRow, gp_Vec3f theVec)
        {
            // The row index is narrowed to uint for the native call. theVec must not be null,
            // because its NativeInstance is read.
            NativeMethods.Mat4SetRow(_NativeInstance, (uint)theRow, theVec.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Assigns the values of the matrix column.
        /// </summary>
        /// <param name="theCol">(Standard_Integer)</param>
        /// <param name="theVec">(NCollection_Vec3&lt;T&gt;*)</param>
        public unsafe void SetColumn(ulong theCol, gp_Vec3f theVec)
        {
            NativeMethods.Mat4SetColumn(_NativeInstance, (uint)theCol, theVec.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Assigns the values of matrix diagonal.
        /// </summary>
        /// <param name="theVec">(NCollection_Vec3&lt;T&gt;*)</param>
        public unsafe void SetDiagonal(gp_Vec3f theVec)
        {
            // The diagonal is set natively from a three-component vector.
            NativeMethods.Mat4SetDiagonal(_NativeInstance, theVec.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Matrix 4x4 is zero.
        /// </summary>
        public unsafe bool IsZero()
        {
            bool ret = NativeMethods.Mat4IsZero(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Matrix 4x4 is identity.
        /// </summary>
        public unsafe bool IsIdentity()
        {
            bool ret = NativeMethods.Mat4IsIdentity(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Compare all elements of the matrices.
        /// </summary>
        /// <param name="theOther">(NCollection_Mat4&lt;T&gt;*)</param>
        public unsafe bool IsEqual(Graphic3d_Mat4 theOther)
        {
            bool ret = NativeMethods.Mat4IsEqual(_NativeInstance, theOther._NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Divide all elements of matrix by the given value.
        /// </summary>
        /// <param name="theFactor">(Standard_Real)</param>
        public unsafe void Divide(float theFactor)
        {
            // Each element is widened to double, divided, and rounded back to float once. For
            // example, 1f divided by 3f gives 0.33333334f. A zero factor raises no exception:
            // elements become positive or negative infinity, and zero elements become NaN.
            float* data = (float*)_NativeInstance;
            for (int i = 0; i < 16; ++i)
            {
                data[i] = (float)((double)data[i] / (double)theFactor);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Add the corresponding elements of two matrices.
        /// </summary>
        /// <param name="theMat">(NCollection_Mat4&lt;T&gt;*)</param>
        public unsafe void Add(Graphic3d_Mat4 theMat)
        {
            // Reads theMat and writes only this matrix. If both wrap the same native memory, every
            // element doubles.
            float* other = (float*)theMat._NativeInstance;
            float* data = (float*)_NativeInstance;
            for (int i = 0; i < 16; ++i)
            {
                data[i] = (float)((double)other[i] + (double)data[i]);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Subtract the corresponding elements of two matrices.
        /// </summary>
        /// <param name="theMat">(NCollection_Mat4&lt;T&gt;*)</param>
        public unsafe void Subtract(Graphic3d_Mat4 theMat)
        {
            // Computes this minus theMat element by element. Subtracting a matrix from itself
            // gives zero for every finite element.
            float* other = (float*)theMat._NativeInstance;
            float* data = (float*)_NativeInstance;
            for (int i = 0; i < 16; ++i)
            {
                data[i] = (float)((double)data[i] - (double)other[i]);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns determinant of matrix 3x3.
        /// </summary>
        /// <returns>(T)</returns>
        public unsafe float DeterminantMat3()
        {
            // The determinant is computed natively in single precision.
            float ret = NativeMethods.Mat4DeterminantMat3(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// (internal use)
        /// </summary>
        public sealed override unsafe bool Equals(object obj)
        {
            // Compares values through the native IsEqual. The same reference returns true without
            // a native call, and null returns false.
            if (object.ReferenceEquals(this, obj)) return true;
            if (object.ReferenceEquals(null, obj)) { GC.KeepAlive(this); return false; }
            if (this.GetType() != obj.GetType() && !obj.GetType().IsSubclassOf(this.GetType())) { GC.KeepAlive(this); return false; }
            bool ret = NativeMethods.Mat4IsEqual(_NativeInstance, ((Graphic3d_Mat4)obj)._NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

    }

    /// <summary>
    /// Template class implements column-major 4x4 matrix with floating point values.
    /// </summary>
    public sealed class Graphic3d_Mat4d : NativeMat4dBase
    {
        /// <summary>
        /// Non-owning wrapper: the caller keeps the native matrix alive and frees it.
        /// </summary>
        public unsafe Graphic3d_Mat4d(NativeMat4* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Wraps the native instance without owning it; it is never deleted here.
        /// </summary>
        /// <param name="nativeInstance">The native instance.</param>
        public unsafe Graphic3d_Mat4d(ref NativeMat4 nativeInstance) : base((NativeMat4*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <summary>
        /// Gets the pointer to the native instance.
        /// </summary>
        public unsafe NativeMat4* NativeInstance { get { return _NativeInstance; } }


        /// <summary>
        /// Row quantity.
        /// </summary>
        /// <returns>(Standard_Integer)</returns>
        public static ulong Rows()
        {
            return 4;
        }

        /// <summary>
        /// Column quantity.
        /// </summary>
        /// <returns>(Standard_Integer)</returns>
        public static ulong Cols()
        {
            return 4;
        }

        /// <summary>
        /// Read element of matrix.
        /// </summary>
        /// <param name="theRow">(Standard_Integer)</param>
        /// <param name="theCol">(Standard_Integer)</param>
        /// <returns>(T)</returns>
        public unsafe double GetValue(ulong theRow, ulong theCol)
        {
            // Column-major layout as in Graphic3d_Mat4: element (row, col) is at index col*4+row,
            // with each index 0 to 3. For example, row 2 and column 1 give index 6.
            double ret = ((double*)_NativeInstance)[(int)theCol * 4 + (int)theRow];
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Read/Write element of matrix.
        /// </summary>
        /// <param name="theRow">(Standard_Integer)</param>
        /// <param name="theCol">(Standard_Integer)</param>
        /// <returns>(T)</returns>
        public unsafe double ChangeValue(ulong theRow, ulong theCol)
        {
            double ret = ((double*)_NativeInstance)[(int)theCol * 4 + (int)theRow];
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Write element of matrix.
        /// </summary>
        /// <param name="theRow">(Standard_Integer)</param>
        /// <param name="theCol">(Standard_Integer)</param>
        /// <param name="theValue">(T)</param>
        public unsafe void SetValue(ulong theRow, ulong theCol, double theValue)
        {
            ((double*)_NativeInstance)[(int)theCol * 4 + (int)theRow] = theValue;
            // Keeps the wrapper alive until the write at col*4+row has completed.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Assigns the values of the matrix row.
        /// </summary>
        /// <param name="theRow">(Standard_Integer)</param>
        /// <param name="theVec">(NCollection_Vec3&lt;T&gt;*)</param>
        public unsafe void SetRow(ulong theRow, Graphic3d_Vec3d theVec)
        {
            // The row index is narrowed to uint. theVec must not be null.
            NativeMethods.Mat4dSetRow(_NativeInstance, (uint)theRow, theVec.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Assigns the values of the matrix column.
        /// </summary>
        /// <param name="theCol">(Standard_Integer)</param>
        /// <param name="theVec">(NCollection_Vec3&lt;T&gt;*)</param>
        public unsafe void SetColumn(ulong theCol, Graphic3d_Vec3d theVec)
        {
            NativeMethods.Mat4dSetColumn(_NativeInstance, (uint)theCol, theVec.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Assigns the values of matrix diagonal.
        /// </summary>
        /// <param name="theVec">(NCollection_Vec3&lt;T&gt;*)</param>
        public unsafe void SetDiagonal(Graphic3d_Vec3d theVec)
        {
            NativeMethods.Mat4dSetDiagonal(_NativeInstance, theVec.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Matrix 4x4 is zero.
        /// </summary>
        public unsafe bool IsZero()
        {
            bool ret = NativeMethods.Mat4dIsZero(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Matrix 4x4 is identity.
        /// </summary>
        public unsafe bool IsIdentity()
        {
            bool ret = NativeMethods.Mat4dIsIdentity(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Compare all elements of the matrices.
        /// </summary>
        /// <param name="theOther">(NCollection_Mat4&lt;T&gt;*)</param>
        public unsafe bool IsEqual(Graphic3d_Mat4d theOther)
        {
            bool ret = NativeMethods.Mat4dIsEqual(_NativeInstance, theOther._NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Divide all elements of matrix by the given value.
        /// </summary>
        /// <param name="theFactor">(Standard_Real)</param>
        public unsafe void Divide(double theFactor)
        {
            // The division runs directly in double with no widening step. A zero factor gives
            // infinity or NaN, not an exception.
            double* data = (double*)_NativeInstance;
            for (int i = 0; i < 16; ++i)
            {
                data[i] = data[i] / theFactor;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Add the corresponding elements of two matrices.
        /// </summary>
        /// <param name="theMat">(NCollection_Mat4&lt;T&gt;*)</param>
        public unsafe void Add(Graphic3d_Mat4d theMat)
        {
            // Only this matrix is written. If theMat wraps the same memory, every element doubles.
            double* other = (double*)theMat._NativeInstance;
            double* data = (double*)_NativeInstance;
            for (int i = 0; i < 16; ++i)
            {
                data[i] = other[i] + data[i];
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Subtract the corresponding elements of two matrices.
        /// </summary>
        /// <param name="theMat">(NCollection_Mat4&lt;T&gt;*)</param>
        public unsafe void Subtract(Graphic3d_Mat4d theMat)
        {
            // Computes this minus theMat. Subtracting a matrix from itself gives zero for finite
            // elements.
            double* other = (double*)theMat._NativeInstance;
            double* data = (double*)_NativeInstance;
            for (int i = 0; i < 16; ++i)
            {
                data[i] = data[i] - other[i];
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns determinant of matrix 3x3.
        /// </summary>
        /// <returns>(T)</returns>
        public unsafe double DeterminantMat3()
        {
            double ret = NativeMethods.Mat4dDeterminantMat3(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// (internal use)
        /// </summary>
        public sealed override unsafe bool Equals(object obj)
        {
            // Compares values through the native IsEqual. The same reference returns true without
            // a native call, and null returns false.
            if (object.ReferenceEquals(this, obj)) return true;
            if (object.ReferenceEquals(null, obj)) { GC.KeepAlive(this); return false; }
            if (this.GetType() != obj.GetType() && !obj.GetType().IsSubclassOf(this.GetType())) { GC.KeepAlive(this); return false; }
            bool ret = NativeMethods.Mat4dIsEqual(_NativeInstance, ((Graphic3d_Mat4d)obj)._NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

    }

}
