/*
 * Provides a lifetime base for DoubleArrayRef pointers and Graphic3d_Vec2d, a pair of doubles at
 * byte offsets 0 and 8. The base follows the same owning/borrowing scheme as DisposableNativeBase
 * but frees memory with Module1.delete and a size of 16. The vector reads, writes and scales its
 * components directly in native memory, and forwards Dot, Modulus and SquareModulus to Module1.
 * The base compares and hashes by pointer, while the vector overrides both to go by component
 * values.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class DisposableNativeBase16 : global::System.IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0
        }

        /// <summary>
        /// Null marks the wrapper as disposed; every vector member dereferences it without a null
        /// check, so calls after Dispose are not guarded.
        /// </summary>
        protected unsafe global::DoubleArrayRef* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            global::DoubleArrayRef* nativeInstance_ = _NativeInstance;
            if (_NativeInstance != null)
                Module1.delete(nativeInstance_, 16u);
            _NativeInstance = null;
        }

        /// <summary>
        /// The fields end up equal to the arguments; the earlier assignments are overwritten
        /// immediately.
        /// </summary>
        public unsafe DisposableNativeBase16(global::DoubleArrayRef* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~DisposableNativeBase16()
        {
            ReleaseNative();
        }

        /// <summary>
        /// Deletes only an owned, non-null pointer, and clears the field in every case so a
        /// repeated Dispose is a no-op.
        /// </summary>
        private unsafe void ReleaseNative()
        {
            if (_NativeInstance == null || !_DeleteOnFinalize)
            {
                _NativeInstance = null;
                return;
            }
            DeleteInstance();
            _NativeInstance = null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Equal only when both wrappers hold the same address; Graphic3d_Vec2d replaces this
            // with a value comparison.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((global::TELVIBEX.Occt.DisposableNativeBase16)obj)._NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        /// <summary>
        /// Dispose releases at once and then suppresses finalization, so the native memory is freed
        /// exactly once.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Produces an empty wrapper that reports IsDisposed true until a derived class sets the
        /// pointer.
        /// </summary>
        public unsafe DisposableNativeBase16(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }

    public sealed class Graphic3d_Vec2d : DisposableNativeBase16
    {
        /// <summary>
        /// Borrows the caller's struct: nothing is deleted on Dispose, so the struct must outlive
        /// the wrapper and must not move.
        /// </summary>
        public unsafe Graphic3d_Vec2d(ref global::DoubleArrayRef nativeInstance)
            : base((global::DoubleArrayRef*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        {
        }

        /// <summary>
        /// Owns the pointer, which Dispose or the finalizer frees through DeleteInstance with size
        /// 16.
        /// </summary>
        public unsafe Graphic3d_Vec2d(global::DoubleArrayRef* nativeInstance)
            : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        public unsafe global::DoubleArrayRef* NativeInstance => _NativeInstance;

        public static int Length()
        {
            return 2;
        }

        public unsafe void SetValues(double theX, double theY)
        {
            // x goes to offset 0 and y to offset 8, e.g. SetValues(2.0, 3.5) makes x() 2.0 and y()
            // 3.5.
            global::DoubleArrayRef* nativeStruct = _NativeInstance;
            *(double*)nativeStruct = theX;
            *(double*)((nint)nativeStruct + 8) = theY;
            GC.KeepAlive(this);
        }

        public unsafe double x()
        {
            double x_Struct = *(double*)_NativeInstance;
            GC.KeepAlive(this);
            return x_Struct;
        }

        public unsafe double y()
        {
            double y_Struct = *(double*)((nint)_NativeInstance + 8);
            GC.KeepAlive(this);
            return y_Struct;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEqual(global::TELVIBEX.Occt.Graphic3d_Vec2d theOther)
        {
            int result;
            global::DoubleArrayRef* other_Instance;
            global::DoubleArrayRef* nativeStruct;
            other_Instance=theOther._NativeInstance;
            nativeStruct = _NativeInstance;
            // Uses exact double equality per component, so any NaN makes the vectors unequal.
            if (*(double*)nativeStruct == *(double*)other_Instance && *(double*)((nint)nativeStruct + 8) == *(double*)((nint)other_Instance + 8))
            {
                result = 1;
            }
            else
            {
                result = 0;
            }

            GC.KeepAlive(this);
            return (byte)result != 0;
        }

        public unsafe void Multiply(double theFactor)
        {
            // Scales in place in managed code, e.g. (1.5, -2) multiplied by 2 becomes (3, -4).
            global::DoubleArrayRef* nativeInstance = _NativeInstance;
            *(double*)nativeInstance *= theFactor;
            *(double*)((nint)nativeInstance + 8) *= theFactor;
            GC.KeepAlive(this);
        }

        public unsafe double maxComp()
        {
            double maxComp_Struct;
            double x_Struct;
            double y_Struct;
            global::DoubleArrayRef* nativeStruct;
            nativeStruct = _NativeInstance;
            // y_Struct takes offset 0 and x_Struct offset 8, opposite to what their names suggest.
            y_Struct = *(double*)nativeStruct;
            x_Struct = *(double*)((nint)nativeStruct + 8);
            // Returns the larger component, e.g. (4.0, -1.0) gives 4.0; ties and NaN comparisons
            // fall through to the offset-8 value.
            if (y_Struct > x_Struct)
            {
                maxComp_Struct = y_Struct;
            }
            else
            {
                maxComp_Struct = x_Struct;
            }

            GC.KeepAlive(this);
            return maxComp_Struct;
        }

        public unsafe double minComp()
        {
            double minComp_Struct;
            double x_Struct;
            double y_Struct;
            global::DoubleArrayRef* nativeStruct;
            nativeStruct = _NativeInstance;
            y_Struct = *(double*)nativeStruct;
            x_Struct = *(double*)((nint)nativeStruct + 8);
            // Returns the smaller component, e.g. (4.0, -1.0) gives -1.0; ties and NaN fall
            // through to the offset-8 value.
            if (y_Struct < x_Struct)
            {
                minComp_Struct = y_Struct;
            }
            else
            {
                minComp_Struct = x_Struct;
            }

            GC.KeepAlive(this);
            return minComp_Struct;
        }

        public unsafe double Dot(global::TELVIBEX.Occt.Graphic3d_Vec2d theOther)
        {
            double result;
            global::DoubleArrayRef* _nativeInstance_ = theOther._NativeInstance;
            // The result comes from Module1.vyu, given both native pointers.
            result = Module1.vyu(_NativeInstance, _nativeInstance_);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe double Modulus()
        {
            double result = Module1.vyt(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe double SquareModulus()
        {
            double result = Module1.vys(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public sealed override unsafe bool Equals(object? obj)
        {
            // The same-instance shortcut returns true before any component is read.
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            if (object.ReferenceEquals(null, obj))
            {
                GC.KeepAlive(this);
                return false;
            }

            int result;
            global::DoubleArrayRef* other_Instance;
            global::DoubleArrayRef* nativeStruct;
            Type runtimeType;
            Type runtimeType2=GetType();
            runtimeType = obj.GetType();
            // Accepts obj only if its type equals or derives from this type, so other wrapper
            // kinds return false before the cast.
            if (!runtimeType2.Equals(runtimeType) && !runtimeType.IsSubclassOf(runtimeType2))
            {
                GC.KeepAlive(this);
                return false;
            }
            other_Instance = ((global::TELVIBEX.Occt.Graphic3d_Vec2d)obj)._NativeInstance;
            nativeStruct = _NativeInstance;
            // Value equality, so separate native buffers holding (1.0, 2.0) compare equal,
            // matching the content-based GetHashCode below.
            if (*(double*)nativeStruct == *(double*)other_Instance && *(double*)((nint)nativeStruct + 8) == *(double*)((nint)other_Instance + 8))
            {
                result = 1;
            }
            else
            {
                result = 0;
            }

            GC.KeepAlive(this);
            return (byte)result != 0;
        }

        public override unsafe int GetHashCode()
        {
            global::DoubleArrayRef* nativeStruct = _NativeInstance;
            // A disposed wrapper hashes to 0 instead of dereferencing null.
            if (nativeStruct == null)
            {
                return 0;
            }
            // Hashes the contents to match Equals. Adding 0.0 maps -0.0 to 0.0, which compare equal.
            int result = HashCode.Combine(*(double*)nativeStruct + 0.0, *(double*)((nint)nativeStruct + 8) + 0.0);
            GC.KeepAlive(this);
            return result;
        }
    }
}
