/*
 * Wraps a native BRepGProp_Domain pointer in a disposable .NET object that is stepped through with
 * Init, More and Next. DomainHandleBase holds the pointer and an ownership flag. Dispose and the
 * finalizer both reach ReleaseNative, which runs DeleteInstance only when the flag is set and then
 * clears the pointer. Each instance method reads _NativeInstance, calls into Module1 and then
 * calls GC.KeepAlive, so the wrapper cannot be finalized while the native call is still using its
 * pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class DomainHandleBase : IDisposable
    {
        #pragma warning disable 169, 414, 649
        /// <summary>
        /// Null means released or never set. IsDisposed, ReleaseNative and DeleteInstance all test
        /// this field, so it also serves as the disposed marker.
        /// </summary>
        protected unsafe global::BRepGProp_Domain* _NativeInstance;
        /// <summary>
        /// When false, the wrapper only borrows the native object: release clears the pointer but
        /// never calls DeleteInstance.
        /// </summary>
        protected Boolean _DeleteOnFinalize;
        #pragma warning restore 169, 414, 649

        /// <summary>
        /// Hands the pointer first to Module1.aleu, viewed as a TopExp_Explorer, and then to
        /// Module1.aiop. Clearing the field afterwards makes any later release return early.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::BRepGProp_Domain* theInstance;
            global::BRepGProp_Domain* theToDeleteNative = _NativeInstance;

            if (theToDeleteNative != null)
            {
                theInstance = theToDeleteNative;

                // Regular - delete instance, mark us as deleted
                Module1.aleu((global::TopExp_Explorer*)theInstance);
                Module1.aiop(theInstance);
                _NativeInstance = null;
            }
        }

        public unsafe DomainHandleBase(global::BRepGProp_Domain* instance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean deleteOnFinalize)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
            // The two defaults set just above are overwritten at once by the arguments.
            _NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        public enum InitMode
        {
Uninitialized,
        }
        /// <summary>
        /// Leaves the pointer null, so IsDisposed reports true until a native object is stored.
        /// </summary>
        public unsafe DomainHandleBase(InitMode init)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        ~DomainHandleBase()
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
                return;
            }
            // With ownership off, only the pointer is dropped, and the native object is left to
            // whoever owns it.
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
                // Equality is identity of the native address: two wrappers over the same object
                // are equal even if only one of them owns it. A null obj, or one of another type,
                // fails IsInstanceOfType and gives false.
                ret_val = this._NativeInstance == ((DomainHandleBase)obj)._NativeInstance;
            }
            global::System.GC.KeepAlive(this);
            return ret_val;
        }

        public override unsafe int GetHashCode()
        {
            // Built from the native address so it agrees with Equals; a released wrapper hashes to
            // 0.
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
            // The native side is already released, so finalization is suppressed. A second Dispose
            // finds the pointer null and does nothing.
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }
    }

    public sealed class BRepGProp_Domain : global::TELVIBEX.Occt.DomainHandleBase
    {
        /// <summary>
        /// Borrowing constructor: it passes false, so disposing this wrapper never reaches
        /// DeleteInstance.
        /// </summary>
        public unsafe BRepGProp_Domain(global::BRepGProp_Domain* nativeInstance) : base(nativeInstance, false)
        {
        }

        public unsafe BRepGProp_Domain(global::BRepGProp_Domain* nativeInstance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::BRepGProp_Domain* NativeInstance => _NativeInstance;

        public unsafe void Init()
        {
            // Uses the same TopExp_Explorer view of the native object that DeleteInstance uses.
            Module1.aler((global::TopExp_Explorer*)_NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public unsafe void Init(TELVIBEX.Occt.TopoDS_Face F)
        {
            // F contributes only its native pointer, which goes to Module1.rrk together with this
            // domain's pointer.
            Module1.rrk(_NativeInstance, F.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)]
        public unsafe Boolean More()
        {
            // Reads one byte of the native object in place, with no native routine called; any
            // non-zero value counts as true. The result is therefore just what is stored in the
            // native object at that moment.
            var __ret = *((byte*)_NativeInstance + 32) != 0;
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe void Next()
        {
            Module1.alep(_NativeInstance);
            global::System.GC.KeepAlive(this);
        }
    }
}
