using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Wrapper tag for constructors that leave the native instance to a derived class.
    /// </summary>
    public static class NativeInitTag
    {
        public enum InitMode : int
        {
            Uninitialized = 0,
        }
    }

    /// <summary>
    /// Managed root of the reference-counted OpenCascade classes. Owns or borrows a native
    /// Standard_Transient, according to _DeleteOnFinalize; an owned instance gives up its reference
    /// when the wrapper is disposed or finalized.
    /// </summary>
    public unsafe partial class Standard_Transient : IDisposable
    {
        protected Standard_Transient() : this(NativeInitTag.InitMode.Uninitialized) { }

        /// <summary>
        /// Native layout of the class as the wrappers that derive from it name it.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 16)]
        public struct Standard_Transient_
        {
        }

        protected global::Standard_Transient* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public global::Standard_Transient* NativeInstance { get => _NativeInstance; }

        public Standard_Transient(global::Standard_Transient* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public Standard_Transient(void* instance, bool deleteOnFinalize = true)
            : this((global::Standard_Transient*)instance, deleteOnFinalize)
        {
        }

        public Standard_Transient(Standard_Transient_* instance)
            : this((global::Standard_Transient*)instance, true)
        {
        }

        /// <summary>
        /// For derived classes that set the native instance themselves.
        /// </summary>
        public Standard_Transient(NativeInitTag.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~Standard_Transient()
        {
            DisposeInstance();
        }

        /// <summary>
        /// Releases this wrapper's reference; the native object goes when its last reference goes.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            var __instance = _NativeInstance;
            if (__instance != null)
            {
                Module1.Standard_Transient_DecrementRefCounter(__instance);
                _NativeInstance = null;
            }
        }

        private void DisposeInstance()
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

        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        /// <summary>
        /// Wraps a native instance as the managed class of its own type, or null for a null pointer.
        /// </summary>
        public static Standard_Transient CreateDowncasted(global::Standard_Transient* instance)
        {
            if (instance == null)
            {
                return null;
            }
            return new Standard_Transient(instance, true);
        }

        /// <summary>
        /// Equality compares native addresses only.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Standard_Transient other)
            {
                return (IntPtr)_NativeInstance == (IntPtr)other._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            DisposeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
