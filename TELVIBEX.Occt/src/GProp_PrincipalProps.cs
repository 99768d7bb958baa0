using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TELVIBEX.Occt;
using static global::Module1;

namespace TELVIBEX.Occt
{
    /// <remarks>
    /// Binding for class [GProp_PrincipalProps](https://dev.opencascade.org/doc/refman/html/class_g_prop___principal_props.html).
    /// </remarks>
    public abstract unsafe class PrincipalPropsBase : System.IDisposable
    {
        /// <summary>
        /// Native object behind this wrapper. It is null after release or when constructed with
        /// InitMode.
        /// </summary>
        protected global::GProp_PrincipalProps* _NativeInstance;
        /// <summary>
        /// False means the native object is borrowed: release clears the pointer but leaves the
        /// object alive.
        /// </summary>
        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// Nulls the pointer after deleting, so the finalizer cannot delete the same object twice.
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

        public PrincipalPropsBase(global::GProp_PrincipalProps* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="PrincipalPropsBase"/> class.
        /// </summary>
        ~PrincipalPropsBase()
        {
            Dispose(false);

        }

        /// <summary>
        /// Shared by Dispose(true) and the finalizer. It does nothing once the pointer is null.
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
                var value = (PrincipalPropsBase)obj;
                GC.KeepAlive(this);
                // Compares addresses, so wrappers sharing one native object are equal.
                return _NativeInstance == value._NativeInstance;
            }
            return false;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // The hash comes from the native address, matching Equals.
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
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        public enum InitMode
        {
            Uninitialized
        }

        public PrincipalPropsBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
}
namespace TELVIBEX.Occt
{
    public unsafe sealed class GProp_PrincipalProps : PrincipalPropsBase
    {
        /// <summary>
        /// Non-owning wrapper: the native object outlives Dispose.
        /// </summary>
        public GProp_PrincipalProps(global::GProp_PrincipalProps* nativeInstance)    :    base(nativeInstance, false)   {
        }
        public GProp_PrincipalProps(global::GProp_PrincipalProps* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) :
            base(nativeInstance, deleteOnFinalize)
        {
        }

        // Property accessors for base class's protected fields.
        public global::GProp_PrincipalProps* NativeInstance
        {
            get { return _NativeInstance; }
        }

        /// <summary>
        /// Returns true if the matrix of inertia has a symmetry axis. This is
        /// true if the squares of two of the principal moments of inertia are equal (within
        /// the tolerance value aTol).
        /// </summary>
        [return:MarshalAs(UnmanagedType.U1)]
        public bool HasSymmetryAxis(double aTol)
        {
            // aTol bounds how far the squares of two principal moments may differ and still count
            // as equal. For moments 2, 2 and 5, the squares 4, 4 and 25 give a symmetry axis.
            bool __ret = ffihost_Occt_GProp_PrincipalProps_HasSymmetryAxis(_NativeInstance, aTol);
            // Keeps the wrapper, and so its native object, from being finalized while the native
            // call still runs.
            GC.KeepAlive(this);
            return __ret;
        }

        /// <inheritdoc cref="TELVIBEX.Occt.GProp_PrincipalProps.HasSymmetryAxis(double)"/>
        [return:MarshalAs(UnmanagedType.U1)]
        public bool HasSymmetryAxis()
        {
            // Uses the native default tolerance.
            bool __ret = ffihost_Occt_GProp_PrincipalProps_HasSymmetryAxis(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Returns true if the matrix of inertia has a symmetry
        /// point. This is true if the growing eigen value is equal to the smaller one.
        /// </summary>
        [return:MarshalAs(UnmanagedType.U1)]
        public bool HasSymmetryPoint(double aTol)
        {
            // A symmetry point needs the largest and smallest eigenvalues equal within aTol. For
            // example, moments 3, 3 and 3 have one.
            bool __ret = ffihost_Occt_GProp_PrincipalProps_HasSymmetryPoint(_NativeInstance, aTol);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <inheritdoc cref="TELVIBEX.Occt.GProp_PrincipalProps.HasSymmetryPoint(double)"/>
        [return:MarshalAs(UnmanagedType.U1)]
        public bool HasSymmetryPoint()
        {
            // Uses the native default tolerance.
            bool __ret = ffihost_Occt_GProp_PrincipalProps_HasSymmetryPoint(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
