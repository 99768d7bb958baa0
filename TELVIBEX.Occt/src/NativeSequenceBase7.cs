/*
 * Base for wrappers over native sequences: it holds the native pointer and a flag saying whether
 * this wrapper deletes it, and it runs the release through Dispose or the finalizer. Release calls
 * DeleteInstance only when a pointer is held and the flag is set, then clears the pointer, so
 * repeated disposal does nothing and IsDisposed turns true. Equality and hashing use the native
 * pointer.
 */
using System;
using System.Runtime.InteropServices;
using opencascade;
namespace TELVIBEX.Occt
{
    public abstract unsafe partial class NativeSequenceBase7 : IDisposable
    {
        protected unsafe NativeSequence7* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public unsafe NativeSequenceBase7(NativeSequence7* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Builds an empty wrapper: IsDisposed is true and Dispose does nothing until a pointer is
        /// set.
        /// </summary>
        public unsafe NativeSequenceBase7(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized,
        };

        private unsafe void ReleaseNativeInstance()
        {
            sbyte a;
            if (this != null)
            {
                a = (_NativeInstance == null) ? (sbyte) 1 : (sbyte) 0;
            }
            else
            {
                a = 1;
            }
            if (a == 0)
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
            sbyte a;
            if (this != null)
            {
                a = (_NativeInstance == null) ? (sbyte) 1 : (sbyte) 0;
            }
            else
            {
                a = 1;
            }
            return a != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeSequenceBase7) obj)._NativeInstance;
            }
            return false;
        }

        /// <summary>
        /// The pointer truncated to int, which stays consistent with Equals comparing pointers.
        /// </summary>
        public override unsafe int GetHashCode()
        {
            return (int) _NativeInstance;
        }

        protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        #region IDisposable Support
        /// <summary>
        /// Releases at once, then suppresses the finalizer, whose Dispose(false) would take the
        /// same path.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~NativeSequenceBase7()
        {
            Dispose(false);
        }
        #endregion
    }
}
