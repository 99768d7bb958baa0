/*
 * Provides lifetime bases for two kinds of native pointers and a wrapper for a native array of
 * integer lists. NativeListArrayBase and NativeHandleBase repeat one pattern: a pointer plus an
 * ownership flag, and a release that calls DeleteInstance only when owned and always clears the
 * pointer. Both compare and hash by address, and their finalizer takes the same release path as
 * Dispose. TColStd_Array1OfListOfInteger reads its count, lower bound and deletable byte from
 * fixed offsets of the native block and resizes through Module1.argq, keeping the wrapper alive
 * across each access with GC.KeepAlive.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeListArrayBase : IDisposable
    {
        /// <summary>
        /// Pointer to the native array; null once released or when built with
        /// InitMode.Uninitialized.
        /// </summary>
        protected unsafe NativeListArrayHandle* _NativeInstance;

        /// <summary>
        /// When true, release also frees the native block through DeleteInstance; otherwise the
        /// pointer is only dropped.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public unsafe NativeListArrayBase(NativeListArrayHandle* instance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        private unsafe void ReleaseNativeInstance ()
        {
            // n1 is 0 only while a pointer is held; the pointer is cleared whether or not it was
            // owned, so repeated Dispose calls do nothing.
            int n1;
            if (this != null && _NativeInstance != null)
            {
                n1 = 0;
            }
            else
            {
                n1 = 1;
            }
            if ((Byte)n1 == 0)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public unsafe bool IsDisposed ()
        {
            // Reports true for any wrapper without a pointer, including uninitialized ones.
            int n1;
            if (this != null && _NativeInstance != null)
            {
                n1 = 0;
            }
            else
            {
                n1 = 1;
            }
            return (Byte)n1 != 0;
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public override unsafe bool Equals (object obj)
        {
            // Equal only for wrappers of this runtime type, or derived from it, that hold the same
            // native address; contents are not compared.
            if (GetType().IsInstanceOfType(obj))
            {
                bool result = (IntPtr)_NativeInstance == (IntPtr)((NativeListArrayBase)obj)._NativeInstance;
                GC.KeepAlive(this);
                return result;
            }
            return false;
        }

        public override unsafe int GetHashCode ()
        {
            // Pointer truncated to int, consistent with Equals; a null pointer gives 0.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose ([MarshalAs (UnmanagedType.U1)] bool disposing)
        {
            // The finalizer and Dispose() share this path; disposing is not consulted.
            ReleaseNativeInstance();
        }

        public void Dispose ()
        {
            Dispose(true);
            // Finalization is suppressed after an explicit release, so the native block is not
            // released a second time.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeListArrayBase()
        {
            Dispose(false);
        }

        public unsafe NativeListArrayBase(NativeListArrayBase.InitMode init)
        {
            // Starts without a pointer but marked as owning, so IsDisposed is true until one is
            // assigned.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }

    }

    public abstract partial class NativeHandleBase : IDisposable
    {
        /// <summary>
        /// Same ownership pattern as NativeListArrayBase, here for NativeHandle4 pointers.
        /// </summary>
        protected unsafe NativeHandle4* _NativeInstance;

        protected bool _DeleteOnFinalize;

        public unsafe NativeHandleBase(NativeHandle4* instance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        private unsafe void ReleaseNativeInstance ()
        {
            // Deletes through DeleteInstance only when owned, then clears the pointer in every
            // case.
            int n1;
            if (this != null && _NativeInstance != null)
            {
                n1 = 0;
            }
            else
            {
                n1 = 1;
            }
            if ((Byte)n1 == 0)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public unsafe bool IsDisposed ()
        {
            int n1;
            if (this != null && _NativeInstance != null)
            {
                n1 = 0;
            }
            else
            {
                n1 = 1;
            }
            return (Byte)n1 != 0;
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public override unsafe bool Equals (object obj)
        {
            // Compares native addresses, not contents; obj must be of this runtime type or derived
            // from it.
            if (GetType().IsInstanceOfType(obj))
            {
                bool result = (IntPtr)_NativeInstance == (IntPtr)((NativeHandleBase)obj)._NativeInstance;
                GC.KeepAlive(this);
                return result;
            }
            return false;
        }

        public override unsafe int GetHashCode ()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose ([MarshalAs (UnmanagedType.U1)] bool disposing)
        {
            // disposing is ignored; both the finalizer and Dispose() end here.
            ReleaseNativeInstance();
        }

        public void Dispose ()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeHandleBase()
        {
            Dispose(false);
        }

        protected enum InitMode
        {
            Uninitialized = 0,
        }

    }

    public sealed partial class TColStd_Array1OfListOfInteger : NativeListArrayBase
    {
        /// <param name="nativeInstance">A pointer to native instance of TColStd_Array1OfListOfInteger</param>
        /// <remarks>
        /// <para>The instance of TColStd_Array1OfListOfInteger represents memory only from managed side.
        /// Thus after destroying the object in managed side native one still lives.</para>
        /// <para>If possible use another constructor of this class.</para>
        /// </remarks>
        public unsafe TColStd_Array1OfListOfInteger(NativeListArrayHandle* nativeInstance)
        : base((NativeListArrayHandle*)(nativeInstance), false)
        {
        }

        /// <param name="nativeInstance">A pointer(<see cref="System.IntPtr" />) to native instance of TColStd_Array1OfListOfInteger</param>
        public unsafe TColStd_Array1OfListOfInteger(System.IntPtr nativeInstance)
        : base((NativeListArrayHandle*)nativeInstance.ToPointer(), true)
        {
        }

        public unsafe NativeListArrayHandle* NativeInstance
        {
            get
            {
                // Returns the stored pointer unchanged, without copying.
                return _NativeInstance;
            }
        }

        public int Size ()
        {
            int ret_val;
            unsafe
            {
                // Element count from the 32-bit field at byte offset 8; Length reads the same
                // field.
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)8)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        /// <remarks>
        /// <para>Same as Size</para>
        /// </remarks>
        public int Length ()
        {
            int ret_val;
            unsafe
            {
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)8)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public bool IsEmpty ()
        {
            bool ret_val;
            unsafe
            {
                // Empty exactly when that count is zero.
                ret_val = ((bool)(*(int*)((nint)_NativeInstance + (nint)8) == 0));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public int Lower ()
        {
            int ret_val;
            unsafe
            {
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)4)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public int Upper ()
        {
            int ret_val;
            unsafe
            {
                // Upper = lower (offset 4) + count - 1, e.g. lower 1 and count 3 give 3; an empty
                // array yields lower - 1.
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)4) + *(int*)((nint)_NativeInstance + (nint)8) - 1));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        /// <summary>
        /// Moves the range to start at theLower; the count is kept, so Upper moves by the same
        /// amount.
        /// </summary>
        public void UpdateLowerBound (int theLower)
        {
            unsafe
            {
                *(int*)((nint)_NativeInstance + (nint)4) = theLower;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Stores lower = theUpper - count + 1, e.g. count 3 and theUpper 5 give lower 3.
        /// </summary>
        public void UpdateUpperBound (int theUpper)
        {
            unsafe
            {
                *(int*)((nint)_NativeInstance + (nint)4) = theUpper - *(int*)((nint)_NativeInstance + (nint)8) + 1;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Resizes the array to specified bounds
        /// </summary>
        /// <param name="theLower">the new array's lower bound</param>
        /// <param name="theUpper">the new array's upper bound</param>
        /// <param name="theToCopyData">flag to copy initial data from old array</param>
        public void Resize (int theLower, int theUpper, [MarshalAs (UnmanagedType.U1)] bool theToCopyData)
        {
            unsafe
            {
                // The Module1.argq call does the resizing; bounds read afterwards come from the
                // updated block.
                Module1.argq(_NativeInstance, theLower, theUpper, theToCopyData);
            }
            GC.KeepAlive(this);
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public bool IsDeletable ()
        {
            bool ret_val;
            unsafe
            {
                // Any non-zero byte at offset 16 means deletable.
                ret_val = ((bool)(*(Byte*)((nint)_NativeInstance + (nint)16) != 0));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

    }

}
