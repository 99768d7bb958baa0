/*
 * Reads booleans from an IBoolList for indices lower to upper inclusive, one Value call per read
 * of Current. The cursor begins at lower - 1 so that the first MoveNext lands on lower, and
 * MoveNext returns false once the cursor has reached upper.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;


    public class BoolEnumerator : System.Collections.Generic.IEnumerator<bool>
    {
        private TELVIBEX.Occt.IBoolList _Enumerable;

        private int _CurrentIndex;

        private int _UpperIndex;


        public BoolEnumerator(
                TELVIBEX.Occt.IBoolList enumerable,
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
            // Lower 2 and upper 4 yield indices 2, 3 and 4; a fourth call compares 4 with 4 and
            // returns false.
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
            // Reset is unsupported; use a new enumerator to restart.
            throw new System.NotSupportedException();
        }

        public virtual bool Current
        {
            // Marshals the result as a single byte, as MoveNext's return does.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                var tmp_value = this._Enumerable.Value(this._CurrentIndex);
                System.GC.KeepAlive(this);
                return tmp_value;
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                // Boxes the bool for non-generic callers.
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
