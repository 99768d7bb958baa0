/*
 * Walks a PrsMgr_Presentations collection by index for foreach, covering lower through upper
 * inclusive and reading each item with Value only when Current is asked for.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt
{
    public class PresentationEnumerator : System.Collections.Generic.IEnumerator<PrsMgr_Presentation>
    {

        public PrsMgr_Presentations _Enumerable;
        public int _CurrentIndex;
        public int _UpperIndex;

        public PresentationEnumerator(PrsMgr_Presentations enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            // Set one below lower so the first MoveNext moves to lower; if Current is read before
            // that, it asks Value for lower - 1.
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }

        public virtual bool MoveNext()
        {

            var myIndex = _CurrentIndex;

            // With lower 2 and upper 3 the index goes from 1 to 2, then to 3, and the third call
            // returns false and leaves it at 3.
            if (myIndex < _UpperIndex)
            {
                _CurrentIndex = myIndex + 1;
                return true;
            }
            else
            {
                return false;
            }
        }

        public virtual void Reset()
        {
            // Rewinding is not offered, so starting again needs a new enumerator.
            throw new NotSupportedException();
        }

        public virtual PrsMgr_Presentation Current
        {
            get
            {
                var ret = _Enumerable.Value(_CurrentIndex);
                GC.KeepAlive(this);
                return ret;
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                var ret = _Enumerable.Value(_CurrentIndex);
                GC.KeepAlive(this);
                return ret;
            }
        }

        protected virtual void Dispose(bool disposing)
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
