/*
 * Base for wrappers over native sequence iterators, following the same ownership rule as the
 * sequence base. On release the native pointer is deleted only when the flag allows it, and it is
 * cleared in every case. DeleteInstance frees the iterator's native memory with a size of 8 bytes.
 * Equality and hashing compare native pointers.
 */
using System;
using System.Runtime.InteropServices;
using opencascade;
namespace TELVIBEX.Occt
{
    public abstract unsafe class NativeSequenceIteratorBase6 : IDisposable
    {
        protected unsafe NativeSequence7.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// A subclass may override this. The base frees 8 bytes and nulls the pointer, and skips a
        /// null pointer.
        /// </summary>
        protected unsafe virtual void DeleteInstance()
        {
            var _ = _NativeInstance;
            if (_ != null)
            {
                Module1.delete((void*) _, 8 );
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Passing false for deleteOnFinalize leaves the native iterator to its owner, so disposal
        /// then only forgets the pointer.
        /// </summary>
        public unsafe NativeSequenceIteratorBase6(NativeSequence7.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeSequenceIteratorBase6(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized,
        };

        /// <summary>
        /// The delete happens before the pointer is cleared here. DeleteInstance also clears it, so
        /// both paths end with a null pointer.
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
            // A null obj fails the type test, so no separate null check is needed before the cast.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeSequenceIteratorBase6) obj)._NativeInstance;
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
        ~NativeSequenceIteratorBase6()
        {
            Dispose(false);
        }
        #endregion
    }
}
