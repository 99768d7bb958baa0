/*
 * Steps through an IStandardTransientList from index lower to upper inclusive, returning the
 * Standard_Transient object that the list's Value yields at each index. The constructor places the
 * cursor one before lower so the first MoveNext reaches lower; MoveNext stops advancing once the
 * cursor equals upper. The enumerator holds only the list reference and two indices.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;


    public class TransientEnumerator : System.Collections.Generic.IEnumerator<TELVIBEX.Occt.Standard_Transient>
    {
        private TELVIBEX.Occt.IStandardTransientList _Enumerable;

        private int _CurrentIndex;

        private int _UpperIndex;


        public TransientEnumerator(
                TELVIBEX.Occt.IStandardTransientList enumerable,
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
            // An empty range, upper less than lower, fails on the first call because the starting
            // cursor lower - 1 is already at or above upper.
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
            // Reset throws, so the walk cannot be replayed with this instance.
            throw new System.NotSupportedException();
        }

        public virtual TELVIBEX.Occt.Standard_Transient Current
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
