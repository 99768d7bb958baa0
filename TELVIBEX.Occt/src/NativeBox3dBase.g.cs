using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeBox3dBase : IDisposable
    {
        protected unsafe global::Bnd_B3d* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        protected virtual unsafe void DeleteInstance ()
        {
            var __native = _NativeInstance;
            if (__native != null)
            {
                global::Module1.Delete ((void*)__native);
                _NativeInstance = null;
            }
        }

        public unsafe NativeBox3dBase (global::Bnd_B3d* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public NativeBox3dBase (InitMode init)
        {
        }

        ~NativeBox3dBase ()
        {
            Dispose (false);
        }

        private unsafe void ReleaseNativeInstance ()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance ();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed ()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals (object obj)
        {
            if (GetType ().IsInstanceOfType (obj))
            {
                GC.KeepAlive (this);
                return _NativeInstance == ((NativeBox3dBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode ()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose ([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance ();
        }

        public void Dispose ()
        {
            Dispose (true);
            GC.SuppressFinalize (this);
            GC.KeepAlive (this);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
