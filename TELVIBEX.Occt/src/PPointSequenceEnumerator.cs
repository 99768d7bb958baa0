/*
 * Walks a fixed range of indices over any IGeom2dConvertPPointList and fetches each item only when
 * it is asked for, through Value. The range is captured at construction and the position starts
 * one before lower, so MoveNext must be called before Current is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public class PPointSequenceEnumerator : IEnumerator<Geom2dConvert_PPoint>
    {
        private IGeom2dConvertPPointList _Enumerable;

        private int _CurrentIndex;

        private int _UpperIndex;

        public PPointSequenceEnumerator(IGeom2dConvertPPointList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            int currentIndex = _CurrentIndex;
            int upperIndex = _UpperIndex;
            // Example: with lower 1 and upper 2 the index starts at 0. MoveNext moves it to 1,
            // then to 2, and then returns false without changing it.
            if (currentIndex >= upperIndex)
            {
                return false;
            }
            _CurrentIndex = currentIndex + 1;
            return true;
        }

        public virtual void Reset()
        {
            // To start over, get a new enumerator from GetEnumerator.
            throw new NotSupportedException();
        }

        public virtual Geom2dConvert_PPoint Current
        {
            get
            {
                // Each read calls Value again, so repeated reads return distinct wrapper objects
                // for the same index.
                Geom2dConvert_PPoint result = _Enumerable.Value(_CurrentIndex);
                GC.KeepAlive(this);
                return result;
            }
        }

        object IEnumerator.Current
        {
            get
            {
                Geom2dConvert_PPoint result = _Enumerable.Value(_CurrentIndex);
                GC.KeepAlive(this);
                return result;
            }
        }

        /// <summary>
        /// There is nothing to release, since the enumerator holds no native pointer of its own.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
