/*
 * Wraps a native Prs3d pointer and exposes its static deflection computation. Prs3dBase holds the
 * pointer and a flag saying whether the wrapper owns it. Disposal and finalization both go through
 * DelInstance, which deletes the native object only when it is owned and then clears the pointer,
 * so IsDisposed reports true afterwards. Prs3d adds constructors that choose ownership, and it
 * forwards GetDeflection calls to NativeMethods.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe abstract class Prs3dBase : IDisposable
    {
        protected global::Prs3d* _NativeInstance;

        /// <summary>
        /// True when this wrapper owns the native object and must delete it; false for borrowed
        /// memory, where release only forgets the pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            global::Prs3d* instance = _NativeInstance;
            if (instance != null)
            {
                NativeMethods.Delete((void*)instance);
                // Clearing the pointer makes a repeated call a no-op.
                _NativeInstance = null;
            }
        }

        public Prs3dBase(global::Prs3d* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        ~Prs3dBase()
        {
            OnFinal();
        }
        private void OnFinal()
        {
            DelInstance();
        }
        private unsafe void DelInstance()
        {
            if ((this != null) && (_NativeInstance != null))
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            // Equal only when obj is of this object's runtime type or derived from it and wraps
            // the same native address.
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((Prs3dBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // The hash comes from the native address, which matches how Equals compares.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DelInstance();
                return ;
            }
            DelInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // After this the finalizer does not run release a second time, and KeepAlive keeps the
            // wrapper reachable until release has finished.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Use this when subclass is going to override instance pointer in constructor.
        /// </summary>
        public Prs3dBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public unsafe sealed class Prs3d : Prs3dBase
    {
        /// <summary>
        /// Borrows the referenced native struct without taking ownership, and only its address is
        /// kept. Its storage must therefore stay in place and outlive this wrapper.
        /// </summary>
        public Prs3d(ref global::Prs3d nativeInstance) : base((global::Prs3d*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public Prs3d(global::Prs3d* nativeInstance) : base(nativeInstance, true)
        {
        }

        public new global::Prs3d* NativeInstance => _NativeInstance;

        /// <summary>
        /// Returns the maximum chord deflection for the specified shape.
        /// </summary>
        public static global::System.Double GetDeflection(Bnd_Box theBndBox, global::System.Double theDeviationCoefficient, global::System.Double theMaximalChordialDeviation)
        {
            // Passes the native pointer held by theBndBox, and the result is computed in native
            // code.
            return NativeMethods.Prs3d_GetDeflection(theBndBox.NativeInstance, theDeviationCoefficient, theMaximalChordialDeviation);
        }

        /// <summary>
        /// Returns the maximum chord deflection for the specified shape.
        /// </summary>
        public static global::System.Double GetDeflection(Graphic3d_Vec3d theBndMin, Graphic3d_Vec3d theBndMax, global::System.Double theDeviationCoefficient)
        {
            return NativeMethods.Prs3d_GetDeflection(theBndMin.NativeInstance, theBndMax.NativeInstance, theDeviationCoefficient);
        }
    }
}
