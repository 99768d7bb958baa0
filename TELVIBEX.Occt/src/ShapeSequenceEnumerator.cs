/*
 * Enumerates an ITopToolsSequenceOfShapeList over indices lower through upper, fetching each
 * element with Value(index) when Current is read. The enumerator owns nothing native, so Dispose
 * only suppresses finalization. Reset always throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    public class ShapeSequenceEnumerator : IEnumerator<TopTools_SequenceOfShape>
    {
        private ITopToolsSequenceOfShapeList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        /// <summary>
        /// Storing lower-1 means the first MoveNext yields lower. For example, lower 1 and upper 2
        /// yield 1 and 2, and upper below lower yields nothing.
        /// </summary>
        public ShapeSequenceEnumerator(ITopToolsSequenceOfShapeList enumerable, int lower, int upper)
        {
            this._Enumerable = enumerable;
            this._CurrentIndex = lower - 1;
            this._UpperIndex = upper;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            // Increments only while the index is below upper. Once it reaches upper, further calls
            // keep returning false without changing it.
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
            // Callers that need another pass must create a new enumerator.
            throw new NotSupportedException();
        }

        public virtual TopTools_SequenceOfShape Current
        {
            get
            {
                // Value is called on every read, and before any MoveNext the index is lower-1.
                TopTools_SequenceOfShape ret = this._Enumerable.Value(this._CurrentIndex);
                System.GC.KeepAlive(this);
                return ret;
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                // The non-generic view performs the same lookup.
                TopTools_SequenceOfShape ret = this._Enumerable.Value(this._CurrentIndex);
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
