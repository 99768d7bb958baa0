/*
 * Provides a lifetime base for IntArrayRef pointers and Graphic3d_Vec2i, a pair of ints at byte
 * offsets 0 and 4. The base owns or borrows the pointer and frees an owned one with Module1.delete
 * and a size of 8. The vector accesses components directly in native memory and forwards Dot,
 * Modulus and SquareModulus to Module1. Equals and GetHashCode on the vector go by component
 * values, overriding the base's pointer identity.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class DisposableNativeBase8 : global::System.IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0
        }

        /// <summary>
        /// Null signals disposal; vector members read through it without checking.
        /// </summary>
        protected unsafe global::IntArrayRef* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            global::IntArrayRef* nativeInstance_ = _NativeInstance;
            if (_NativeInstance != null)
                Module1.delete(nativeInstance_, 8u);
            _NativeInstance = null;
        }

        public unsafe DisposableNativeBase8(global::IntArrayRef* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~DisposableNativeBase8()
        {
            ReleaseNative();
        }

        /// <summary>
        /// Frees only when owned and non-null, then always clears the pointer, so IsDisposed is
        /// true afterward and a repeated release does nothing.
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
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((global::TELVIBEX.Occt.DisposableNativeBase8)obj)._NativeInstance;
            }

            return false;
        }

        /// <summary>
        /// The hash is the address truncated to int, consistent with pointer-identity Equals.
        /// </summary>
        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        public void Dispose()
        {
            // Calling the virtual overload lets a derived Dispose(bool) run before finalization is
            // suppressed.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Leaves an empty wrapper that IsDisposed reports as disposed.
        /// </summary>
        public unsafe DisposableNativeBase8(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }

    public sealed class Graphic3d_Vec2i : DisposableNativeBase8
    {
        /// <summary>
        /// Borrows the referenced struct without deleting it, so it must stay alive and in place
        /// while wrapped.
        /// </summary>
        public unsafe Graphic3d_Vec2i(ref global::IntArrayRef nativeInstance)
            : base((global::IntArrayRef*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        {
        }

        /// <summary>
        /// Takes ownership; the 8-byte block is freed on Dispose or finalization.
        /// </summary>
        public unsafe Graphic3d_Vec2i(global::IntArrayRef* nativeInstance)
            : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        public unsafe global::IntArrayRef* NativeInstance => _NativeInstance;

        public static int Length()
        {
            return 2;
        }

        public unsafe void SetValues(int theX, int theY)
        {
            // x lands at offset 0 and y at offset 4, e.g. SetValues(7, -3) gives x() 7 and y() -3.
            global::IntArrayRef* nativeStruct = _NativeInstance;
            *(int*)nativeStruct = theX;
            *(int*)((nint)nativeStruct + 4) = theY;
            GC.KeepAlive(this);
        }

        public unsafe int x()
        {
            int x_Struct = *(int*)_NativeInstance;
            GC.KeepAlive(this);
            return x_Struct;
        }

        public unsafe int y()
        {
            int y_Struct = *(int*)((nint)_NativeInstance + 4);
            GC.KeepAlive(this);
            return y_Struct;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEqual(global::TELVIBEX.Occt.Graphic3d_Vec2i theOther)
        {
            int result;
            global::IntArrayRef* other_Instance;
            global::IntArrayRef* nativeStruct;
            other_Instance=theOther._NativeInstance;
            nativeStruct = _NativeInstance;
            // Exact integer comparison of both components.
            if (*(int*)nativeStruct == *(int*)other_Instance && *(int*)((nint)nativeStruct + 4) == *(int*)((nint)other_Instance + 4))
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

        public unsafe void Multiply(int theFactor)
        {
            // Multiplies both components in place, e.g. (3, -4) times 5 becomes (15, -20).
            global::IntArrayRef* nativeInstance = _NativeInstance;
            *(int*)nativeInstance *= theFactor;
            *(int*)((nint)nativeInstance + 4) *= theFactor;
            GC.KeepAlive(this);
        }

        public unsafe int maxComp()
        {
            int x_Struct;
            int y_Struct;
            global::IntArrayRef* nativeStruct;
            nativeStruct = _NativeInstance;
            // y_Struct holds offset 0 and x_Struct offset 4, whatever the names say.
            y_Struct = *(int*)nativeStruct;
            x_Struct = *(int*)((nint)nativeStruct + 4);
            int result;
            // Returns the larger component, e.g. (2, 9) gives 9; on a tie the offset-4 value is
            // returned.
            if (y_Struct <= x_Struct)
            {
                result = x_Struct;
            }
            else
            {
                result = y_Struct;
            }

            GC.KeepAlive(this);
            return result;
        }

        public unsafe int minComp()
        {
            int x_Struct;
            int y_Struct;
            global::IntArrayRef* nativeStruct;
            nativeStruct = _NativeInstance;
            y_Struct = *(int*)nativeStruct;
            x_Struct = *(int*)((nint)nativeStruct + 4);
            int result;
            // Returns the smaller component, e.g. (2, 9) gives 2; on a tie the offset-4 value is
            // returned.
            if (y_Struct >= x_Struct)
            {
                result = x_Struct;
            }
            else
            {
                result = y_Struct;
            }

            GC.KeepAlive(this);
            return result;
        }

        public unsafe int Dot(global::TELVIBEX.Occt.Graphic3d_Vec2i theOther)
        {
            global::IntArrayRef* _nativeInstance_ = theOther._NativeInstance;
            int result;
            // Module1.vta produces the result from both native pointers; only this wrapper is kept
            // alive.
            result = Module1.vta(_NativeInstance, _nativeInstance_);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int Modulus()
        {
            // The result is an int, as returned by Module1.vsz.
            int result = Module1.vsz(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int SquareModulus()
        {
            int result = Module1.vsy(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public sealed override unsafe bool Equals(object? obj)
        {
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
            global::IntArrayRef* other_Instance;
            global::IntArrayRef* nativeStruct;
            Type runtimeType;
            Type runtimeType2=GetType();
            runtimeType = obj.GetType();
            // Only the same type or a subclass passes; since the class is sealed, that means
            // another Graphic3d_Vec2i.
            if (!runtimeType2.Equals(runtimeType) && !runtimeType.IsSubclassOf(runtimeType2))
            {
                GC.KeepAlive(this);
                return false;
            }
            other_Instance = ((global::TELVIBEX.Occt.Graphic3d_Vec2i)obj)._NativeInstance;
            nativeStruct = _NativeInstance;
            // Value equality, so separate buffers holding (1, 2) are equal and, through
            // GetHashCode, hash alike.
            if (*(int*)nativeStruct == *(int*)other_Instance && *(int*)((nint)nativeStruct + 4) == *(int*)((nint)other_Instance + 4))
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
            // Hashes the contents so that vectors equal under Equals share a hash.
            global::IntArrayRef* nativeStruct = _NativeInstance;
            // A disposed wrapper hashes to 0 rather than dereferencing null.
            if (nativeStruct == null)
            {
                return 0;
            }
            // HashCode.Combine uses a per-process random seed, so these hashes differ between runs
            // and must not be persisted.
            int result = HashCode.Combine(*(int*)nativeStruct, *(int*)((nint)nativeStruct + 4));
            GC.KeepAlive(this);
            return result;
        }
    }

}
