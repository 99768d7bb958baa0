/*
 * Reads the doubles of an IDoubleList by index, lower to upper inclusive, one call to the list's
 * Value per read of Current. Construction sets the cursor just below lower; each MoveNext adds one
 * until the cursor equals upper. Nothing is cached, so reading Current twice queries the list
 * twice.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;


    public class DoubleEnumerator : System.Collections.Generic.IEnumerator<double>
    {
        private TELVIBEX.Occt.IDoubleList _Enumerable;

        private int _CurrentIndex;

        private int _UpperIndex;


        public DoubleEnumerator(
                TELVIBEX.Occt.IDoubleList enumerable,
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
            // Tests the cursor before incrementing, so the final true result leaves it at upper;
            // lower 5 and upper 7 gives 5, 6, 7.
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
            throw new System.NotSupportedException();
        }

        public virtual double Current
        {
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
                // Boxes the double for the non-generic interface.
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
            // Dispose(true) does nothing here; it exists so subclasses can override it.
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }
}
