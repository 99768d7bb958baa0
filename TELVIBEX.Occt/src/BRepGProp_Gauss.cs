/*
 * Wraps a native BRepGProp_Gauss pointer and defines BRepGProp_GaussType. The wrapper exposes no
 * computation, only ownership, identity and release. GaussHandleBase keeps the pointer and the
 * ownership flag. Both Dispose and the finalizer route through ReleaseNative, which frees the
 * native object only for owning wrappers and leaves the field null in every case.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class GaussHandleBase : IDisposable
    {
        #pragma warning disable 169, 414, 649
        protected unsafe global::BRepGProp_Gauss* _NativeInstance;
        protected Boolean _DeleteOnFinalize;
        #pragma warning restore 169, 414, 649

        protected virtual unsafe void DeleteInstance()
        {
            global::BRepGProp_Gauss* theInstance;
            global::BRepGProp_Gauss* theToDeleteNative = _NativeInstance;

            if (theToDeleteNative != null)
            {
                theInstance = theToDeleteNative;

                // Regular - delete instance, mark us as deleted
                Module1.delete(theInstance, 12u);
                // Follows the call to Module1.delete with the constant 12u. Nulling the field
                // means this step runs at most once per wrapper.
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// An owning wrapper (deleteOnFinalize true) must be the only owner of its pointer, since
        /// two owners would each run DeleteInstance on it.
        /// </summary>
        public unsafe GaussHandleBase(global::BRepGProp_Gauss* instance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean deleteOnFinalize)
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
        public unsafe GaussHandleBase(InitMode init)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        /// <summary>
        /// Reached only when Dispose was skipped, since Dispose suppresses finalization.
        /// </summary>
        ~GaussHandleBase()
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
            if (this == null || this._NativeInstance == null)
            {
                // A pointer cleared by an earlier release ends the call here, so neither
                // DeleteInstance nor the field write runs again.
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
            // The type check comes first, so the cast that reads obj's pointer cannot throw; null
            // gives false.
            if (this.GetType().IsInstanceOfType(obj))
            {
                ret_val = this._NativeInstance == ((GaussHandleBase)obj)._NativeInstance;
            }
            global::System.GC.KeepAlive(this);
            return ret_val;
        }

        public override unsafe int GetHashCode()
        {
            // Converts the native address to int; a released or uninitialized wrapper gives 0.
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
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }
    }

    public sealed class BRepGProp_Gauss : global::TELVIBEX.Occt.GaussHandleBase
    {
        /// <summary>
        /// The single-argument form always borrows, so disposing never runs DeleteInstance.
        /// </summary>
        public unsafe BRepGProp_Gauss(global::BRepGProp_Gauss* nativeInstance) : base(nativeInstance, false)
        {
        }

        public unsafe BRepGProp_Gauss(global::BRepGProp_Gauss* nativeInstance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::BRepGProp_Gauss* NativeInstance => _NativeInstance;

        /// <summary>
        /// Type of Gauss-based properties computation: volume or surface.
        /// </summary>
        public enum BRepGProp_GaussType
        {
            /// <summary>
            /// Vinert and Sinert take the implicit values 0 and 1.
            /// </summary>
            Vinert,
            Sinert,
        }
    }
}
