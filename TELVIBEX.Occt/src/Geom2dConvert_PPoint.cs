/*
 * Wraps a native Geom2dConvert_PPoint and reads its data straight from native memory. Parameter
 * reads the double at the start of the object. Dist takes the gp_Pnt2d found 8 bytes into this
 * point and into another point and passes both to Module1.ubb. NativePPointBase controls lifetime
 * with the usual delete flag, and its DeleteInstance hands the pointer to Module1.delete together
 * with 40u.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativePPointBase : IDisposable
    {
        protected unsafe global::Geom2dConvert_PPoint* _NativeInstance;

        protected bool _DeleteOnFinalize;

        public enum InitMode
        {
            Uninitialized = 0
        }

        protected virtual unsafe void DeleteInstance()
        {
            global::Geom2dConvert_PPoint* result = _NativeInstance;
            if (result != null)
            {
                // Release goes through Module1.delete with the explicit argument 40u, and the
                // field is cleared after the call.
                Module1.delete((void*)result, 40u);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Ownership is fixed here: neither the base class nor Geom2dConvert_PPoint changes
        /// _DeleteOnFinalize afterwards.
        /// </summary>
        public unsafe NativePPointBase(global::Geom2dConvert_PPoint* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativePPointBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativePPointBase()
        {
            Dispose(false);
        }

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
            if (GetType().IsInstanceOfType(obj))
            {
                global::Geom2dConvert_PPoint* ownInstance = _NativeInstance;
                global::Geom2dConvert_PPoint* nativeInstance = ((NativePPointBase)obj)._NativeInstance;
                GC.KeepAlive(this);
                return ownInstance == nativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }

    public sealed class Geom2dConvert_PPoint : NativePPointBase
    {
        /// <summary>
        /// Wrappers created this way do not own the point, and neither do those returned by
        /// Geom2dConvert_SequenceOfPPoint.Value. Disposing them skips DeleteInstance.
        /// </summary>
        public unsafe Geom2dConvert_PPoint(global::Geom2dConvert_PPoint* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Geom2dConvert_PPoint(global::Geom2dConvert_PPoint* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::Geom2dConvert_PPoint* NativeInstance => _NativeInstance;

        public unsafe double Dist(Geom2dConvert_PPoint theOth)
        {
            // theOth must be non-null and not disposed, because its pointer is read directly and
            // offset by 8 without any check.
            double result = Module1.ubb((gp_Pnt2d*)((nint)_NativeInstance + 8), (gp_Pnt2d*)((nint)theOth._NativeInstance + 8));
            // Both wrappers are kept alive until the native call returns.
            GC.KeepAlive(this);
            GC.KeepAlive(theOth);
            return result;
        }

        public unsafe double Parameter()
        {
            // Reads the first 8 bytes of the native object as a double. No native call is made,
            // but the wrapper is still kept alive until the read is done.
            double result = *(double*)_NativeInstance;
            GC.KeepAlive(this);
            return result;
        }
    }
}
