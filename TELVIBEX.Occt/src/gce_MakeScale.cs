/*
 * Wraps a native gce_MakeScale pointer. ScaleMakerBase holds the pointer and an ownership flag,
 * and routes Dispose and the finalizer through SafeDispose, which invokes DeleteInstance only when
 * the object is owned. The sealed gce_MakeScale always passes false, so it borrows the native
 * object and exposes it via NativeInstance.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
#pragma warning disable

namespace TELVIBEX.Occt
{
    public abstract class ScaleMakerBase: IDisposable
    {
        protected unsafe global::gce_MakeScale* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            // Releases a local copy with Module1.aiop and nulls the field so the object cannot be
            // released twice.
            var instance = _NativeInstance;
            if(instance != null)
            {
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        public unsafe ScaleMakerBase(global::gce_MakeScale* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null, so IsDisposed is true; the mode is not read.
        /// </summary>
        public unsafe ScaleMakerBase(ScaleMakerBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        private unsafe void SafeDispose()
        {
            if(this != null && _NativeInstance != null)
            {
                // Releases only owned objects, and clears the pointer regardless.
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
            // Null or a mismatched type gives false; otherwise compares the native addresses.
            if(this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                unsafe { return _NativeInstance == ((ScaleMakerBase)obj)._NativeInstance; }
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Keeps the low 32 bits of the address; equal pointers hash the same.
            unsafe { return (int)_NativeInstance; }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            SafeDispose();
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from releasing again after an explicit dispose.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~ScaleMakerBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized,
        };

    }

    /// <summary>
    /// Both constructors pass false for ownership. The ref overload's address comes from
    /// Unsafe.AsPointer, so the referenced storage must stay fixed and alive while the wrapper is
    /// in use.
    /// </summary>
    public sealed unsafe class gce_MakeScale : global::TELVIBEX.Occt.ScaleMakerBase
    {
        /// <summary>
        /// The creator keeps ownership; Dispose only drops the pointer.
        /// </summary>
        public unsafe gce_MakeScale(global::gce_MakeScale* nativeInstance)
        : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Borrows the referenced object; disposal leaves it alive.
        /// </summary>
        public unsafe gce_MakeScale(ref global::gce_MakeScale nativeInstance)
        : base((global::gce_MakeScale*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public unsafe global::gce_MakeScale* NativeInstance
        {
            get
            {
                // Returns null after disposal.
                return _NativeInstance;
            }
        }
    }
}
