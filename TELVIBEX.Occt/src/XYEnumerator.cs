/*
 * Yields the XY elements of an IXYList for the indices lower through upper, inclusive, reading
 * each through the list's Value when Current is accessed. A single cursor field drives the walk:
 * it starts at lower - 1, MoveNext adds one while it is below upper, and both Current getters read
 * at it.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;


    public class XYEnumerator : System.Collections.Generic.IEnumerator<XY>
    {
        private TELVIBEX.Occt.IXYList _Enumerable;

        private int _CurrentIndex;

        private int _UpperIndex;


        public XYEnumerator(
                TELVIBEX.Occt.IXYList enumerable,
                int lower,
                int upper)
        {
            this._Enumerable = enumerable;
            this._CurrentIndex = (lower - 1);
            // Upper is inclusive: with lower 0 and upper 2, MoveNext succeeds three times, for
            // indices 0, 1 and 2.
            this._UpperIndex = upper;
        }


        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            var tmp_index = this._CurrentIndex;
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
            // Restarting needs a new enumerator.
            throw new System.NotSupportedException();
        }

        public virtual XY Current
        {
            get
            {
                var tmp_value = this._Enumerable.Value(this._CurrentIndex);
                // Keeps this enumerator reachable until Value has returned.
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
