using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TELVIBEX.Occt;
using static global::Module1;

namespace TELVIBEX.Occt
{
    /// <remarks>
    /// Binding for class [GProp_PEquation](https://dev.opencascade.org/doc/refman/html/class_g_prop___p_equation.html).
    /// </remarks>
    public abstract unsafe class PEquationBase : System.IDisposable
    {
        /// <summary>
        /// Native point-set classifier. It is null after release or when created with InitMode.
        /// </summary>
        protected global::GProp_PEquation* _NativeInstance;
        /// <summary>
        /// When false, release drops the pointer without deleting the native object.
        /// </summary>
        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// Sets the pointer to null after deleting, so repeated disposal cannot delete twice.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            var inst = _NativeInstance;
            if (inst != null)
            {
                ffihost_Occt_delete(inst);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// The deleteOnFinalize argument decides ownership. True makes this wrapper responsible for
        /// deleting the native object.
        /// </summary>
        public PEquationBase(global::GProp_PEquation* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="PEquationBase"/> class.
        /// </summary>
        ~PEquationBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Reached from Dispose and the finalizer alike. A null pointer means nothing remains to
        /// release.
        /// </summary>
        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Returns true if the native instance has been released.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return this == null || _NativeInstance == null;
        }

        /// <inheritdoc/>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object? obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                var value = (PEquationBase)obj;
                GC.KeepAlive(this);
                // Identity comparison on the native address.
                return _NativeInstance == value._NativeInstance;
            }
            return false;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // The hash comes from the native address, consistent with Equals.
            return (int)_NativeInstance;
        }

        /// <summary>
        /// Protected implementation of Dispose pattern.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        /// <summary>
        /// Disposes this instance and releases unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Skips the finalizer, whose only work has just been done.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// No native object yet, but ownership is set for one attached later.
        /// </summary>
        public PEquationBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized
        }
    }
}
namespace TELVIBEX.Occt
{
    /// <remarks>
    /// <para>Binding for class [GProp_PEquation](https://dev.opencascade.org/doc/refman/html/class_g_prop___p_equation.html)</para>
    /// Describes whether a set of points lies on a point, a line, a plane
    /// or spans the 3d space.
    /// </remarks>
    public unsafe sealed partial class GProp_PEquation : PEquationBase
    {
        /// <summary>
        /// Non-owning wrapper: disposal leaves the native object alive.
        /// </summary>
        public GProp_PEquation(global::GProp_PEquation* nativeInstance)    :    base(nativeInstance, false)   {
        }
        public GProp_PEquation(global::GProp_PEquation* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) :
            base(nativeInstance, deleteOnFinalize)
        {
        }

        // Property accessors for base class's protected fields.
        public global::GProp_PEquation* NativeInstance
        {
            get { return _NativeInstance; }
        }
    }
}
