/*
 * Wraps a raw pointer to a native TopTools_LocationSet together with a flag saying whether this
 * wrapper owns it. Both Dispose and the finalizer release through ReleaseNative, which frees the
 * native object only when it is owned and then clears the pointer. A second release therefore does
 * nothing, and IsDisposed turns true. Equality and hashing go by the native address.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace TELVIBEX.Occt
{
    public abstract class NativeHandle11 : IDisposable
    {
        protected unsafe global::TopTools_LocationSet* _NativeInstance;
        protected bool _DeleteOnFinalize;
        
        /// <summary>
        /// Runs DestroyLocationSet before DeleteNative, so the object is torn down before its
        /// memory is handed back. The null check makes this a no-op on an empty wrapper.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            var __instance = _NativeInstance;
            if (__instance != null)
            {
                NativeMethods.DestroyLocationSet((NativeBase*) __instance);
                NativeMethods.DeleteNative((void*) __instance);
                _NativeInstance = null;
            }
        }
        
        public unsafe NativeHandle11(global::TopTools_LocationSet* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// A non-owning wrapper loses its pointer here without freeing it.
        /// </summary>
        private unsafe void ReleaseNative()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // True only for an obj of this runtime type or a subtype, and null gives false. Two
            // wrappers over one native object compare equal.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return (IntPtr) _NativeInstance == (IntPtr) ((NativeHandle11) obj)._NativeInstance;
            }
            return false;
        }
        
        public override unsafe int GetHashCode()
        {
            // Equal pointers give equal hashes, which keeps this consistent with Equals.
            var _NativeInstance2 = (int) _NativeInstance;
            return _NativeInstance2;
        }

        /// <summary>
        /// disposing is never looked at, so an explicit Dispose and the finalizer release in the
        /// same way.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        ~NativeHandle11()
        {
            Dispose(false);
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Starts with no pointer but marked as owner. Any pointer a derived class later stores in
        /// _NativeInstance is therefore freed on release.
        /// </summary>
        public unsafe NativeHandle11(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        public enum InitMode : int
        {
            Uninitialized = 0
        }
    }
}
