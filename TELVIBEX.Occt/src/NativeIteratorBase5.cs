/*
 * Binds a native SelectMgr_SelectableObjectSet.Iterator pointer to a .NET object that can be
 * disposed or finalized. Dispose and the finalizer both call ReleaseNative. ReleaseNative asks
 * DeleteInstance to free the native iterator only when _DeleteOnFinalize is set, and it always
 * clears the pointer afterwards. Equality and hashing follow the native address, so separate
 * wrappers of one iterator compare equal.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt {
    /// <summary>
    /// Owns or wraps a native selectable object set iterator.
    /// </summary>
    public abstract unsafe class NativeIteratorBase5 : IDisposable {
        protected global::SelectMgr_SelectableObjectSet.Iterator* _NativeInstance;
        
        protected bool _DeleteOnFinalize;
        
        public NativeIteratorBase5(global::SelectMgr_SelectableObjectSet.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        
        public NativeIteratorBase5(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        protected virtual void DeleteInstance()
        {
            global::SelectMgr_SelectableObjectSet.Iterator* instance = _NativeInstance;
            if (instance != null)
            {
                // Hands the pointer with the constant 16u to Module1.delete; subclasses may
                // override DeleteInstance to release the object another way.
                Module1.delete((void*)instance, 16u);
                _NativeInstance = null;
            }
        }
        
        private void ReleaseNative()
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
        
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }
        
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                // GetType().IsInstanceOfType admits only objects of this wrapper's runtime type or
                // a type derived from it, so two such wrappers are equal exactly when they hold
                // the same native address.
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeIteratorBase5)obj)._NativeInstance;
            }
            return false;
        }
        
        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }
        
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }
        
        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running Dispose(false) again after this explicit release.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeIteratorBase5()
        {
            Dispose(false);
        }
        
        public enum InitMode {
            Uninitialized = 0,
        }
    }
}
