/*
 * Three abstract wrapper bases, for a sequence, a Standard_Transient array and a map, each pair a
 * raw native pointer with an ownership flag and tie its lifetime to IDisposable and a finalizer.
 * The constructor stores the pointer and the flag. Dispose() and the finalizer both go through
 * Dispose(bool) to a private release step. That step acts only when the pointer is non-null: it
 * calls DeleteInstance if the wrapper owns the block, then nulls the pointer. Equality and hashing
 * use the pointer value, and IsDisposed reports whether the pointer is null.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeSequenceBase : IDisposable
    {
        /// <summary>
        /// Null after release. Ownership is set by deleteOnFinalize at construction and never
        /// changes afterwards.
        /// </summary>
        protected unsafe NativeSequenceHandle2* _NativeInstance;

        /// <summary>
        /// When true, release calls DeleteInstance. When false, release only drops the pointer and
        /// the native sequence stays alive.
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// A null instance is accepted. Such a wrapper reads as disposed at once, and release finds
        /// nothing to do.
        /// </summary>
        public unsafe NativeSequenceBase(NativeSequenceHandle2* instance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        private unsafe void ReleaseNativeInstance ()
        {
            int n1;
            // The result depends on _NativeInstance: a null pointer gives n1 = 1, and the block
            // below is skipped.
            if (this != null && _NativeInstance != null)
            {
                n1 = 0;
            }
            else
            {
                n1 = 1;
            }
            // Only a live pointer is released, so a second Dispose is a no-op.
            if ((Byte)n1 == 0)
            {
                if (_DeleteOnFinalize)
                {
                    // DeleteInstance is called while _NativeInstance still holds the pointer; the
                    // field is cleared only after it returns.
                    DeleteInstance();
                }
                // Cleared even without deletion, so IsDisposed becomes true for non-owning
                // wrappers too.
                _NativeInstance = null;
            }
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public unsafe bool IsDisposed ()
        {
            int n1;
            // A wrapper built with a null pointer also reports true here, even though it was never
            // disposed.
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
            // The test uses this object's runtime type. If b's type derives from a's, a.Equals(b)
            // can be true while b.Equals(a) is false.
            if (GetType().IsInstanceOfType(obj))
            {
                // Equal when both wrap the same native sequence; a null obj fails the type test.
                bool result = (IntPtr)_NativeInstance == (IntPtr)((NativeSequenceBase)obj)._NativeInstance;
                GC.KeepAlive(this);
                return result;
            }
            return false;
        }

        public override unsafe int GetHashCode ()
        {
            // On a 64-bit process only the low 32 bits survive the cast. For example, pointer
            // 0x100000010 hashes to 16, the same as pointer 0x10.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose ([MarshalAs (UnmanagedType.U1)] bool disposing)
        {
            // disposing is not consulted, so an explicit Dispose and the finalizer run the same
            // release.
            ReleaseNativeInstance();
        }

        public void Dispose ()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            // Keeps the wrapper reachable to the end of Dispose, so its finalizer cannot start
            // while the release above is still running.
            GC.KeepAlive(this);
        }

        ~NativeSequenceBase()
        {
            // An owning wrapper that was never disposed still has its block deleted here, through
            // the same ownership check.
            Dispose(false);
        }

        protected enum InitMode
        {
            Uninitialized = 0,
        }

    }

    public abstract partial class NativeTransientArrayBase : IDisposable
    {
        /// <summary>
        /// The Standard_Transient array wrapper stores its pointer here; it is null after release.
        /// </summary>
        protected unsafe NativeTransientArrayHandle* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Same two-step field setup as the other bases: only deleteOnFinalize decides whether
        /// release deletes the block.
        /// </summary>
        public unsafe NativeTransientArrayBase(NativeTransientArrayHandle* instance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        private unsafe void ReleaseNativeInstance ()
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
            // n1 is 0 only for a live pointer.
            if ((Byte)n1 == 0)
            {
                // With _DeleteOnFinalize false, the pointer is still cleared below, but the native
                // array is left untouched.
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
            // Once this returns true, the derived array accessors must not be called, because they
            // dereference _NativeInstance without a check.
            return (Byte)n1 != 0;
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public override unsafe bool Equals (object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                bool result = (IntPtr)_NativeInstance == (IntPtr)((NativeTransientArrayBase)obj)._NativeInstance;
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
            ReleaseNativeInstance();
        }

        public void Dispose ()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeTransientArrayBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Starts with no native block, and the owning flag defaults to true until a pointer is
        /// assigned.
        /// </summary>
        public unsafe NativeTransientArrayBase(NativeTransientArrayBase.InitMode init)
        {
            // With a null pointer, Dispose and the finalizer do nothing until a pointer is stored
            // in the field.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }

    }

    public abstract partial class NativeMapBase : IDisposable
    {
        /// <summary>
        /// Same lifetime rules as the other bases, for a native map.
        /// </summary>
        protected unsafe NativeMapHandle* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// A non-owning map wrapper (false) can be disposed without affecting other wrappers that
        /// share the same native map.
        /// </summary>
        public unsafe NativeMapBase(NativeMapHandle* instance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        private unsafe void ReleaseNativeInstance ()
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
            if ((Byte)n1 == 0)
            {
                if (_DeleteOnFinalize)
                {
                    // Runs at most once per pointer, because the field is nulled right after and
                    // later releases see null.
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
            if (GetType().IsInstanceOfType(obj))
            {
                // Pointer identity: two wrappers of one map are equal.
                bool result = (IntPtr)_NativeInstance == (IntPtr)((NativeMapBase)obj)._NativeInstance;
                GC.KeepAlive(this);
                return result;
            }
            return false;
        }

        public override unsafe int GetHashCode ()
        {
            // Truncated pointer; any wrapper without a pointer hashes to 0.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose ([MarshalAs (UnmanagedType.U1)] bool disposing)
        {
            // The finalizer also reaches this release, so for an owning wrapper the native map is
            // deleted even if Dispose is never called.
            ReleaseNativeInstance();
        }

        public void Dispose ()
        {
            // Release runs before SuppressFinalize. If release throws, the finalizer stays
            // registered and tries again later.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeMapBase()
        {
            // If Dispose already ran, the pointer is null here and nothing more happens.
            Dispose(false);
        }

        protected enum InitMode
        {
            Uninitialized = 0,
        }

    }

}
