/*
 * Supplies the ownership plumbing shared by native map wrappers and their iterators: each holds a
 * raw native pointer plus a flag saying whether the wrapper deletes it. Release runs through
 * Dispose or the finalizer. It deletes the native object only when the flag is set and then clears
 * the pointer, so later calls do nothing and IsDisposed reports true. Equality and hashing compare
 * only the native pointer, so two wrappers over one native object are equal.
 */
using System;
using System.Runtime.InteropServices;
using opencascade;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt
{
    public abstract unsafe partial class NativeMapBase5 : IDisposable
    {
        /// <summary>
        /// Null once released or when built with InitMode, and every member treats null as "nothing
        /// held".
        /// </summary>
        protected unsafe NativeMap* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// The defaults set first are immediately replaced by the arguments, so the wrapper ends up
        /// holding exactly instance and deleteOnFinalize.
        /// </summary>
        public unsafe NativeMapBase5(NativeMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the wrapper empty, so IsDisposed is true until a pointer is stored. The init
        /// argument itself is never read.
        /// </summary>
        public unsafe NativeMapBase5(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized,
        };

        /// <summary>
        /// Deletes only when a pointer is held and the flag is set, and clears the pointer either
        /// way. A wrapper that does not own its object therefore just forgets it, and a second
        /// release does nothing.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            sbyte a;
            if (this != null)
            {
                a = (_NativeInstance == null) ? (sbyte) 1 : (sbyte) 0;
            }
            else
            {
                a = 1;
            }
            if (a == 0)
            {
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
            sbyte a;
            if (this != null)
            {
                a = (_NativeInstance == null) ? (sbyte) 1 : (sbyte) 0;
            }
            else
            {
                a = 1;
            }
            return a != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Null, or an object not of this wrapper's runtime type, gives false. Otherwise only
            // the native pointers are compared.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeMapBase5) obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Hashes the pointer cast to int, so wrappers that are Equal get the same hash. On
            // 64-bit the upper half of the address is dropped.
            return (int) _NativeInstance;
        }

        /// <summary>
        /// The disposing flag is not used, so explicit disposal and finalization release the native
        /// object the same way.
        /// </summary>
        protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        #region IDisposable Support
        /// <summary>
        /// Releases at once, then suppresses finalization so the finalizer does not repeat an
        /// already finished release.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~NativeMapBase5()
        {
            Dispose(false);
        }
        #endregion
    }

    public abstract unsafe class NativeMapIteratorBase5 : IDisposable
    {
        protected unsafe NativeMap.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Frees the 16-byte native iterator and clears the pointer. A null pointer is left alone.
        /// </summary>
        protected unsafe virtual void DeleteInstance()
        {
            var _ = _NativeInstance;
            if (_ != null)
            {
                Module1.delete((void*) _, 16 );
                _NativeInstance = null;
            }
        }

        public unsafe NativeMapIteratorBase5(NativeMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeMapIteratorBase5(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized,
        };

        private unsafe void ReleaseNativeInstance()
        {
            sbyte a;
            if (this != null)
            {
                a = (_NativeInstance == null) ? (sbyte) 1 : (sbyte) 0;
            }
            else
            {
                a = 1;
            }
            if (a == 0)
            {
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
            sbyte a;
            if (this != null)
            {
                a = (_NativeInstance == null) ? (sbyte) 1 : (sbyte) 0;
            }
            else
            {
                a = 1;
            }
            return a != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeMapIteratorBase5) obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int) _NativeInstance;
        }

        protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~NativeMapIteratorBase5()
        {
            Dispose(false);
        }
        #endregion
    }
}
