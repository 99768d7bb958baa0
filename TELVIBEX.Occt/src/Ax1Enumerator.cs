/*
 * Yields the Ax1 values of an IAx1List one index at a time, from lower up to and including upper.
 * Only the cursor field changes after construction: MoveNext moves it forward by one and Current
 * passes it to the list's Value, so no elements are cached and each read of Current queries the
 * list again.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;


    public class Ax1Enumerator : System.Collections.Generic.IEnumerator<TELVIBEX.Occt.Ax1>
    {
        private TELVIBEX.Occt.IAx1List _Enumerable;

        private int _CurrentIndex;

        private int _UpperIndex;


        public Ax1Enumerator(
                TELVIBEX.Occt.IAx1List enumerable,
                int lower,
                int upper)
        {
            this._Enumerable = enumerable;
            this._CurrentIndex = (lower - 1);
            this._UpperIndex = upper;
        }


        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            var tmp_index = this._CurrentIndex;
            // Comparing the old cursor against upper means an empty range, such as lower 1 and
            // upper 0, fails on the first call.
            if ((tmp_index < this._UpperIndex))
            {
                this._CurrentIndex = tmp_index + 1;
                return true;
            }
            else
            {
                return false;
            }
        }

        public virtual void Reset()
        {
            // Not supported; restarting needs a new enumerator.
            throw new System.NotSupportedException();
        }

        public virtual TELVIBEX.Occt.Ax1 Current
        {
            get
            {
                var tmp_value = this._Enumerable.Value(this._CurrentIndex);
                // Keeps the enumerator reachable until Value has returned.
                System.GC.KeepAlive(this);
                return tmp_value;
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                var tmp_value = this._Enumerable.Value(this._CurrentIndex);
                System.GC.KeepAlive(this);
                return tmp_value;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }
}
