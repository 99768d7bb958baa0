/*
 * Wraps a pointer to a native BRepLib_ToolTriangulatedShape in a disposable managed handle that
 * records whether the wrapper owns that native object. Dispose() and the finalizer both go through
 * Dispose(bool) into ReleaseNativeInstance. That method calls DeleteInstance only for owned
 * objects and then clears the pointer, so a second release finds null and does nothing. Equality
 * and hashing follow the native address, not the wrapper.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class ToolTriangulatedShapeHandle : System.IDisposable
    {
        protected unsafe global::BRepLib_ToolTriangulatedShape* _NativeInstance;
        /// <summary>
        /// When false, releasing only forgets the pointer and leaves the native object alive.
        /// </summary>
        protected bool _DeleteOnFinalize;
        protected virtual unsafe void DeleteInstance()
        {
            var native = _NativeInstance;
            if (native != null)
            {
                // Passes the address and the flag 1 to Module1.delete, then nulls the field so no
                // later release reaches the same address.
                Module1.delete((void*) native, 1);
                _NativeInstance = null;
            }
        }

        public unsafe ToolTriangulatedShapeHandle(global::BRepLib_ToolTriangulatedShape* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // The defaults are written first and then replaced, so the handle owns the object only
            // when deleteOnFinalize is true.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null, so IsDisposed reports true until a derived class stores an
        /// instance.
        /// </summary>
        public unsafe ToolTriangulatedShapeHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        private unsafe void ReleaseNativeInstance()
        {
            if ((this == null || _NativeInstance == null) == false)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed() => this == null || _NativeInstance == null;

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Passes only when obj is of this wrapper's runtime type or derived from it, so null
            // fails; two wrappers over one address then compare equal.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                var other = (ToolTriangulatedShapeHandle)obj;
                return _NativeInstance == other._NativeInstance;
            }
            else
            {
                return false;
            }
        }

        public override unsafe int GetHashCode() => (int) _NativeInstance;

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches release the same way, so finalization frees an owned native object
            // that was never disposed.
            if (disposing)
            {
                ReleaseNativeInstance();
            }
            else
            {
                // this is a finalizer invocation
                // free native resources right away if it hasn't been done yet
                ReleaseNativeInstance();
            }
        }

        public enum InitMode
        {
            Uninitialized = 0
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit release the finalizer has nothing left to do. KeepAlive holds the
            // wrapper reachable until these calls finish.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~ToolTriangulatedShapeHandle()
        {
            Dispose(false);
        }
    }

    /// <summary>
    /// Higher-level tool for triangulated shape with methods operating the shapes and
    ///  triangulation of shape[s] (not combined).
    /// </summary>
    public sealed unsafe class BRepLib_ToolTriangulatedShape : ToolTriangulatedShapeHandle
    {
        /// <summary>
        /// Initializes a new instance over an existing native object.
        /// </summary>
        public BRepLib_ToolTriangulatedShape(global::BRepLib_ToolTriangulatedShape* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Initializes a new instance over an existing native object.
        /// </summary>
        public BRepLib_ToolTriangulatedShape(global::BRepLib_ToolTriangulatedShape* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        /// <summary>
        /// Returns the native object handle.
        /// </summary>
        public new global::BRepLib_ToolTriangulatedShape* NativeInstance => _NativeInstance;

    }
}
