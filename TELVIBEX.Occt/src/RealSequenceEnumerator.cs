/*
 * Walks the index range lower..upper of an ITColStdSequenceOfRealList, reading each element
 * through Value(index) when Current is read. No native resources are held, so Dispose does nothing
 * beyond suppressing finalization. Reset is not supported.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    public class RealSequenceEnumerator : IEnumerator<TColStd_SequenceOfReal>
    {
        private ITColStdSequenceOfRealList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        /// <summary>
        /// The index starts one below lower, so the first MoveNext lands on lower. For example,
        /// lower 1 and upper 3 visit 1, 2 and 3, while lower 1 and upper 0 visit nothing.
        /// </summary>
        public RealSequenceEnumerator(ITColStdSequenceOfRealList enumerable, int lower, int upper)
        {
            this._Enumerable = enumerable;
            this._CurrentIndex = lower - 1;
            this._UpperIndex = upper;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            // Advances only while below upper. At the end the index stays at upper and false is
            // returned on every later call.
            int currentIndex = _CurrentIndex;
            if (currentIndex < _UpperIndex)
            {
                _CurrentIndex = currentIndex + 1;
                return true;
            }
            else
            {
                return false;
            }
        }

        public virtual void Reset()
        {
            // Restarting requires a new enumerator.
            throw new NotSupportedException();
        }

        public virtual TColStd_SequenceOfReal Current
        {
            get
            {
                // Each read calls Value again rather than caching, so reading Current before the
                // first MoveNext asks for index lower-1.
                TColStd_SequenceOfReal ret = this._Enumerable.Value(this._CurrentIndex);
                System.GC.KeepAlive(this);
                return ret;
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                // Same lookup as the typed Current, returned as object.
                TColStd_SequenceOfReal ret = this._Enumerable.Value(this._CurrentIndex);
                System.GC.KeepAlive(this);
                return ret;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }
    #pragma warning restore 1591
}
