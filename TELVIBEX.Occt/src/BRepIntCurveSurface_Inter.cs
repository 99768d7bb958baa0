/*
 * Wraps a native BRepIntCurveSurface_Inter that takes a shape, a line or curve, and a tolerance.
 * It is then stepped with More and Next, while U, V, W and State can be read. Input arrives either
 * from a single Init with a shape, a line or curve, and a tolerance, or from Load with a shape and
 * tolerance plus Init with only a curve. Every call is forwarded to Module1 on the same pointer.
 * InterHandleBase holds that pointer with an owned-or-borrowed release, clearing it once released.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class InterHandleBase : IDisposable
    {
        #pragma warning disable 169, 414, 649
        protected unsafe global::BRepIntCurveSurface_Inter* _NativeInstance;
        protected Boolean _DeleteOnFinalize;
        #pragma warning restore 169, 414, 649

        /// <summary>
        /// Passes the pointer first to Module1.rrw and then to Module1.aiop. The field is cleared
        /// afterwards, so a later release returns early.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::BRepIntCurveSurface_Inter* theInstance;
            global::BRepIntCurveSurface_Inter* theToDeleteNative = _NativeInstance;

            if (theToDeleteNative != null)
            {
                theInstance = theToDeleteNative;

                // Regular - delete instance, mark us as deleted
                Module1.rrw(theInstance);
                Module1.aiop(theInstance);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// The ownership flag is fixed here. An owning wrapper and a borrowing wrapper over one
        /// pointer compare equal, but only the owner runs DeleteInstance.
        /// </summary>
        public unsafe InterHandleBase(global::BRepIntCurveSurface_Inter* instance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean deleteOnFinalize)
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
        /// Leaves a wrapper with no native object, so IsDisposed is true from the start.
        /// </summary>
        public unsafe InterHandleBase(InitMode init)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        ~InterHandleBase()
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
            // A null pointer means this wrapper has already let go of its native object, so
            // nothing more is done.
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
            if (this.GetType().IsInstanceOfType(obj))
            {
                // Two wrappers over one native object are equal whatever their ownership flags.
                ret_val = this._NativeInstance == ((InterHandleBase)obj)._NativeInstance;
            }
            global::System.GC.KeepAlive(this);
            return ret_val;
        }

        public override unsafe int GetHashCode()
        {
            // The hash follows the native address, so it changes to 0 once the wrapper is
            // released.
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
            // Release runs before finalization is suppressed, so an exception during release
            // leaves the finalizer registered.
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }
    }

    public sealed class BRepIntCurveSurface_Inter : global::TELVIBEX.Occt.InterHandleBase
    {
        /// <summary>
        /// Borrowing form: disposing this wrapper never frees the native object.
        /// </summary>
        public unsafe BRepIntCurveSurface_Inter(global::BRepIntCurveSurface_Inter* nativeInstance) : base(nativeInstance, false)
        {
        }

        public unsafe BRepIntCurveSurface_Inter(global::BRepIntCurveSurface_Inter* nativeInstance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::BRepIntCurveSurface_Inter* NativeInstance => _NativeInstance;

        public unsafe void Init(TELVIBEX.Occt.GeomAdaptor_Curve theCurve)
        {
            // Takes only a curve. The shape and tolerance that the other Init overloads take are
            // accepted separately by Load.
            Module1.alfk(_NativeInstance, theCurve.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public unsafe void Init(TELVIBEX.Occt.TopoDS_Shape theShape, TELVIBEX.Occt.gp_Lin theLine, Double theTol)
        {
            // theShape and theLine contribute only their native pointers; theTol is passed through
            // as given.
            Module1.alfk(_NativeInstance, theShape.NativeInstance, theLine.NativeInstance, theTol);
            global::System.GC.KeepAlive(this);
        }
        public unsafe void Init(TELVIBEX.Occt.TopoDS_Shape theShape, TELVIBEX.Occt.GeomAdaptor_Curve theCurve, Double theTol)
        {
            Module1.alfk(_NativeInstance, theShape.NativeInstance, theCurve.NativeInstance, theTol);
            global::System.GC.KeepAlive(this);
        }
        public unsafe void Load(TELVIBEX.Occt.TopoDS_Shape theShape, Double theTol)
        {
            Module1.alfl(_NativeInstance, theShape.NativeInstance, theTol);
            global::System.GC.KeepAlive(this);
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)]
        public unsafe Boolean More()
        {
            // Comes from Module1.alfj rather than from a direct field read.
            var __ret = Module1.alfj(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe void Next()
        {
            Module1.alfi(_NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public unsafe Double U()
        {
            // U, V and W each call their own Module1 routine and take no arguments, so they report
            // whatever position the native object holds when called.
            var __ret = Module1.alfg(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe Double V()
        {
            var __ret = Module1.alff(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe Double W()
        {
            var __ret = Module1.alfe(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe TELVIBEX.Occt.TopAbs_State State()
        {
            // The native integer is cast straight to TopAbs_State, so both enums must keep the
            // same numeric values. A value with no matching member still passes through the cast
            // unchanged.
            var __ret = Module1.alfd(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return (TELVIBEX.Occt.TopAbs_State)__ret;
        }
    }
}
