using System;

#pragma warning disable CS0419

using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class BRepLPropHandle : System.IDisposable
    {
        /// <summary>
        /// The pointer is null after release. Owned objects are freed through aiop.
        /// </summary>
        protected unsafe global::BRepLProp* _NativeInstance;
        protected bool _DeleteOnFinalize;
        /// <summary>
        /// Hands the pointer to aiop and clears it, so a repeated release does nothing.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            var native = _NativeInstance;
            if (native != null)
            {
                Module1.aiop((void*) native);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Defaults are set first and then replaced, so the arguments alone decide the pointer and
        /// ownership.
        /// </summary>
        public unsafe BRepLPropHandle(global::BRepLProp* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// This leaves the wrapper empty with ownership on, so IsDisposed() is true.
        /// </summary>
        public unsafe BRepLPropHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Only owned objects are freed, and the pointer is cleared either way.
        /// </summary>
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
            // A null or unrelated obj gives false. Equality means the same native address.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                var other = (BRepLPropHandle)obj;
                return _NativeInstance == other._NativeInstance;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Only the low 32 bits of the address are used in a 64-bit process, so hashes can collide.
        /// </summary>
        public override unsafe int GetHashCode() => (int) _NativeInstance;

        /// <summary>
        /// Both paths release at once, whichever way this is reached.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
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

        /// <summary>
        /// The release comes before SuppressFinalize, and KeepAlive holds this until both have run.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~BRepLPropHandle()
        {
            Dispose(false);
        }
    }

    /// <summary>
    /// Properties of curves.
    /// </summary>
    public sealed unsafe class BRepLProp : BRepLPropHandle
    {
        /// <summary>
        /// Initializes a new instance over an existing native object.
        /// </summary>
        public BRepLProp(global::BRepLProp* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Initializes a new instance over an existing native object.
        /// </summary>
        public BRepLProp(global::BRepLProp* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        /// <summary>
        /// Returns the native object handle.
        /// </summary>
        public new global::BRepLProp* NativeInstance => _NativeInstance;

        /// <summary>
        /// Returns the continuity between curves C1 and C2 at the
        ///                parameters `u1` and `u2`.
        /// </summary>
        public static unsafe GeomAbs_Shape Continuity(BRepAdaptor_Curve C1, BRepAdaptor_Curve C2, double u1, double u2)
            => (GeomAbs_Shape)
               Module1.alla(C1.NativeInstance, C2.NativeInstance, u1, u2);
        /// <summary>
        /// Returns the continuity between curves C1 and C2 at the
        ///                parameters `u1` and `u2`.
        ///                tl and ta are the linear and angular tolerances.
        /// </summary>
        public static unsafe GeomAbs_Shape Continuity(BRepAdaptor_Curve C1, BRepAdaptor_Curve C2, double u1, double u2, double tl, double ta)
            => (GeomAbs_Shape)
               Module1.alla(C1.NativeInstance, C2.NativeInstance, u1, u2, tl, ta);
    }
}
