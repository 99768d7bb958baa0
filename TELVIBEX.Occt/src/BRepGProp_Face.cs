/*
 * Wraps a native BRepGProp_Face and forwards each query to a Module1 routine on that pointer. The
 * Load overloads bind a face, an edge, or a parameter flag and iso type. The other methods return
 * integration orders and subdivision counts, or fill knot arrays. FaceHandleBase owns or borrows
 * the pointer according to _DeleteOnFinalize, and release through Dispose or the finalizer reaches
 * ReleaseNative, which clears the pointer so DeleteInstance runs at most once. Every instance
 * method ends with GC.KeepAlive so the finalizer cannot release the object during the native call.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class FaceHandleBase : IDisposable
    {
        #pragma warning disable 169, 414, 649
        protected unsafe global::BRepGProp_Face* _NativeInstance;
        protected Boolean _DeleteOnFinalize;
        #pragma warning restore 169, 414, 649

        /// <summary>
        /// Passes the pointer to Module1.rpz together with the constant 1u. The field is then
        /// nulled so no later path reaches the same native object through this wrapper.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::BRepGProp_Face* theInstance;
            global::BRepGProp_Face* theToDeleteNative = _NativeInstance;

            if (theToDeleteNative != null)
            {
                theInstance = theToDeleteNative;

                // Regular - delete instance, mark us as deleted
                Module1.rpz(theInstance, 1u);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// The defaults written first are replaced on the next two statements, so the final state
        /// comes only from instance and deleteOnFinalize.
        /// </summary>
        public unsafe FaceHandleBase(global::BRepGProp_Face* instance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean deleteOnFinalize)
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
        /// <summary>
        /// Produces a wrapper with no native object. IsDisposed is true, and Equals matches only
        /// other null-pointer wrappers of the same type.
        /// </summary>
        public unsafe FaceHandleBase(InitMode init)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        ~FaceHandleBase()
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
            // Returning here when the pointer is null stops DeleteInstance from ever seeing an
            // already released pointer.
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
            // True both after release and for wrappers built with InitMode.Uninitialized, since
            // each leaves the pointer null.
            return this == null || this._NativeInstance == null;
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.I1)]
        public override unsafe Boolean Equals(object obj)
        {
            Boolean ret_val = false;
            if (this.GetType().IsInstanceOfType(obj))
            {
                ret_val = this._NativeInstance == ((FaceHandleBase)obj)._NativeInstance;
            }
            global::System.GC.KeepAlive(this);
            return ret_val;
        }

        public override unsafe int GetHashCode()
        {
            // Equal native addresses give equal hashes, which matches Equals.
            int hash_code = (int)this._NativeInstance;
            return hash_code;
        }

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
            // The native side is released by this point, so the finalizer has nothing left to do.
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }
    }

    public sealed class BRepGProp_Face : global::TELVIBEX.Occt.FaceHandleBase
    {
        /// <summary>
        /// Borrowed view: disposing it leaves the native face alone.
        /// </summary>
        public unsafe BRepGProp_Face(global::BRepGProp_Face* nativeInstance) : base(nativeInstance, false)
        {
        }

        public unsafe BRepGProp_Face(global::BRepGProp_Face* nativeInstance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::BRepGProp_Face* NativeInstance => _NativeInstance;

        public unsafe void Load([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean IsFirstParam, TELVIBEX.Occt.GeomAbs_IsoType theIsoType)
        {
            // All three Load overloads reach Module1.aldt, and the argument types pick which
            // native routine runs. Here the managed iso type is cast numerically to
            // GeomAbs_IsoType.
            Module1.aldt(_NativeInstance, IsFirstParam, (global::GeomAbs_IsoType)theIsoType);
            global::System.GC.KeepAlive(this);
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)]
        public unsafe Boolean Load(TELVIBEX.Occt.TopoDS_Edge E)
        {
            // Only the edge overload reports a result; the Boolean from Module1.aldt is passed
            // back unchanged.
            var __ret = Module1.aldt(_NativeInstance, E.NativeInstance);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe void Load(TELVIBEX.Occt.TopoDS_Face F)
        {
            Module1.aldt(_NativeInstance, F.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public unsafe Int32 VIntegrationOrder()
        {
            var __ret = Module1.aleg(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)]
        public unsafe Boolean NaturalRestriction()
        {
            // Treats the start of the native face as a BRepAdaptor_Surface and feeds it to
            // Module1.akmy. That result goes to Module1.akme, whose Boolean is returned; no
            // routine specific to the face is called.
            var __ret = Module1.akme(Module1.akmy((global::BRepAdaptor_Surface*)_NativeInstance));
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe Int32 SIntOrder(Double Eps)
        {
            // Eps is passed straight through with no range check here, so zero or negative values
            // reach the native code as given.
            var __ret = Module1.alef(_NativeInstance, Eps);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe Int32 SVIntSubs()
        {
            var __ret = Module1.alee(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe Int32 SUIntSubs()
        {
            var __ret = Module1.aled(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe void UKnots(TELVIBEX.Occt.TColStd_Array1OfReal Knots)
        {
            // Returns nothing: the only output path is the native array behind Knots.
            Module1.alec(_NativeInstance, Knots.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public unsafe void VKnots(TELVIBEX.Occt.TColStd_Array1OfReal Knots)
        {
            Module1.aleb(_NativeInstance, Knots.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public unsafe Int32 LIntOrder(Double Eps)
        {
            // LIntOrder, LIntSubs and LKnots each forward to their own Module1 routine on the same
            // pointer.
            var __ret = Module1.alea(_NativeInstance, Eps);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe Int32 LIntSubs()
        {
            var __ret = Module1.aldz(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe void LKnots(TELVIBEX.Occt.TColStd_Array1OfReal Knots)
        {
            Module1.aldy(_NativeInstance, Knots.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public unsafe Int32 UIntegrationOrder()
        {
            var __ret = Module1.aldx(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe Int32 IntegrationOrder()
        {
            // Distinct from UIntegrationOrder and VIntegrationOrder; each of the three calls a
            // separate Module1 routine.
            var __ret = Module1.aldu(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
    }
}
