/*
 * Wraps a native BRepGProp_EdgeTool pointer and exposes static queries that take a
 * BRepAdaptor_Curve: first and last parameters, an integration order, and an interval count and
 * interval values for a given continuity. EdgeToolHandleBase manages the pointer with an
 * owned-or-borrowed rule. Dispose or the finalizer call ReleaseNative, which runs DeleteInstance
 * only when _DeleteOnFinalize is true and then clears the pointer. None of the static methods read
 * _NativeInstance, so they work without any EdgeTool instance.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class EdgeToolHandleBase : IDisposable
    {
        #pragma warning disable 169, 414, 649
        protected unsafe global::BRepGProp_EdgeTool* _NativeInstance;
        protected Boolean _DeleteOnFinalize;
        #pragma warning restore 169, 414, 649

        /// <summary>
        /// Only one native call, Module1.aiop, receives the pointer here. The field is cleared
        /// straight after, so the pointer is never passed twice.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::BRepGProp_EdgeTool* theInstance;
            global::BRepGProp_EdgeTool* theToDeleteNative = _NativeInstance;

            if (theToDeleteNative != null)
            {
                theInstance = theToDeleteNative;

                // Regular - delete instance, mark us as deleted
                Module1.aiop(theInstance);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// No member here writes _DeleteOnFinalize after construction, so this argument decides
        /// ownership for the wrapper's whole life.
        /// </summary>
        public unsafe EdgeToolHandleBase(global::BRepGProp_EdgeTool* instance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean deleteOnFinalize)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
            _NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        public enum InitMode
        {
Uninitialized,
        }
        public unsafe EdgeToolHandleBase(InitMode init)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~EdgeToolHandleBase()
        {
            ReleaseFromFinalizer();
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private void ReleaseFromFinalizer()
        {
            ReleaseNative();
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private unsafe void ReleaseNative()
        {
            // The early return makes release idempotent: a finalizer after a manual release, or a
            // second Dispose, does nothing.
            if (this == null || this._NativeInstance == null)
            {
                return;
            }
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            this._NativeInstance = null;
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.I1)]
        public unsafe Boolean IsDisposed()
        {
            return this == null || this._NativeInstance == null;
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.I1)]
        public override unsafe Boolean Equals(object obj)
        {
            Boolean ret_val = false;
            // The check uses this object's runtime type, so obj must be that type or derived from
            // it; the cast below then cannot fail.
            if (this.GetType().IsInstanceOfType(obj))
            {
                ret_val = this._NativeInstance == ((EdgeToolHandleBase)obj)._NativeInstance;
            }
            global::System.GC.KeepAlive(this);
            return ret_val;
        }

        public override unsafe int GetHashCode()
        {
            int hash_code = (int)this._NativeInstance;
            return hash_code;
        }

        /// <summary>
        /// Both branches perform the same release, so the outcome does not depend on the value of
        /// disposing.
        /// </summary>
        protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean disposing)
        {
            if (disposing)
            {
                ReleaseNative();
            }
            else
            {
                ReleaseNative();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }
    }

    public sealed class BRepGProp_EdgeTool : global::TELVIBEX.Occt.EdgeToolHandleBase
    {
        /// <summary>
        /// Passes false: the wrapper borrows the native object and leaves freeing it to its owner.
        /// </summary>
        public unsafe BRepGProp_EdgeTool(global::BRepGProp_EdgeTool* nativeInstance) : base(nativeInstance, false)
        {
        }

        public unsafe BRepGProp_EdgeTool(global::BRepGProp_EdgeTool* nativeInstance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::BRepGProp_EdgeTool* NativeInstance => _NativeInstance;

        /// <summary>
        /// Static, and reads only C's native pointer, so there is no GC.KeepAlive on this here.
        /// </summary>
        public static unsafe double FirstParameter(TELVIBEX.Occt.BRepAdaptor_Curve C)
        {
            var __ret = Module1.aleo(C.NativeInstance);
            return __ret;
        }
        public static unsafe double LastParameter(TELVIBEX.Occt.BRepAdaptor_Curve C)
        {
            var __ret = Module1.alen(C.NativeInstance);
            return __ret;
        }
        public static unsafe Int32 IntegrationOrder(TELVIBEX.Occt.BRepAdaptor_Curve C)
        {
            var __ret = Module1.alem(C.NativeInstance);
            return __ret;
        }
        /// <summary>
        /// The managed enum value is cast straight to the native GeomAbs_Shape, so both enums must
        /// keep matching numeric values. The count returned is whatever Module1.alej reports for C
        /// and S.
        /// </summary>
        public static unsafe Int32 NbIntervals(TELVIBEX.Occt.BRepAdaptor_Curve C, TELVIBEX.Occt.GeomAbs_Shape S)
        {
            var __ret = Module1.alej(C.NativeInstance, (global::GeomAbs_Shape)S);
            return __ret;
        }
        /// <summary>
        /// Returns nothing: results can only come back through the native array behind T.
        /// </summary>
        public static unsafe void Intervals(TELVIBEX.Occt.BRepAdaptor_Curve C, TELVIBEX.Occt.TColStd_Array1OfReal T, TELVIBEX.Occt.GeomAbs_Shape S)
        {
            Module1.alei(C.NativeInstance, T.NativeInstance, (global::GeomAbs_Shape)S);
        }
    }
}
