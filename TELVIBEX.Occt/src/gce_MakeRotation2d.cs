/*
 * Wraps a native gce_MakeRotation2d pointer. Rotation2dMakerBase keeps the pointer and an
 * ownership flag, and both Dispose and the finalizer reach SafeDispose, which calls DeleteInstance
 * only for owned objects. The sealed gce_MakeRotation2d always passes false, so its wrappers
 * borrow the native object and return it through NativeInstance.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
#pragma warning disable

namespace TELVIBEX.Occt
{
    public abstract class Rotation2dMakerBase: IDisposable
    {
        protected unsafe global::gce_MakeRotation2d* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            // Copies the pointer, releases it through Module1.aiop, and nulls the field so a later
            // call finds nothing to free.
            var instance = _NativeInstance;
            if(instance != null)
            {
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        public unsafe Rotation2dMakerBase(global::gce_MakeRotation2d* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Produces a wrapper with a null pointer that counts as disposed; the mode argument is
        /// ignored.
        /// </summary>
        public unsafe Rotation2dMakerBase(Rotation2dMakerBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        private unsafe void SafeDispose()
        {
            if(this != null && _NativeInstance != null)
            {
                // Frees only when owned; the pointer is cleared in every case, which makes
                // repeated disposal harmless.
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
            // Two wrappers are equal when obj has this runtime type and the native addresses
            // match; null yields false.
            if(this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                unsafe { return _NativeInstance == ((Rotation2dMakerBase)obj)._NativeInstance; }
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The int cast keeps the address's low 32 bits.
            unsafe { return (int)_NativeInstance; }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            SafeDispose();
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed so it cannot release the object a second time.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~Rotation2dMakerBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized,
        };

    }

    /// <summary>
    /// Both constructors pass false for ownership. The ref form converts the reference with
    /// Unsafe.AsPointer, so the referenced storage must not move or be freed while this wrapper is
    /// used.
    /// </summary>
    public sealed unsafe class gce_MakeRotation2d : global::TELVIBEX.Occt.Rotation2dMakerBase
    {
        /// <summary>
        /// Disposing this wrapper leaves the native object alive and only forgets the pointer.
        /// </summary>
        public unsafe gce_MakeRotation2d(global::gce_MakeRotation2d* nativeInstance)
        : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Borrows the referenced object; disposal leaves it alive.
        /// </summary>
        public unsafe gce_MakeRotation2d(ref global::gce_MakeRotation2d nativeInstance)
        : base((global::gce_MakeRotation2d*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public unsafe global::gce_MakeRotation2d* NativeInstance
        {
            get
            {
                // Returns null once disposed.
                return _NativeInstance;
            }
        }
    }
}
