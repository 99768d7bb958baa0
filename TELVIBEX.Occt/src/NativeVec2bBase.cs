/*
 * Holds and releases the native pointer behind Graphic3d_Vec2b. The constructor records the
 * pointer and whether this wrapper owns it. Dispose, or the finalizer if Dispose is never called,
 * goes through ReleaseNative, which frees an owned block via DeleteInstance and in every case
 * nulls the pointer. Because the pointer becomes null, a second Dispose does nothing and
 * IsDisposed turns true.
 */
using System.Runtime.InteropServices;

#nullable disable

namespace TELVIBEX.Occt
{
    public abstract class NativeVec2bBase : global::System.IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0
        }

        protected unsafe NativeVec2bData* _NativeInstance;
        protected bool _DeleteOnFinalize;
        protected virtual unsafe void DeleteInstance()
        {
            NativeVec2bData* __instance = _NativeInstance;
            if (!(__instance == null))
            {
                // The second argument, 2, is the byte size of the two-sbyte vector.
                NativeMethods.delete((void*)__instance, (uint)2);
                _NativeInstance = null;
            }
        }

        public unsafe NativeVec2bBase(NativeVec2bData* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = default(NativeVec2bData*);
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        private unsafe void ReleaseNative()
        {
            if (this is null || _NativeInstance == null)
            {
                return;
            }

            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }

            _NativeInstance = null;
        }

        public unsafe bool IsDisposed()
        {
            return (this is null) || _NativeInstance == null;
        }

        public override unsafe bool Equals(object obj)
        {
            if (base.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                // Equality here means the same native block: two wrappers are equal exactly when
                // they point at the same address, and a null obj or a foreign type returns false.
                return (nint)_NativeInstance == (nint)((TELVIBEX.Occt.NativeVec2bBase)obj)._NativeInstance;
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

        public void Dispose()
        {
            Dispose(disposing: true);
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        ~NativeVec2bBase()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        /// Leaves the pointer null, so IsDisposed reports true until a pointer is stored.
        /// </summary>
        public unsafe NativeVec2bBase(InitMode init)
        {
            _NativeInstance = default(NativeVec2bData*);
            _DeleteOnFinalize = true;
        }
    }
}
