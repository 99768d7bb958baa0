/*
 * Supplies the two lifetime bases for the native location map and its iterator. LocationListBase
 * wraps a NativeMapOfLocation pointer, and IteratorBase wraps a NativeMapOfLocation.Iterator
 * pointer that LocationEnumerator builds on. Each keeps a pointer and an ownership flag and
 * releases through DelInstance from Dispose or the finalizer. It deletes the native object only
 * when owned, then nulls the pointer so IsDisposed turns true. Equality and hashing both use the
 * wrapped native address.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe abstract partial class LocationListBase : IDisposable
    {
        protected global::NativeMapOfLocation* _NativeInstance;

        /// <summary>
        /// True when this wrapper must delete the map on release; false when the map is borrowed.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public LocationListBase(global::NativeMapOfLocation* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        ~LocationListBase()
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
                // Nulling even a borrowed pointer keeps later release calls from touching it.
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
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Two wrappers over the same native map compare equal.
                return _NativeInstance == ((LocationListBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DelInstance();
                return ;
            }
            // Both values of disposing release identically.
            DelInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            // Keeps the wrapper reachable until release is complete.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Use this when subclass is going to override instance pointer in constructor.
        /// </summary>
        public LocationListBase(InitMode init)
        {
            _NativeInstance = null;
            // The pointer stays null, and IsDisposed stays true, until a subclass assigns
            // _NativeInstance.
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public unsafe abstract class IteratorBase : IDisposable
    {
        /// <summary>
        /// Native iterator pointer passed up from LocationEnumerator's constructor.
        /// </summary>
        protected global::NativeMapOfLocation.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            global::NativeMapOfLocation.Iterator* instance = _NativeInstance;
            if (instance != null)
            {
                // This Delete call takes an extra constant argument, unlike the other wrapper
                // bases.
                NativeMethods.Delete((void*)instance, 16u);
                _NativeInstance = null;
            }
        }

        public IteratorBase(global::NativeMapOfLocation.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        ~IteratorBase()
        {
            OnFinal();
        }
        private void OnFinal()
        {
            DelInstance();
        }
        private unsafe void DelInstance()
        {
            // Owned iterators are deleted, while borrowed ones are only forgotten.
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
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Equality is by native iterator address.
                return _NativeInstance == ((IteratorBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // The hash comes from the same address that Equals compares.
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
            // Prevents the finalizer from running after explicit disposal.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Use this when subclass is going to override instance pointer in constructor.
        /// </summary>
        public IteratorBase(InitMode init)
        {
            _NativeInstance = null;
            // Ownership is on, so a pointer that a subclass stores later is deleted on release.
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
