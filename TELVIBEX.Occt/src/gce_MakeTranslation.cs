/*
 * Wraps a native gce_MakeTranslation pointer. TranslationMakerBase holds the pointer and an
 * ownership flag, and routes both Dispose and the finalizer through SafeDispose, which calls
 * DeleteInstance only if the wrapper owns the object. The sealed gce_MakeTranslation always passes
 * false, so its wrappers borrow the native object and expose it through NativeInstance.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
#pragma warning disable

namespace TELVIBEX.Occt
{
    public abstract class TranslationMakerBase: IDisposable
    {
        protected unsafe global::gce_MakeTranslation* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            // Releases a local copy through Module1.aiop, then nulls the field so the same object
            // is never released twice.
            var instance = _NativeInstance;
            if(instance != null)
            {
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        public unsafe TranslationMakerBase(global::gce_MakeTranslation* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null, so the wrapper reports as disposed; the mode argument is
        /// ignored.
        /// </summary>
        public unsafe TranslationMakerBase(TranslationMakerBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        private unsafe void SafeDispose()
        {
            if(this != null && _NativeInstance != null)
            {
                // Frees the object only when owned; clearing the pointer afterward makes any later
                // Dispose a no-op.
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
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Returns false for null or for another type; otherwise equality means the same native
            // address.
            if(this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                unsafe { return _NativeInstance == ((TranslationMakerBase)obj)._NativeInstance; }
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The cast keeps only the low 32 bits of the address; equal pointers still hash the
            // same.
            unsafe { return (int)_NativeInstance; }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            SafeDispose();
        }

        public void Dispose()
        {
            Dispose(true);
            // Prevents the finalizer from releasing the object after an explicit dispose.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~TranslationMakerBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized,
        };

    }

    /// <summary>
    /// Both constructors pass false for ownership. The ref overload takes the address with
    /// Unsafe.AsPointer, so the referenced storage must stay in place and alive for the wrapper's
    /// use.
    /// </summary>
    public sealed unsafe class gce_MakeTranslation : global::TELVIBEX.Occt.TranslationMakerBase
    {
        /// <summary>
        /// Ownership stays with the creator of the native object; Dispose here just drops the
        /// pointer.
        /// </summary>
        public unsafe gce_MakeTranslation(global::gce_MakeTranslation* nativeInstance)
        : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Borrows the referenced object; disposal leaves it alive.
        /// </summary>
        public unsafe gce_MakeTranslation(ref global::gce_MakeTranslation nativeInstance)
        : base((global::gce_MakeTranslation*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public unsafe global::gce_MakeTranslation* NativeInstance
        {
            get
            {
                // Returns null after Dispose.
                return _NativeInstance;
            }
        }
    }
}
