using System;

#pragma warning disable CS0419

using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class CurveToolHandle : System.IDisposable
    {
        /// <summary>
        /// The pointer is null after release. Owned objects are freed through aiop.
        /// </summary>
        protected unsafe global::BRepLProp_CurveTool* _NativeInstance;
        protected bool _DeleteOnFinalize;
        /// <summary>
        /// Hands the pointer to aiop and then clears it, so a repeated release does nothing.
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
        /// Defaults are set first and then replaced, so deleteOnFinalize alone decides ownership.
        /// </summary>
        public unsafe CurveToolHandle(global::BRepLProp_CurveTool* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// An empty wrapper: the pointer is null and IsDisposed() is true.
        /// </summary>
        public unsafe CurveToolHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Deletion happens only when owned. Borrowed pointers are only dropped.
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
            // A null or unrelated obj gives false. The operand order can change the result for
            // derived types.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                var other = (CurveToolHandle)obj;
                return _NativeInstance == other._NativeInstance;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Only the low 32 bits of the address are used in a 64-bit process, so equal hashes do not
        /// mean the same object.
        /// </summary>
        public override unsafe int GetHashCode() => (int) _NativeInstance;

        ~CurveToolHandle()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both paths release at once.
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
        /// The release comes before SuppressFinalize, and KeepAlive keeps this reachable until the
        /// end.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Tool to compute differential properties of a BRepAdaptor_Curve.
    /// </summary>
    public sealed unsafe class BRepLProp_CurveTool : CurveToolHandle
    {
        /// <summary>
        /// Initializes a new instance over an existing native object.
        /// </summary>
        public BRepLProp_CurveTool(global::BRepLProp_CurveTool* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Initializes a new instance over an existing native object.
        /// </summary>
        public BRepLProp_CurveTool(global::BRepLProp_CurveTool* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        /// <summary>
        /// Returns the native object handle.
        /// </summary>
        public new global::BRepLProp_CurveTool* NativeInstance => _NativeInstance;

        /// <summary>
        /// Returns the continuity of the curve C.
        /// </summary>
        public static unsafe int Continuity(BRepAdaptor_Curve C) => Module1.alkv(C.NativeInstance);
        /// <summary>
        /// Returns the first parameter used to define the curve C.
        /// </summary>
        public static unsafe double FirstParameter(BRepAdaptor_Curve C) => Module1.alku(C.NativeInstance);
        /// <summary>
        /// Returns the last parameter used to define the curve C.
        /// </summary>
        public static unsafe double LastParameter(BRepAdaptor_Curve C) => Module1.alkt(C.NativeInstance);
    }
}
